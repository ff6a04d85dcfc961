/*
 * A WinForms control that hosts a native web view through the BlinkBrowserPInvoke functions and
 * renders it offscreen. InitializeBrowser runs on the control's Load event: it creates the view,
 * points it at this window and registers native callbacks. Those callbacks raise the control's
 * .NET events or repaint the changed area. Mouse, keyboard and focus input from WinForms is
 * forwarded to the view, and OnPaint copies the view's pixels into a reusable unmanaged buffer and
 * draws it. Until the view exists, WebViewHandle is zero and most public methods do nothing or
 * return an empty default. When a design activity context is present, a 50 ms timer runs a picking
 * script while the pointer is over the control and passes its result to API.SetXPath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using litsdk;
using MiniBlinkPinvoke;
using litcore.iecef;

namespace BrowserControls
{
    internal class BrowserCallbacks : UserControl
    {
        /// <summary>
        /// Shared instance handed out by GetInstance; it is replaced when it is missing or
        /// disposed.
        /// </summary>
        private static BrowserCallbacks instance;

        /// <summary>
        /// Both parent fields are filled in OnControlLoad only when the control sits directly on a
        /// TabPage inside a TabControl; otherwise OnPickTimerTick stops at its tab check.
        /// </summary>
        private TabControl parentTabControl;

        private TabPage parentTabPage;

        private Form parentForm;

        public string PageTitle = "";

        public bool LoadFinished;

        /// <summary>
        /// Static, so setting it pauses picking in every instance at once.
        /// </summary>
        internal static bool IsSuspended = false;

        private string cookieDirectory;

        /// <summary>
        /// Native view handle. It is zero until InitializeBrowser runs and is set back to zero by
        /// Dispose, and most members check it before calling into the view.
        /// </summary>
        public IntPtr WebViewHandle = IntPtr.Zero;

        private string startUrl = string.Empty;

        /// <summary>
        /// Unmanaged buffer of Width*Height*4 bytes that wkePaint fills. bufferSize records the
        /// size it was allocated for, so OnPaint can tell when it must be reallocated.
        /// </summary>
        private IntPtr pixelBuffer = IntPtr.Zero;

        private static IntPtr sharedHandle = IntPtr.Zero;

        private Size bufferSize;

        public object UserData;

        /// <summary>
        /// Each native callback delegate is stored in a field before it is registered, so it stays
        /// reachable for as long as native code may call it. A delegate held only in a local could
        /// be garbage-collected while the view still holds a pointer to it.
        /// </summary>
        private UrlChangedCallback urlChangedCallback;

        private UrlChangedCallback2 urlChangedCallback2;

        private wkeOnShowDevtoolsCallback devToolsCallback;

        private List<object> keepAlive = new List<object>();

        private AlertBoxCallback alertBoxCallback;

        private TitleChangedCallback titleChangedCallback;

        private TitleChangedCallback mouseOverUrlChangedCallback;

        private wkeNavigationCallback navigationCallback;

        private wkeConsoleMessageCallback consoleMessageCallback;

        private wkePaintUpdatedCallback paintUpdatedCallback;

        private wkeDocumentReadyCallback documentReadyCallback;

        private wkeLoadingFinishCallback loadingFinishCallback;

        private wkeDownloadFileCallback downloadFileCallback;

        private wkeCreateViewCallback createViewCallback;

        private wkeLoadUrlBeginCallback loadUrlBeginCallback;

        private wkeLoadUrlEndCallback loadUrlEndCallback;

        /// <summary>
        /// Static hook used by OnLoadUrlBegin and shared by all instances. With no filter set,
        /// OnLoadUrlBegin returns false.
        /// </summary>
        public static Func<IntPtr, IntPtr, string, IntPtr, bool> LoadBeginFilter;

        /// <summary>
        /// OnUrlChanged2 raises UrlMatched only for addresses this pattern does not match. The
        /// pattern is anchored only by $, so IsMatch succeeds when any tail of the address fits it.
        /// </summary>
        private Regex urlRegex = new Regex("(((http|ftp|https):\\/\\/)|(\\/)|(..\\/))(([A-Za-z0-9-~]+).)+([A-Za-z0-9-~\\/])+(\\?{0,1}(([A-Za-z0-9-~]+\\={0,1})([A-Za-z0-9-~]*)\\&{0,1})*)?(\\#([A-Za-z0-9-~])*)?$", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace | RegexOptions.CultureInvariant);

        /// <summary>
        /// Zoom kept on the managed side so a value set before the view exists is applied in
        /// InitializeBrowser.
        /// </summary>
        private float zoomLevel = 1;

        private IContainer components = null;

        /// <summary>
        /// Ticks every 50 ms (see InitializeComponent). It is enabled in the constructor only when
        /// a design activity context exists, and is then toggled by form activation.
        /// </summary>
        private Timer pickTimer;

        public event TitleChangedHandler TitleChanged;

        public event UrlChangedHandler UrlChanged;

        public event UrlMatchedHandler UrlMatched;

        public event NavigatingHandler Navigating;

        public event NavigationCompletedHandler Loaded;

        public event NewWindowHandler NewWindow;

        /// <summary>
        /// Static, so a handler receives response data from every instance's view.
        /// </summary>
        public static event PageDataHandler PageData;

        public event DownloadHandler DownloadRequested;

        /// <summary>
        /// Control.Invoke runs the check on the main form's thread and blocks until it finishes, so
        /// the instance is created on the UI thread even when the caller is on another thread.
        /// </summary>
        public static BrowserCallbacks GetInstance()
        {
            Form mainForm = API.GetMainForm.Invoke();
            mainForm.Invoke(new EventHandler((sender, e) =>
            {
                if (instance == null || instance.IsDisposed)
                {
                    instance = new BrowserCallbacks
                    {
                        AccessibleName = "mbCef"
                    };
                }
            }));
            return instance;
        }

        public BrowserCallbacks()
        {
            InitializeComponent();
            // The Tag text comes from the string table. OnCreateView later overwrites Tag with
            // true for controls it creates.
            Tag = LookupString(2658);
            // The view's pixels are drawn entirely in OnPaint, so user painting and double
            // buffering are enabled to avoid flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer | ControlStyles.OptimizedDoubleBuffer, true);
            UpdateStyles();
            if (API.GetDesignActivityContext != null)
            {
                pickTimer.Enabled = true;
            }
        }

        /// <summary>
        /// The view is created first; only then are the title handler and the form activation
        /// handlers attached.
        /// </summary>
        private void OnControlLoad(object sender, EventArgs e)
        {
            InitializeBrowser();
            TitleChanged += OnPageTitleChanged;
            Form form = FindForm();
            parentForm = form;
            form.Activated += OnFormActivated;
            form.Deactivate += OnFormDeactivate;
            // Without a TabPage parent the method returns here, and the pick timer will never pass
            // its tab check for this control.
            TabPage tabPage = Parent as TabPage;
            if (tabPage == null)
            {
                return;
            }
            parentTabPage = tabPage;
            parentTabControl = tabPage.Parent as TabControl;
        }

        private void OnPageTitleChanged(string title)
        {
            PageTitle = title;
        }

        /// <summary>
        /// Picking stops while the owning form is inactive and resumes on activation.
        /// </summary>
        private void OnFormDeactivate(object sender, EventArgs e)
        {
            pickTimer.Enabled = false;
        }

        private void OnFormActivated(object sender, EventArgs e)
        {
            pickTimer.Enabled = true;
        }

        /// <summary>
        /// Every guard must pass before the script runs: the page has finished loading, picking is
        /// not suspended, an XPath receiver exists, the pointer is inside the client area, and this
        /// control's tab is the selected one.
        /// </summary>
        private void OnPickTimerTick(object sender, EventArgs e)
        {
            if (!LoadFinished || IsDisposed || IsSuspended || API.SetXPath == null)
            {
                return;
            }
            if (!ClientRectangle.Contains(PointToClient(Control.MousePosition)))
            {
                return;
            }
            if (parentTabControl == null || parentTabPage == null || parentTabControl.SelectedTab != parentTabPage)
            {
                return;
            }
            // The random token is inserted twice between string-table fragments to build the
            // picking script for this tick.
            string rnd = XPath.GetRnd();
            string script = string.Concat(new string[] { LookupString(2680), rnd, LookupString(2702), rnd, LookupString(36) });
            string result = RunScript(script).ToString();
            if (string.IsNullOrEmpty(result))
            {
                return;
            }
            // The result goes to API.SetXPath as a one-element list, with an empty string as the
            // first argument.
            List<string> paths = new List<string> { result.ToString() };
            if (API.SetXPath != null)
            {
                API.SetXPath.Invoke("", paths);
            }
        }

        private string CookieDirectory
        {
            get { return cookieDirectory; }
            set { cookieDirectory = value; }
        }

        public void ShowDevTools(string path)
        {
            BlinkBrowserPInvoke.wkeShowDevtools(WebViewHandle, path, devToolsCallback, IntPtr.Zero);
        }

        /// <summary>
        /// These three checks return false when no view exists, so a false result does not separate
        /// "not started" from an unsuccessful load.
        /// </summary>
        public bool IsLoadingFailed()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                return BlinkBrowserPInvoke.wkeIsLoadingFailed(WebViewHandle);
            }
            return false;
        }

        public bool IsLoadingSucceeded()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                return BlinkBrowserPInvoke.wkeIsLoadingSucceeded(WebViewHandle);
            }
            return false;
        }

        public bool IsLoadingCompleted()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                return BlinkBrowserPInvoke.wkeIsLoadingCompleted(WebViewHandle);
            }
            return false;
        }

        /// <summary>
        /// The native buffer is copied into a managed array of len bytes before PageData is raised,
        /// so handlers get their own copy. Nothing is copied when no handler is attached.
        /// </summary>
        private void OnLoadUrlEnd(IntPtr webView, IntPtr param, string url, IntPtr job, IntPtr buf, int len)
        {
            if (PageData == null)
            {
                return;
            }
            byte[] bytes = new byte[len];
            Marshal.Copy(buf, bytes, 0, len);
            PageData(bytes, url, len);
        }

        private bool OnLoadUrlBegin(IntPtr webView, IntPtr param, string url, IntPtr job)
        {
            return LoadBeginFilter != null && LoadBeginFilter(webView, param, url, job);
        }

        /// <summary>
        /// The array is sized from stream.Length and filled with a single Read. The stream is then
        /// rewound to the start so the caller can read it again.
        /// </summary>
        private byte[] StreamToBytes(Stream stream)
        {
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            stream.Seek(0L, SeekOrigin.Begin);
            return bytes;
        }

        /// <summary>
        /// Sets a MIME type and a body, both taken from the string table, on the given network job.
        /// The body is encoded with Encoding.Default and its byte length is passed separately.
        /// </summary>
        private static void SetJobData(string url, IntPtr job)
        {
            string data = LookupString(2774);
            BlinkBrowserPInvoke.wkeNetSetMIMEType(job, Marshal.StringToCoTaskMemAnsi(LookupString(2922)));
            BlinkBrowserPInvoke.wkeNetSetData(job, Encoding.Default.GetBytes(data), Encoding.Default.GetBytes(data).Length);
        }

        /// <summary>
        /// A NewWindow handler, if attached, decides the result alone. Otherwise a new control is
        /// built on the main form's thread and added as a tab with the target URL, and that
        /// control's WebViewHandle, as it stands after those calls, is returned to the native side.
        /// </summary>
        private IntPtr OnCreateView(IntPtr webView, IntPtr param, wkeNavigationType navigationType, IntPtr url)
        {
            if (NewWindow != null)
            {
                return NewWindow(webView, param, navigationType, BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetString(url)));
            }
            string targetUrl = BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetString(url));
            IntPtr result = IntPtr.Zero;
            API.GetMainForm.Invoke().Invoke(new EventHandler((sender, e) =>
            {
                BrowserCallbacks browser = new BrowserCallbacks();
                browser.AccessibleName = targetUrl;
                // Tag is set to true here, replacing the string the constructor assigned.
                browser.Tag = true;
                API.AddTabPage.Invoke(browser);
                browser.SetStartUrl(targetUrl);
                result = browser.WebViewHandle;
            }));
            return result;
        }

        /// <summary>
        /// DownloadRequested only receives the URL; the native side gets false whether or not a
        /// handler is attached.
        /// </summary>
        private bool OnDownload(IntPtr webView, IntPtr param, string url)
        {
            if (DownloadRequested != null)
            {
                DownloadRequested(url);
            }
            return false;
        }

        /// <summary>
        /// LoadFinished is set, and the after-load script run, only when a design activity context
        /// exists. Without one, LoadFinished stays false and OnPickTimerTick returns at its first
        /// check. The load result and failure reason are not read.
        /// </summary>
        private void OnLoadingFinish(IntPtr webView, IntPtr param, IntPtr url, wkeLoadingResult result, IntPtr failedReason)
        {
            if (API.GetDesignActivityContext != null)
            {
                LoadFinished = true;
                RunScript(XPath.GetAfterLoadJs());
            }
        }

        private void OnDocumentReady(IntPtr webView, IntPtr param)
        {
            if (Loaded != null)
            {
                Loaded();
            }
        }

        private void OnConsoleMessage(IntPtr webView, IntPtr param, wkeConsoleLevel level, IntPtr message, IntPtr sourceName, int sourceLine, IntPtr stackTrace)
        {
        }

        /// <summary>
        /// Dispose(true) destroys the view and sets the handle to zero, so this only destroys a
        /// view that was not disposed that way.
        /// </summary>
        ~BrowserCallbacks()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeDestroyWebView(WebViewHandle);
            }
        }

        private void OnFormClosing(object sender, CancelEventArgs e)
        {
        }

        /// <summary>
        /// The native title is turned into text with wkeGetString and decoded as UTF-8.
        /// OnPageTitleChanged, attached in OnControlLoad, stores the result in PageTitle.
        /// </summary>
        private void OnTitleChangedCallback(IntPtr webView, IntPtr param, IntPtr title)
        {
            if (TitleChanged != null)
            {
                TitleChanged(BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetString(title)));
            }
        }

        /// <summary>
        /// Registered through the TitleChangedCallback delegate type because the signature matches.
        /// The URL is ignored; the cursor is read back from the view.
        /// </summary>
        private void OnMouseOverUrlChanged(IntPtr webView, IntPtr param, IntPtr url)
        {
            UpdateCursor();
        }

        /// <summary>
        /// Reads the URL through the wide-string accessor and decodes it as UTF-16, unlike the
        /// UTF-8 path the other callbacks use. The native side gets true regardless of any
        /// Navigating handler.
        /// </summary>
        private bool OnNavigation(IntPtr webView, IntPtr param, wkeNavigationType navigationType, IntPtr url)
        {
            IntPtr urlPtr = BlinkBrowserPInvoke.wkeGetStringW(url);
            if (Navigating != null)
            {
                Navigating(Marshal.PtrToStringUni(urlPtr));
            }
            return true;
        }

        private void OnUrlChangedCallback(IntPtr webView, IntPtr param, IntPtr url)
        {
            if (UrlChanged != null)
            {
                UrlChanged(BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetString(url)));
            }
        }

        /// <summary>
        /// Only frame id 1 is handled. Addresses that the pattern matches are dropped, so
        /// UrlMatched fires only for addresses that fail the pattern.
        /// </summary>
        private void OnUrlChanged2(IntPtr webView, IntPtr param, IntPtr frameId, IntPtr url)
        {
            if (frameId.ToInt32() != 1)
            {
                return;
            }
            string address = BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetString(url));
            if (urlRegex.IsMatch(address))
            {
                return;
            }
            if (UrlMatched != null)
            {
                UrlMatched(address);
            }
        }

        /// <summary>
        /// Only the reported dirty rectangle is invalidated, and child controls are left alone. The
        /// resulting OnPaint still asks the view to paint its whole buffer.
        /// </summary>
        private void OnPaintUpdated(IntPtr webView, IntPtr param, IntPtr hdc, int x, int y, int cx, int cy)
        {
            Invalidate(new Rectangle(x, y, cx, cy), false);
        }

        protected override void OnCreateControl()
        {
            base.OnCreateControl();
        }

        /// <summary>
        /// The order matters. The view gets this control's window and size before the callbacks are
        /// attached, and zoomLevel applies any zoom set before creation. A start URL stored earlier
        /// by SetStartUrl is loaded last, once every callback is in place.
        /// </summary>
        public void InitializeBrowser()
        {
            WebViewHandle = BlinkBrowserPInvoke.wkeCreateWebView();
            BlinkBrowserPInvoke.wkeSetNavigationToNewWindowEnable(WebViewHandle, true);
            BlinkBrowserPInvoke.wkeSetHandle(WebViewHandle, Handle);
            BlinkBrowserPInvoke.wkeSetHandleOffset(WebViewHandle, Location.X - 2, 0);
            BlinkBrowserPInvoke.wkeSetCookieEnabled(WebViewHandle, true);
            // The cookie folder sits beside the executing assembly and is created if missing.
            // LoadCookieText reads its file from this same directory.
            CookieDirectory = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), LookupString(2944));
            if (!Directory.Exists(CookieDirectory))
            {
                Directory.CreateDirectory(CookieDirectory);
            }
            BlinkBrowserPInvoke.wkeSetCookieJarPath(WebViewHandle, CookieDirectory);
            BlinkBrowserPInvoke.wkeResize(WebViewHandle, Width, Height);
            BlinkBrowserPInvoke.wkeSetZoomFactor(WebViewHandle, zoomLevel);
            BlinkBrowserPInvoke.wkeSetUserAgentW(WebViewHandle, LookupString(2960));
            alertBoxCallback = new AlertBoxCallback(OnAlertBox);
            BlinkBrowserPInvoke.wkeOnAlertBox(WebViewHandle, alertBoxCallback, IntPtr.Zero);
            navigationCallback = new wkeNavigationCallback(OnNavigation);
            BlinkBrowserPInvoke.wkeOnNavigation(WebViewHandle, navigationCallback, IntPtr.Zero);
            titleChangedCallback = new TitleChangedCallback(OnTitleChangedCallback);
            BlinkBrowserPInvoke.wkeOnTitleChanged(WebViewHandle, titleChangedCallback, IntPtr.Zero);
            mouseOverUrlChangedCallback = new TitleChangedCallback(OnMouseOverUrlChanged);
            BlinkBrowserPInvoke.wkeOnMouseOverUrlChanged(WebViewHandle, mouseOverUrlChangedCallback, IntPtr.Zero);
            documentReadyCallback = new wkeDocumentReadyCallback(OnDocumentReady);
            BlinkBrowserPInvoke.wkeOnDocumentReady(WebViewHandle, documentReadyCallback, IntPtr.Zero);
            urlChangedCallback = new UrlChangedCallback(OnUrlChangedCallback);
            BlinkBrowserPInvoke.wkeOnURLChanged(WebViewHandle, urlChangedCallback, IntPtr.Zero);
            urlChangedCallback2 = new UrlChangedCallback2(OnUrlChanged2);
            BlinkBrowserPInvoke.wkeOnURLChanged2(WebViewHandle, urlChangedCallback2, IntPtr.Zero);
            consoleMessageCallback = new wkeConsoleMessageCallback(OnConsoleMessage);
            BlinkBrowserPInvoke.wkeOnConsole(WebViewHandle, consoleMessageCallback, IntPtr.Zero);
            paintUpdatedCallback = new wkePaintUpdatedCallback(OnPaintUpdated);
            BlinkBrowserPInvoke.wkeOnPaintUpdated(WebViewHandle, paintUpdatedCallback, IntPtr.Zero);
            loadingFinishCallback = new wkeLoadingFinishCallback(OnLoadingFinish);
            BlinkBrowserPInvoke.wkeOnLoadingFinish(WebViewHandle, loadingFinishCallback, IntPtr.Zero);
            downloadFileCallback = new wkeDownloadFileCallback(OnDownload);
            BlinkBrowserPInvoke.wkeOnDownload(WebViewHandle, downloadFileCallback, IntPtr.Zero);
            createViewCallback = new wkeCreateViewCallback(OnCreateView);
            // For create-view and both load-URL callbacks, the view's own handle is passed as the
            // user parameter; the other registrations pass zero.
            BlinkBrowserPInvoke.wkeOnCreateView(WebViewHandle, createViewCallback, WebViewHandle);
            loadUrlBeginCallback = new wkeLoadUrlBeginCallback(OnLoadUrlBegin);
            BlinkBrowserPInvoke.wkeOnLoadUrlBegin(WebViewHandle, loadUrlBeginCallback, WebViewHandle);
            loadUrlEndCallback = new wkeLoadUrlEndCallback(OnLoadUrlEnd);
            BlinkBrowserPInvoke.wkeOnLoadUrlEnd(WebViewHandle, loadUrlEndCallback, WebViewHandle);
            if (!string.IsNullOrEmpty(startUrl))
            {
                BlinkBrowserPInvoke.wkeLoadURLW(WebViewHandle, startUrl);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                // The buffer is reallocated whenever the control size differs from the size it was
                // made for. At the default 860x613 that is 860*613*4 = 2,108,720 bytes, four bytes
                // per 32-bit premultiplied ARGB pixel.
                if (pixelBuffer == IntPtr.Zero || bufferSize != Size)
                {
                    if (pixelBuffer != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(pixelBuffer);
                    }
                    bufferSize = Size;
                    pixelBuffer = Marshal.AllocHGlobal(Width * Height * 4);
                }
                BlinkBrowserPInvoke.wkePaint(WebViewHandle, pixelBuffer, 0);
                // This Bitmap constructor uses the given memory directly, with a stride of Width*4
                // bytes, and does not copy it. The bitmap is disposed right after drawing, while
                // the buffer stays alive.
                using (Bitmap bitmap = new Bitmap(Width, Height, Width * 4, PixelFormat.Format32bppPArgb, pixelBuffer))
                {
                    e.Graphics.DrawImage(bitmap, 0, 0);
                }
            }
            else
            {
                base.OnPaint(e);
            }
            // In the designer, a label from the string table and a one-pixel border are drawn over
            // whatever was painted.
            if (DesignMode)
            {
                e.Graphics.DrawString(LookupString(3180), Font, Brushes.Red, PointF.Empty);
                e.Graphics.DrawRectangle(Pens.Black, new Rectangle(0, 0, Width - 1, Height - 1));
            }
        }

        /// <summary>
        /// Maps the view's cursor type to the nearest WinForms cursor. Several resize directions
        /// share one cursor. Pointer, row resize, column resize and any unlisted type fall back to
        /// the default cursor.
        /// </summary>
        private void UpdateCursor()
        {
            WkeCursorInfo cursorInfo = BlinkBrowserPInvoke.wkeGetCursorInfoType(WebViewHandle);
            switch (cursorInfo)
            {
                case WkeCursorInfo.WkeCursorInfoIBeam:
                    Cursor = Cursors.IBeam;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthEastSouthWestResize:
                    Cursor = Cursors.SizeNESW;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthWestSouthEastResize:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case WkeCursorInfo.WkeCursorInfoSouthWestResize:
                    Cursor = Cursors.SizeNESW;
                    break;
                case WkeCursorInfo.WkeCursorInfoPointer:
                    Cursor = Cursors.Default;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthEastResize:
                    Cursor = Cursors.SizeNESW;
                    break;
                case WkeCursorInfo.WkeCursorInfoEastWestResize:
                    Cursor = Cursors.SizeWE;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthWestResize:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthSouthResize:
                    Cursor = Cursors.SizeNS;
                    break;
                case WkeCursorInfo.WkeCursorInfoHand:
                    Cursor = Cursors.Hand;
                    break;
                case WkeCursorInfo.WkeCursorInfoHelp:
                    Cursor = Cursors.Help;
                    break;
                case WkeCursorInfo.WkeCursorInfoSouthResize:
                    Cursor = Cursors.SizeNS;
                    break;
                case WkeCursorInfo.WkeCursorInfoNorthResize:
                    Cursor = Cursors.SizeNS;
                    break;
                case WkeCursorInfo.WkeCursorInfoCross:
                    Cursor = Cursors.Cross;
                    break;
                case WkeCursorInfo.WkeCursorInfoEastResize:
                    Cursor = Cursors.SizeWE;
                    break;
                case WkeCursorInfo.WkeCursorInfoRowResize:
                    Cursor = Cursors.Default;
                    break;
                case WkeCursorInfo.WkeCursorInfoSouthEastResize:
                    Cursor = Cursors.SizeNWSE;
                    break;
                case WkeCursorInfo.WkeCursorInfoWestResize:
                    Cursor = Cursors.SizeWE;
                    break;
                case WkeCursorInfo.WkeCursorInfoColumnResize:
                    Cursor = Cursors.Default;
                    break;
                case WkeCursorInfo.WkeCursorInfoWait:
                    Cursor = Cursors.WaitCursor;
                    break;
                default:
                    Cursor = Cursors.Default;
                    break;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // Zero widths or heights are skipped. Invalidate triggers OnPaint, which reallocates
            // the pixel buffer to the new size.
            if (WebViewHandle != IntPtr.Zero && Width > 0 && Height > 0)
            {
                BlinkBrowserPInvoke.wkeResize(WebViewHandle, Width, Height);
                Invalidate();
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                uint flags = GetMouseFlags(e);
                BlinkBrowserPInvoke.wkeFireMouseWheelEvent(WebViewHandle, e.X, e.Y, e.Delta, flags);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // A message code is chosen per button. It stays 0 for any other button, and the event
            // is still forwarded with that code.
            uint message = 0u;
            if (e.Button == MouseButtons.Left)
            {
                message = 513u;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                message = 519u;
            }
            else if (e.Button == MouseButtons.Right)
            {
                message = 516u;
            }
            uint flags = GetMouseFlags(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeFireMouseEvent(WebViewHandle, message, e.X, e.Y, flags);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Same button-to-code choice as OnMouseDown, using the button-release codes.
            uint message = 0u;
            if (e.Button == MouseButtons.Left)
            {
                message = 514u;
            }
            else if (e.Button == MouseButtons.Middle)
            {
                message = 520u;
            }
            else if (e.Button == MouseButtons.Right)
            {
                message = 517u;
            }
            uint flags = GetMouseFlags(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeFireMouseEvent(WebViewHandle, message, e.X, e.Y, flags);
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                uint flags = GetMouseFlags(e);
                // Moves always use one fixed code, while the flags still report any pressed
                // button.
                BlinkBrowserPInvoke.wkeFireMouseEvent(WebViewHandle, 512u, e.X, e.Y, flags);
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                // KeyValue is passed as the key code, with zero flags and the system-key argument
                // set to false.
                BlinkBrowserPInvoke.wkeFireKeyDownEvent(WebViewHandle, (uint)e.KeyValue, 0u, false);
            }
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                // The character is marked handled so WinForms does not process it further; this
                // happens only when a view exists to receive it.
                e.Handled = true;
                BlinkBrowserPInvoke.wkeFireKeyPressEvent(WebViewHandle, e.KeyChar, 0u, false);
            }
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeFireKeyUpEvent(WebViewHandle, (uint)e.KeyValue, 0u, false);
            }
        }

        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeSetFocus(WebViewHandle);
            }
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeKillFocus(WebViewHandle);
            }
        }

        protected override void OnPreviewKeyDown(PreviewKeyDownEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            Keys key = e.KeyCode;
            // Marking Tab and the arrow keys as input keys makes WinForms deliver them to
            // OnKeyDown, instead of using them to move focus away from the control.
            if (key == Keys.Tab || key == Keys.Left || key == Keys.Up || key == Keys.Right || key == Keys.Down)
            {
                e.IsInputKey = true;
            }
        }

        /// <summary>
        /// Each button is tested by equality with e.Button, so at most one button bit is set. The
        /// modifiers come from the live keyboard state rather than the event. For example, a right
        /// click with Ctrl held gives 2 | 8 = 10.
        /// </summary>
        private static uint GetMouseFlags(MouseEventArgs e)
        {
            uint flags = 0u;
            if (e.Button == MouseButtons.Left)
            {
                flags |= 1u;
            }
            if (e.Button == MouseButtons.Middle)
            {
                flags |= 16u;
            }
            if (e.Button == MouseButtons.Right)
            {
                flags |= 2u;
            }
            if ((Control.ModifierKeys & Keys.Control) == Keys.Control)
            {
                flags |= 8u;
            }
            if ((Control.ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                flags |= 4u;
            }
            return flags;
        }

        public JsValue RunScript(string script)
        {
            return EvaluateScript(script);
        }

        public JsValue EvaluateScript(string script)
        {
            // The script result is paired with the view's global execution state, which JsValue
            // receives alongside the raw result.
            return new JsValue(BlinkBrowserPInvoke.wkeRunJSW(WebViewHandle, script), BlinkBrowserPInvoke.wkeGlobalExec(WebViewHandle));
        }

        /// <summary>
        /// Runs the script of a named page action: GetImages and GetAllFrames give JSON arrays of the
        /// image URLs and frame names; ScrollToTop, ScrollToBottom and ScrollDown&lt;n&gt; scroll.
        /// </summary>
        public JsValue ExecuteActionKey(string key)
        {
            string script;
            if (key == "GetImages")
            {
                script = "return JSON.stringify(Array.prototype.map.call(document.images, function (i) { return i.src; }));";
            }
            else if (key == "GetAllFrames")
            {
                script = "return JSON.stringify(Array.prototype.map.call(document.querySelectorAll('frame,iframe'), function (f) { return f.name; }));";
            }
            else if (key == "ScrollToTop")
            {
                script = "window.scrollTo(0, 0);";
            }
            else if (key == "ScrollToBottom")
            {
                script = "window.scrollTo(0, document.body.scrollHeight);";
            }
            else if (key.StartsWith("ScrollDown"))
            {
                // For example, "ScrollDown250" yields window.scrollBy(0, 250). A missing or
                // non-numeric suffix makes int.Parse throw, and a negative number scrolls up.
                script = "window.scrollBy(0, " + int.Parse(key.Substring("ScrollDown".Length)) + ");";
            }
            else
            {
                // Any other key is rejected, with the key itself as the exception message.
                throw new ArgumentException(key);
            }
            return RunScript(script);
        }

        public float GetZoomLevel()
        {
            return zoomLevel;
        }

        public void SetZoomLevel(float value)
        {
            zoomLevel = value;
        }

        /// <summary>
        /// The getter prefers the live value from the view. The setter always stores the value
        /// first, so InitializeBrowser can apply it if the view does not exist yet.
        /// </summary>
        [DefaultValue(1)]
        [Browsable(false)]
        public float ZoomFactor
        {
            get
            {
                if (WebViewHandle == IntPtr.Zero)
                {
                    return GetZoomLevel();
                }
                return BlinkBrowserPInvoke.wkeGetZoomFactor(WebViewHandle);
            }
            set
            {
                SetZoomLevel(value);
                if (WebViewHandle != IntPtr.Zero)
                {
                    BlinkBrowserPInvoke.wkeSetZoomFactor(WebViewHandle, value);
                }
            }
        }

        /// <summary>
        /// Declared with new, so this hides Control.PreProcessMessage rather than overriding it. It
        /// is reached only through a BrowserCallbacks reference, and every path returns false.
        /// </summary>
        public new bool PreProcessMessage(ref Message msg)
        {
            IntPtr foregroundWindow = BlinkBrowserPInvoke.GetForegroundWindow();
            StringBuilder title = new StringBuilder(BlinkBrowserPInvoke.GetWindowTextLength(foregroundWindow) + 1);
            BlinkBrowserPInvoke.GetWindowText(foregroundWindow, title, title.Capacity);
            // Nothing is resent unless the foreground window's title equals a string-table entry.
            if (title.ToString() != LookupString(3216))
            {
                return false;
            }
            int key = msg.WParam.ToInt32();
            // WParam is tested against these key codes whatever the message type, and a matching
            // message is sent again to its own window.
            if (key == 13 || key == 37 || key == 39 || key == 38 || key == 40)
            {
                BlinkBrowserPInvoke.SendMessage(msg.HWnd, msg.Msg, msg.WParam, msg.LParam);
            }
            if (msg.Msg == 258)
            {
                BlinkBrowserPInvoke.SendMessage(msg.HWnd, msg.Msg, msg.WParam, msg.LParam);
            }
            return false;
        }

        /// <summary>
        /// Reads the cookie file at CookieDirectory plus a string-table name, joined by plain
        /// concatenation. It returns an empty string when the file is absent. The start URL must be
        /// absolute, because the Uri constructor throws on an empty or relative one.
        /// </summary>
        public string LoadCookieText()
        {
            StringBuilder builder = new StringBuilder();
            if (!File.Exists(CookieDirectory + LookupString(3256)))
            {
                return builder.ToString();
            }
            Uri uri = new Uri(GetStartUrl());
            string domain = uri.Host;
            string[] lines = File.ReadAllLines(CookieDirectory + LookupString(3256));
            // The first four lines are skipped. Each later line counts only if splitting on tabs
            // gives exactly seven fields: field 0 is matched against the host, and fields 5 and 6
            // are written through the format string.
            for (int i = 4; i < lines.Length; i++)
            {
                // The host is reset for every line, because the inner loop shortens it while
                // matching.
                domain = uri.Host;
                string[] fields = lines[i].Split(new char[] { '\t' });
                if (fields == null || fields.Length != 7)
                {
                    continue;
                }
                string cookieDomain = fields[0];
                // Walks the host up toward its last two labels, checking each form with and
                // without a leading dot. For "a.b.example.com" the forms tried are a.b.example.com,
                // b.example.com and example.com. A host of two labels or fewer, such as
                // "localhost", is checked only once.
                while (true)
                {
                    if (cookieDomain == domain)
                    {
                        builder.AppendFormat(LookupString(3284), fields[5], fields[6]);
                    }
                    string dottedDomain = string.Concat(LookupString(3304), domain);
                    if (cookieDomain == dottedDomain)
                    {
                        builder.AppendFormat(LookupString(3284), fields[5], fields[6]);
                    }
                    // A domain that starts with a dot just loses the dot, and the loop repeats
                    // without the label-count check.
                    if (domain.IndexOf('.') == 0)
                    {
                        domain = domain.Substring(domain.IndexOf('.') + 1);
                    }
                    else
                    {
                        if (domain.TrimStart(new char[] { '.' }).Split(new char[] { '.' }).Length <= 2)
                        {
                            break;
                        }
                        domain = domain.Substring(domain.IndexOf('.') + 1);
                    }
                }
            }
            return builder.ToString();
        }

        public string GetPageHtml()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                // The page markup is fetched by running a string-table script and taking its
                // result as text.
                return RunScript(LookupString(3328)).ToString();
            }
            return string.Empty;
        }

        public void LoadHtml(string html)
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeLoadHTMLW(WebViewHandle, html);
            }
        }

        public string GetStartUrl()
        {
            return startUrl;
        }

        /// <summary>
        /// The URL is always stored. It is loaded right away only when the view exists; otherwise
        /// InitializeBrowser loads it once the view is created.
        /// </summary>
        public void SetStartUrl(string url)
        {
            startUrl = url;
            if (WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeLoadURLW(WebViewHandle, startUrl);
            }
        }

        /// <summary>
        /// Returns the view's current address, which can differ from the stored start URL after
        /// navigation.
        /// </summary>
        public string GetBrowserUrl()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                return BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetURL(WebViewHandle));
            }
            return string.Empty;
        }

        public string GetCookies()
        {
            if (WebViewHandle != IntPtr.Zero)
            {
                return BlinkBrowserPInvoke.Utf8IntptrToString(BlinkBrowserPInvoke.wkeGetCookie(WebViewHandle));
            }
            return string.Empty;
        }

        /// <summary>
        /// Managed pieces, the form handlers and the view are released only when disposing. The
        /// unmanaged pixel buffer is freed on both paths, and each handle is zeroed so a later call
        /// cannot free it twice.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            if (disposing && parentForm != null)
            {
                parentForm.Activated -= OnFormActivated;
                parentForm.Deactivate -= OnFormDeactivate;
            }
            if (disposing && WebViewHandle != IntPtr.Zero)
            {
                BlinkBrowserPInvoke.wkeDestroyWebView(WebViewHandle);
                WebViewHandle = IntPtr.Zero;
            }
            if (pixelBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pixelBuffer);
                pixelBuffer = IntPtr.Zero;
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            pickTimer = new Timer(components);
            SuspendLayout();
            pickTimer.Interval = 50;
            pickTimer.Tick += new EventHandler(OnPickTimerTick);
            AutoScaleDimensions = new SizeF(6f, 12f);
            AutoScaleMode = AutoScaleMode.Font;
            Name = LookupString(3414);
            Size = new Size(860, 613);
            Load += new EventHandler(OnControlLoad);
            ResumeLayout(false);
        }

        /// <summary>
        /// Shows the page's alert text in a modal box, whose caption is the start URL plus a
        /// string-table suffix. The box blocks the calling thread until it is closed.
        /// </summary>
        private void OnAlertBox(IntPtr webView, IntPtr param, IntPtr message)
        {
            MessageBox.Show(Marshal.PtrToStringUni(BlinkBrowserPInvoke.wkeToStringW(message)), GetStartUrl() + LookupString(3432));
        }

        /// <summary>
        /// Every built-in text is fetched from StringTable by numeric id, including tags, scripts,
        /// file names and the user agent.
        /// </summary>
        internal static string LookupString(int id)
        {
            return StringTable.StringResources.yX1iMCDQ7i(id);
        }

        public delegate void UrlMatchedHandler(string url);

        public delegate void DownloadHandler(string url);

        public delegate void PageDataHandler(byte[] bytes, string url, int len);

        public delegate void UrlChangedHandler(string url);

        public delegate void NavigationCompletedHandler();

        /// <summary>
        /// The handle a handler returns is passed straight back to the native side by OnCreateView.
        /// </summary>
        public delegate IntPtr NewWindowHandler(IntPtr webView, IntPtr param, wkeNavigationType navigationType, string url);

        public delegate void NavigatingHandler(string url);

        public delegate void TitleChangedHandler(string title);
    }
}
