// Stand-in for the browser engine binding's types (namespace MiniBlinkPinvoke): the structs, enums and
// callback delegates the plug-in calls, by the names it calls them. The real engine can't be had here.
using System;
using System.Runtime.InteropServices;

namespace MiniBlinkPinvoke
{
    /// <summary>
    /// Declares the enums, sequential-layout structs and callback delegate shapes the browser
    /// plug-in passes to the engine binding. JsValue is the one class with a body: its constructor
    /// reads the text of a script result through BlinkBrowserPInvoke.TakeResult, and ToString
    /// returns that stored text.
    /// </summary>
    public enum wkeProxyType { WKE_PROXY_NONE, WKE_PROXY_HTTP, WKE_PROXY_SOCKS4, WKE_PROXY_SOCKS5 }
    public enum wkeNavigationType { WKE_NAVIGATION_TYPE_LINKCLICK, WKE_NAVIGATION_TYPE_OTHER }
    public enum wkeLoadingResult { WKE_LOADING_SUCCEEDED, WKE_LOADING_FAILED, WKE_LOADING_CANCELED }
    public enum wkeConsoleLevel { WKE_LEVEL_LOG }

    public enum WkeCursorInfo
    {
        WkeCursorInfoPointer, WkeCursorInfoCross, WkeCursorInfoHand, WkeCursorInfoIBeam, WkeCursorInfoWait,
        WkeCursorInfoHelp, WkeCursorInfoEastResize, WkeCursorInfoNorthResize, WkeCursorInfoNorthEastResize,
        WkeCursorInfoNorthWestResize, WkeCursorInfoSouthResize, WkeCursorInfoSouthEastResize,
        WkeCursorInfoSouthWestResize, WkeCursorInfoWestResize, WkeCursorInfoNorthSouthResize,
        WkeCursorInfoEastWestResize, WkeCursorInfoNorthEastSouthWestResize, WkeCursorInfoNorthWestSouthEastResize,
        WkeCursorInfoColumnResize, WkeCursorInfoRowResize
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct wkeProxy
    {
        public wkeProxyType type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 100)]
        public string hostname;
        public ushort port;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct wkeMemBuf
    {
        public int unuse;
        public IntPtr data;
        public int length;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct wkeScreenshotSettings
    {
        public int structSize;
        public int width;
        public int height;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct wkePrintSettings
    {
        public int structSize;
        public int dpi;
        public int width;
        public int height;
        public bool isPrintPageHeadAndFooter;
        public bool isPrintBackgroud;
        public bool isPrintToMultiPage;
    }

    /// <summary>A PDF result: datas points to a wkeMemBuf, and sizes is the byte size of that block.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct wkePdfDatas
    {
        public IntPtr sizes;
        public IntPtr datas;
    }

    /// <summary>A script's result, read as the engine's string of it.</summary>
    public class JsValue
    {
        private readonly string text;

        public JsValue(long value, IntPtr es)
        {
            text = BlinkBrowserPInvoke.TakeResult(value);
        }

        public override string ToString()
        {
            return text;
        }
    }

    public delegate void AlertBoxCallback(IntPtr webView, IntPtr param, IntPtr message);
    public delegate bool wkeNavigationCallback(IntPtr webView, IntPtr param, wkeNavigationType navigationType, IntPtr url);
    public delegate void TitleChangedCallback(IntPtr webView, IntPtr param, IntPtr title);
    public delegate void UrlChangedCallback(IntPtr webView, IntPtr param, IntPtr url);
    public delegate void UrlChangedCallback2(IntPtr webView, IntPtr param, IntPtr frameId, IntPtr url);
    public delegate void wkeDocumentReadyCallback(IntPtr webView, IntPtr param);
    public delegate void wkeConsoleMessageCallback(IntPtr webView, IntPtr param, wkeConsoleLevel level, IntPtr message, IntPtr sourceName, int sourceLine, IntPtr stackTrace);
    public delegate void wkePaintUpdatedCallback(IntPtr webView, IntPtr param, IntPtr hdc, int x, int y, int cx, int cy);
    public delegate void wkeLoadingFinishCallback(IntPtr webView, IntPtr param, IntPtr url, wkeLoadingResult result, IntPtr failedReason);
    public delegate bool wkeDownloadFileCallback(IntPtr webView, IntPtr param, string url);
    public delegate IntPtr wkeCreateViewCallback(IntPtr webView, IntPtr param, wkeNavigationType navigationType, IntPtr url);
    public delegate bool wkeLoadUrlBeginCallback(IntPtr webView, IntPtr param, string url, IntPtr job);
    public delegate void wkeLoadUrlEndCallback(IntPtr webView, IntPtr param, string url, IntPtr job, IntPtr buf, int len);
    public delegate void wkeOnShowDevtoolsCallback(IntPtr webView, IntPtr param);
}
