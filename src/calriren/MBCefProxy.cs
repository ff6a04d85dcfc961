/*
 * Sets or clears the proxy used by the shared MiniBlink web view, taking a proxy address that may
 * contain variables. A non-empty address is parsed as a Uri and turned into a wkeProxy with host,
 * port and type. That struct is passed through U8jvP2cvH to G5e0a1VQP together with the view
 * handle. An empty address sends a proxy of type WKE_PROXY_NONE the same way.
 */
using litcore.iecef;
using litsdk;
using MiniBlinkPinvoke;
using StringTable;
using System;
using System.Runtime.ExceptionServices;

namespace calriren
{
    [ActivityInfo(Name = "设置代理", IsFront = false, IsWinForm = true, RefFile = "node.dll,Plugins", Index = 80)]
    public class MBCefProxy : Proxy
    {
        [HandleProcessCorruptedStateExceptions]
        public override void Execute(ActivityContext context)
        {
            MBCefLoad.InitializeOnMainForm();
            BrowserCallbacks browser = MBCefLoad.Browser;
            string text = ((context.ReplaceVar(this.ProxySetting)));
            if (!string.IsNullOrEmpty(text))
            {
                // A value that is not an absolute URI makes the Uri constructor throw
                // UriFormatException, which escapes Execute.
                Uri uri = new Uri(text);
                MiniBlinkPinvoke.wkeProxy wkeProxy = default(MiniBlinkPinvoke.wkeProxy);
                wkeProxy.hostname = uri.Host;
                wkeProxy.port = (ushort)uri.Port;
                wkeProxy.type = MiniBlinkPinvoke.wkeProxyType.WKE_PROXY_HTTP;
                // Uri.Scheme is always lowercase, so these comparisons also match an address typed
                // with an uppercase scheme.
                if (uri.Scheme == StringResources.yX1iMCDQ7i(1106))
                {
                    wkeProxy.type = MiniBlinkPinvoke.wkeProxyType.WKE_PROXY_SOCKS5;
                }
                else if (uri.Scheme == "socks4")
                {
                    wkeProxy.type = MiniBlinkPinvoke.wkeProxyType.WKE_PROXY_SOCKS4;
                }
                MiniBlinkPinvoke.BlinkBrowserPInvoke.G5e0a1VQP(browser.WebViewHandle, MiniBlinkPinvoke.BlinkBrowserPInvoke.U8jvP2cvH(wkeProxy));
                API.WriteLog(StringResources.yX1iMCDQ7i(1138) + uri.Scheme + "://" + uri.Host + ":" + uri.Port);
                return;
            }
            MiniBlinkPinvoke.wkeProxy wkeProxy2 = default(MiniBlinkPinvoke.wkeProxy);
            wkeProxy2.hostname = "";
            wkeProxy2.type = MiniBlinkPinvoke.wkeProxyType.WKE_PROXY_NONE;
            MiniBlinkPinvoke.BlinkBrowserPInvoke.G5e0a1VQP(browser.WebViewHandle, MiniBlinkPinvoke.BlinkBrowserPInvoke.U8jvP2cvH(wkeProxy2));
            API.WriteLog(StringResources.yX1iMCDQ7i(1090));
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
            base.ShowConfig();
        }
    }
}
