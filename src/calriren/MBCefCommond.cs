/*
 * Runs one browser history or loading command (back, forward, stop or reload) on the shared
 * MiniBlink web view held by MBCefLoad, then writes a log line. Execute first makes sure the
 * browser is set up on the main form, then uses CmdType to pick the native call. Validate and
 * ShowConfig both create and initialize the lazily built MBCefLoad instance if it does not exist
 * yet, then hand off to the base class.
 */
using litcore.iecef;
using litcore.ictype;
using litsdk;
using MiniBlinkPinvoke;
using StringTable;
using System;
using System.Runtime.ExceptionServices;
using static MiniBlinkPinvoke.BlinkBrowserPInvoke;

namespace calriren
{
    [ActivityInfo(Name = "后退刷新", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins", Index = 52)]
    public class MBCefCommond : Commond
    {
        [HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            MBCefLoad.InitializeOnMainForm();
            BrowserCallbacks browser = MBCefLoad.Browser;
            // Only the four listed command types act; any other value leaves the page untouched
            // and logs nothing.
            switch (CmdType)
            {
                case CommondType.Back:
                    wkeGoBack(browser.WebViewHandle);
                    API.WriteLog(StringResources.yX1iMCDQ7i(986));
                    break;
                case CommondType.Forward:
                    wkeGoForward(browser.WebViewHandle);
                    API.WriteLog(StringResources.yX1iMCDQ7i(1004));
                    break;
                case CommondType.Stop:
                    wkeStopLoading(browser.WebViewHandle);
                    API.WriteLog("网页已停止加载。");
                    return;
                case CommondType.Refresh:
                    wkeReload(browser.WebViewHandle);
                    API.WriteLog(StringResources.yX1iMCDQ7i(1022));
                    break;
                default:
                    return;
            }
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
            // Initialization here is skipped when there is no main form, whereas ShowConfig below
            // initializes unconditionally.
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
            base.ShowConfig();
        }
    }
}
