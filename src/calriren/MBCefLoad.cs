/*
 * Sets up the native browser once per process: the lazily created instance runs wkeInitialize on
 * the main form's thread, then a single BrowserCallbacks instance is stored in Browser and added
 * as a tab.
 */
using litsdk;
using System;
using System.Windows.Forms;

namespace calriren
{
    public class MBCefLoad
    {
        internal static BrowserCallbacks Browser;
        internal static Lazy<MBCefLoad> LazyInstance;
        internal static void InitializeOnMainForm()
        {
            if (!LazyInstance.IsValueCreated)
            {
                LazyInstance.Value.Initialize();
            }
            if (Browser != null)
            {
                return;
            }
            // Control.Invoke waits for the delegate, so Browser is already set when this method
            // returns, which Execute relies on when it reads MBCefLoad.Browser next.
            API.GetMainForm.Invoke().Invoke(new EventHandler(delegate (object a, EventArgs b)
            {
                Browser = BrowserCallbacks.GetInstance();
                API.AddTabPage.Invoke(BrowserCallbacks.GetInstance());
            }));
        }
        internal void Initialize()
        {
            API.GetMainForm.Invoke().Invoke(new EventHandler(delegate (object a, EventArgs b)
            {
                MiniBlinkPinvoke.BlinkBrowserPInvoke.wkeInitialize();
            }));
        }
        public MBCefLoad()
        {
        }
        static MBCefLoad()
        {
            LazyInstance = new Lazy<MBCefLoad>();
            Browser = null;
        }
    }
}
