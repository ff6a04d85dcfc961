/*
 * A workflow activity that sets the shared browser's user agent and adds an Accept-Language header
 * to its requests. ShowConfig and Validate create the shared browser loader on demand. Execute
 * applies the user agent at once, then stores the resolved language and hooks a request filter
 * that adds the header to later requests. The configuration panel fills the two public fields.
 */
using litsdk;
using MiniBlinkPinvoke;
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace calriren
{
    [ActivityInfo(Index = 84, RefFile = "node.dll,Plugins", Name = "设置请求头", IsFront = false, IsWinForm = true)]
    public class MBCefUserAgent : ProcessActivity
    {
        string _Name;
        public override string Name
        {
            get
            {
                return _Name;
            }
            set
            {
                _Name = value;
            }
        }

        public override ActivityGroup Group
        {
            get
            {
                return ActivityGroup.Web;
            }
        }
        /// <summary>
        /// May hold variable references; an empty string means this setting is skipped at run time.
        /// </summary>
        public string UserAgent;
        public string Accept_Language;
        /// <summary>
        /// 设置用户浏览器
        /// </summary>
        public MBCefUserAgent()
        {
            _Name = "设置请求头";
            UserAgent = "";
            Accept_Language = "";
            cached_Accept_Language = "";
        }
        /// <summary>
        /// The resolved language that the request filter reads on each request, so the latest run
        /// that had a language decides the header.
        /// </summary>
        string cached_Accept_Language;

        public override void ShowConfig()
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated)
            {
                MBCefLoad.LazyInstance.Value.Initialize();
            }
            API.ShowConfigForm.Invoke(this, new MBCefUserAgentUI());
        }

        public override void Validate(ActivityContext context)
        {
            if (!MBCefLoad.LazyInstance.IsValueCreated)
            {
                // The loader is only created here when a main form exists, so validation without a
                // window skips it.
                if (API.GetMainForm != null)
                {
                    MBCefLoad.LazyInstance.Value.Initialize();
                }
            }


            // Passes when at least one field is set. A user agent with an empty language returns
            // here, and both empty throws.
            if (!string.IsNullOrEmpty(UserAgent))
            {
                return;
            }

            if (!string.IsNullOrEmpty(Accept_Language))
            {
                return;
            }
            throw new Exception("未找到浏览器。");
        }

        [System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            MBCefLoad.InitializeOnMainForm();
            var view = MBCefLoad.Browser;

            if (!string.IsNullOrEmpty(UserAgent))
            {
                string txt = context.ReplaceVar(UserAgent);
                BlinkBrowserPInvoke.wkeSetUserAgent(view.WebViewHandle, txt);
                API.WriteLog.Invoke("UA:" + txt);
            }

            if (string.IsNullOrEmpty(Accept_Language))
            {
                return;
            }

            // Stored before the filter is hooked, so the first filtered request already sees the
            // value.
            cached_Accept_Language = context.ReplaceVar(Accept_Language);

            // Removing first keeps a single subscription when Execute runs several times;
            // otherwise each run would add the header once more per request.
            BrowserCallbacks.LoadBeginFilter -= IEView_OnWillSendRequest;
            BrowserCallbacks.LoadBeginFilter += IEView_OnWillSendRequest;

            API.WriteLog.Invoke(("默认语言:" + cached_Accept_Language));
        }

        /// <summary>
        /// Runs for every outgoing request of the browser and adds the header. Always returns false,
        /// which lets the request go on.
        /// </summary>
        private bool IEView_OnWillSendRequest(IntPtr webView, IntPtr paramPtr, string url, IntPtr reqInfo)
        {
            if (!string.IsNullOrEmpty(cached_Accept_Language))
            {
                // Name and value are copied to unmanaged UTF-16 memory for the native call and
                // freed as soon as it returns.
                IntPtr name = Marshal.StringToCoTaskMemUni("Accept-Language");
                IntPtr value = Marshal.StringToCoTaskMemUni(cached_Accept_Language);
                BlinkBrowserPInvoke.kcs5cCuqJ(reqInfo, name, value, false);
                Marshal.FreeCoTaskMem(name);
                Marshal.FreeCoTaskMem(value);
            }
            return false;
        }
    }
}
