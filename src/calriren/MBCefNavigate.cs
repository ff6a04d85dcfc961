/*
 * Opens a URL in the shared MiniBlink web view and blocks until the page reports that it has
 * loaded, the timeout elapses or the run is cancelled. Execute subscribes OnLoadCompleted to the
 * browser's Loaded event; that handler clears the isLoading flag, which the polling loop watches.
 * The finally block resets the flag and unsubscribes, so a reused activity instance does not keep
 * a stale handler.
 */
using litcore.iecef;
using litsdk;
using MiniBlinkPinvoke;
using StringTable;
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using static litsdk.API;
using static MiniBlinkPinvoke.BlinkBrowserPInvoke;

namespace calriren
{
    [ActivityInfo(Name = "打开网页", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins", Index = 4)]
    public class MBCefNavigate : Navigate
    {
        [HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            MBCefLoad.InitializeOnMainForm();
            BrowserCallbacks browser = MBCefLoad.Browser;
            string item = ((context.ReplaceVar(this.Url)));
            context.ReplaceVar(this.Referer);
            browser.Tag = this.NewWindow;
            // The NewWindow setting decides whether the page may open links in a new window, and
            // it is also stored on the browser's Tag.
            wkeSetNavigationToNewWindowEnable(browser.WebViewHandle, this.NewWindow);
            Stopwatch stopwatch = new Stopwatch();
            browser.SetStartUrl(item);
            try
            {
                this.isLoading = true;
                browser.Loaded += new BrowserCallbacks.NavigationCompletedHandler(this.OnLoadCompleted);

                // The fixed one-second pause happens before the stopwatch starts, so with
                // TimeOutSenconds = 10 the total wait can reach about 11 seconds.
                System.Threading.Thread.Sleep(1000);
                Application.DoEvents();
                stopwatch.Start();

                while (this.isLoading)
                {
                    context.ThrowIfCancellationRequested();
                    System.Threading.Thread.Sleep(300);

                    // Pumping window messages lets queued messages be handled while this method
                    // blocks in its polling loop.
                    Application.DoEvents();
                    // A timeout only logs and breaks out of the loop; no exception is raised, and
                    // the completion log after the loop still runs.
                    if (stopwatch.ElapsedMilliseconds > (long)(TimeOutSenconds * 1000))
                    {
                        stopwatch.Stop();
                        WriteLog(StringResources.yX1iMCDQ7i(1058));
                        break;
                    }
                }

                stopwatch.Stop();
                WriteLog(StringResources.yX1iMCDQ7i(1074));
            }
            finally
            {
                this.isLoading = false;
                browser.Loaded -= new BrowserCallbacks.NavigationCompletedHandler(this.OnLoadCompleted);
            }
        }

        private bool isLoading = true;
        private void OnLoadCompleted()
        {
            this.isLoading = false;
        }

        public override ActivityGroup Group
        {
            get
            {
                return ActivityGroup.MBCef;
            }
        }

        public override void Validate(ActivityContext context)
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated && API.GetMainForm != null)
            {
                MBCefLoad.LazyInstance.Value.Initialize();
            }
            base.Validate(context);
        }

        public override void ShowConfig()
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated)
            {
                MBCefLoad.LazyInstance.Value.Initialize();
            }               
            Navigate.SupportReferer = true;
            base.ShowConfig();
        }
    }

}
