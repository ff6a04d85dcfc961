// Stand-in for the browser engine binding (MiniBlinkPinvoke.BlinkBrowserPInvoke) and the native engine
// behind it, which can't be had here. A view keeps its URL, history, size, user agent, proxy, cookies and
// callbacks; pages are fetched here (file: and http:), and their DOM and scripts run in jsdom through
// engine/engine.js. There is no layout: painting, page bitmaps and PDFs show the page's title and text.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MiniBlinkPinvoke
{
    public static class BlinkBrowserPInvoke
    {
        private class View
        {
            public IntPtr Id, Window, CookieText, UrlText;
            public int Width, Height, Generation;
            public string Url = "about:blank", UserAgent = "";
            public List<string> History = new List<string>();
            public int Index = -1;
            public bool NewWindow = true, Loading, Succeeded, Failed;
            public float Zoom = 1;
            public wkeProxy Proxy;
            public CookieContainer Cookies = new CookieContainer();
            public HttpWebRequest Request;
            public Dictionary<string, Tuple<Delegate, IntPtr>> Callbacks = new Dictionary<string, Tuple<Delegate, IntPtr>>();
        }

        private class Job
        {
            public Dictionary<string, string> Headers = new Dictionary<string, string>();
            public bool Hooked;
            public string Mime;
            public byte[] Data;
        }

        private static readonly Dictionary<IntPtr, View> views = new Dictionary<IntPtr, View>();
        private static readonly Dictionary<IntPtr, Job> jobs = new Dictionary<IntPtr, Job>();
        private static readonly Dictionary<long, string> values = new Dictionary<long, string>();
        private static readonly HashSet<IntPtr> pdfs = new HashSet<IntPtr>();
        private static long lastId;

        private static IntPtr NextId()
        {
            return new IntPtr(Interlocked.Increment(ref lastId));
        }

        private static View V(IntPtr webView)
        {
            lock (views) return views[webView];
        }

        private static Job J(IntPtr job)
        {
            lock (jobs) return jobs[job];
        }

        /// <summary>
        /// Does nothing in this stub; miniblink initializes its native engine here.
        /// </summary>
        public static void wkeInitialize() { }

        public static IntPtr wkeCreateWebView()
        {
            View view = new View { Id = NextId() };
            lock (views) views[view.Id] = view;
            return view.Id;
        }

        /// <summary>Ends a view: its loads are dropped, its callbacks never run again and its page is closed.</summary>
        public static void wkeDestroyWebView(IntPtr webView)
        {
            View view = V(webView);
            lock (views) views.Remove(webView);
            lock (view)
            {
                view.Generation++;
                view.Callbacks.Clear();
                Marshal.FreeHGlobal(view.CookieText);
                Marshal.FreeHGlobal(view.UrlText);
            }
            // At shutdown the page engine has already ended, and every page with it.
            if (!Environment.HasShutdownStarted) Call("close", new JObject { ["view"] = (long)webView });
        }

        public static void wkeSetHandle(IntPtr webView, IntPtr wnd) { V(webView).Window = wnd; }
        /// <summary>
        /// The offset is ignored in this stub, unlike miniblink, which uses it to place the view
        /// within its window.
        /// </summary>
        public static void wkeSetHandleOffset(IntPtr webView, int x, int y) { }
        public static void wkeSetNavigationToNewWindowEnable(IntPtr webView, bool enable) { V(webView).NewWindow = enable; }
        /// <summary>
        /// Ignored in this stub: each view always keeps its cookies in its own CookieContainer, and
        /// no cookie file is ever read or written.
        /// </summary>
        public static void wkeSetCookieEnabled(IntPtr webView, bool enable) { }
        public static void wkeSetCookieJarPath(IntPtr webView, string path) { }
        public static void wkeSetUserAgent(IntPtr webView, string userAgent) { V(webView).UserAgent = userAgent; }
        public static void wkeSetUserAgentW(IntPtr webView, string userAgent) { V(webView).UserAgent = userAgent; }
        public static float wkeGetZoomFactor(IntPtr webView) { return V(webView).Zoom; }
        public static void wkeSetZoomFactor(IntPtr webView, float factor) { V(webView).Zoom = factor; }
        /// <summary>
        /// No devtools window opens in this stub and the callback never runs, unlike miniblink.
        /// </summary>
        public static void wkeShowDevtools(IntPtr webView, string path, wkeOnShowDevtoolsCallback callback, IntPtr param) { }
        /// <summary>
        /// In this stub the main frame's handle is simply the view's own id.
        /// </summary>
        public static IntPtr wkeWebFrameGetMainFrame(IntPtr webView) { return webView; }
        public static IntPtr wkeGlobalExec(IntPtr webView) { return webView; }
        public static int wkeGetContentWidth(IntPtr webView) { return V(webView).Width; }
        public static int wkeGetContentHeight(IntPtr webView) { return V(webView).Height; }
        public static bool wkeIsLoadingCompleted(IntPtr webView) { View v = V(webView); return v.Succeeded || v.Failed; }
        public static bool wkeIsLoadingSucceeded(IntPtr webView) { return V(webView).Succeeded; }
        public static bool wkeIsLoadingFailed(IntPtr webView) { return V(webView).Failed; }

        public static void wkeResize(IntPtr webView, int width, int height)
        {
            View view = V(webView);
            view.Width = width;
            view.Height = height;
        }

        // Input reaches a page through its layout, which this stand-in has not: the events are taken and dropped.
        public static bool wkeFireMouseEvent(IntPtr webView, uint message, int x, int y, uint flags) { return true; }
        public static bool wkeFireMouseWheelEvent(IntPtr webView, int x, int y, int delta, uint flags) { return true; }
        public static bool wkeFireKeyDownEvent(IntPtr webView, uint virtualKeyCode, uint flags, bool systemKey) { return true; }
        public static bool wkeFireKeyPressEvent(IntPtr webView, uint charCode, uint flags, bool systemKey) { return true; }
        public static bool wkeFireKeyUpEvent(IntPtr webView, uint virtualKeyCode, uint flags, bool systemKey) { return true; }
        public static void wkeSetFocus(IntPtr webView) { }
        public static void wkeKillFocus(IntPtr webView) { }
        /// <summary>
        /// Always reports the arrow pointer in this stub, whereas miniblink reports the cursor the
        /// page asks for.
        /// </summary>
        public static WkeCursorInfo wkeGetCursorInfoType(IntPtr webView) { return WkeCursorInfo.WkeCursorInfoPointer; }

        // The window functions the binding brings from user32: no window here is a foreground one.
        public static IntPtr GetForegroundWindow() { return IntPtr.Zero; }
        public static int GetWindowTextLength(IntPtr hWnd) { return 0; }
        public static int GetWindowText(IntPtr hWnd, StringBuilder text, int count) { return 0; }
        /// <summary>
        /// No message is sent in this stub, unlike user32's SendMessage; the result is always zero.
        /// </summary>
        public static IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam) { return IntPtr.Zero; }

        private static void On(IntPtr webView, string name, Delegate callback, IntPtr param)
        {
            View view = V(webView);
            lock (view) view.Callbacks[name] = Tuple.Create(callback, param);
        }

        public static void wkeOnAlertBox(IntPtr webView, AlertBoxCallback callback, IntPtr param) { On(webView, "alert", callback, param); }
        public static void wkeOnNavigation(IntPtr webView, wkeNavigationCallback callback, IntPtr param) { On(webView, "navigation", callback, param); }
        public static void wkeOnTitleChanged(IntPtr webView, TitleChangedCallback callback, IntPtr param) { On(webView, "title", callback, param); }
        public static void wkeOnMouseOverUrlChanged(IntPtr webView, TitleChangedCallback callback, IntPtr param) { On(webView, "mouseOverUrl", callback, param); }
        public static void wkeOnDocumentReady(IntPtr webView, wkeDocumentReadyCallback callback, IntPtr param) { On(webView, "documentReady", callback, param); }
        public static void wkeOnURLChanged(IntPtr webView, UrlChangedCallback callback, IntPtr param) { On(webView, "url", callback, param); }
        public static void wkeOnURLChanged2(IntPtr webView, UrlChangedCallback2 callback, IntPtr param) { On(webView, "url2", callback, param); }
        public static void wkeOnConsole(IntPtr webView, wkeConsoleMessageCallback callback, IntPtr param) { On(webView, "console", callback, param); }
        public static void wkeOnPaintUpdated(IntPtr webView, wkePaintUpdatedCallback callback, IntPtr param) { On(webView, "paint", callback, param); }
        public static void wkeOnLoadingFinish(IntPtr webView, wkeLoadingFinishCallback callback, IntPtr param) { On(webView, "loadingFinish", callback, param); }
        public static void wkeOnDownload(IntPtr webView, wkeDownloadFileCallback callback, IntPtr param) { On(webView, "download", callback, param); }
        public static void wkeOnCreateView(IntPtr webView, wkeCreateViewCallback callback, IntPtr param) { On(webView, "createView", callback, param); }
        public static void wkeOnLoadUrlBegin(IntPtr webView, wkeLoadUrlBeginCallback callback, IntPtr param) { On(webView, "loadUrlBegin", callback, param); }
        public static void wkeOnLoadUrlEnd(IntPtr webView, wkeLoadUrlEndCallback callback, IntPtr param) { On(webView, "loadUrlEnd", callback, param); }

        /// <summary>
        /// Calls a view's callback on the thread of the view's window and gives its answer, or
        /// otherwise when none is set or the window is gone. No lock is held meanwhile.
        /// </summary>
        private static T Raise<T>(View view, string name, Func<Delegate, IntPtr, T> call, T otherwise)
        {
            Tuple<Delegate, IntPtr> callback;
            lock (view) view.Callbacks.TryGetValue(name, out callback);
            if (callback == null) return otherwise;
            Func<T> run = () => call(callback.Item1, callback.Item2);
            Control window = view.Window == IntPtr.Zero ? null : Control.FromHandle(view.Window);
            if (window == null || !window.InvokeRequired) return run();
            try
            {
                return (T)window.Invoke(run);
            }
            catch (ObjectDisposedException)
            {
                return otherwise;
            }
        }

        /// <summary>A wkeString: an offset to its UTF-8 copy, then the UTF-16 text, then the UTF-8 text.</summary>
        private static T WithString<T>(string text, Func<IntPtr, T> use)
        {
            byte[] wide = Encoding.Unicode.GetBytes(text + "\0"), utf8 = Encoding.UTF8.GetBytes(text + "\0");
            IntPtr s = Marshal.AllocHGlobal(4 + wide.Length + utf8.Length);
            try
            {
                Marshal.WriteInt32(s, 4 + wide.Length);
                Marshal.Copy(wide, 0, s + 4, wide.Length);
                Marshal.Copy(utf8, 0, s + 4 + wide.Length, utf8.Length);
                return use(s);
            }
            finally
            {
                Marshal.FreeHGlobal(s);
            }
        }

        public static IntPtr wkeGetString(IntPtr s) { return s + Marshal.ReadInt32(s); }
        public static IntPtr wkeGetStringW(IntPtr s) { return s + 4; }
        public static IntPtr wkeToStringW(IntPtr s) { return s + 4; }

        public static string Utf8IntptrToString(IntPtr utf8)
        {
            if (utf8 == IntPtr.Zero) return "";
            int length = 0;
            while (Marshal.ReadByte(utf8, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(utf8, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        private static bool RaiseString(View view, string name, string text, Action<Delegate, IntPtr, IntPtr> call)
        {
            return Raise(view, name, (cb, p) => WithString(text, s => { call(cb, p, s); return true; }), true);
        }

        public static void wkeLoadURLW(IntPtr webView, string url) { Start(V(webView), url, null, -1); }
        public static void wkeLoadHTMLW(IntPtr webView, string html) { Start(V(webView), "about:blank", Encoding.UTF8.GetBytes(html), -1); }
        public static void wkeReload(IntPtr webView) { View v = V(webView); Start(v, v.Url, null, v.Index); }

        public static void wkeGoBack(IntPtr webView)
        {
            View v = V(webView);
            if (v.Index > 0) Start(v, v.History[v.Index - 1], null, v.Index - 1);
        }

        public static void wkeGoForward(IntPtr webView)
        {
            View v = V(webView);
            if (v.Index + 1 < v.History.Count) Start(v, v.History[v.Index + 1], null, v.Index + 1);
        }

        public static void wkeStopLoading(IntPtr webView)
        {
            View v = V(webView);
            lock (v)
            {
                if (!v.Loading) return;
                v.Generation++;
                v.Loading = false;
                if (v.Request != null) v.Request.Abort();
            }
            string url = v.Url;
            new Thread(() => Finish(v, url, wkeLoadingResult.WKE_LOADING_CANCELED)) { IsBackground = true }.Start();
        }

        /// <summary>Starts a load off the calling thread; historyIndex -1 adds the page to the history.</summary>
        private static void Start(View view, string url, byte[] html, int historyIndex)
        {
            int generation;
            lock (view)
            {
                generation = ++view.Generation;
                view.Loading = true;
                view.Succeeded = view.Failed = false;
            }
            new Thread(() => Load(view, url, html, historyIndex, generation)) { IsBackground = true }.Start();
        }

        private static bool Current(View view, int generation)
        {
            lock (view) return view.Generation == generation;
        }

        private static void Finish(View view, string url, wkeLoadingResult result)
        {
            Raise(view, "loadingFinish", (cb, p) => WithString(url, s =>
            {
                ((wkeLoadingFinishCallback)cb)(view.Id, p, s, result, IntPtr.Zero);
                return true;
            }), true);
        }

        private static void Load(View view, string url, byte[] html, int historyIndex, int generation)
        {
            try
            {
                if (!Raise(view, "navigation", (cb, p) => WithString(url, s => ((wkeNavigationCallback)cb)(view.Id, p, wkeNavigationType.WKE_NAVIGATION_TYPE_OTHER, s)), true))
                {
                    lock (view) if (view.Generation == generation) view.Loading = false;
                    return;
                }
                string type = "text/html; charset=utf-8";
                byte[] body = html ?? Fetch(view, url, out type);
                if (!Current(view, generation)) return;
                JToken page = Call("load", new JObject
                {
                    ["view"] = (long)view.Id,
                    ["url"] = url,
                    ["body"] = Convert.ToBase64String(body),
                    ["contentType"] = type != null && type.Contains("html") ? type : "text/html"
                });
                lock (view)
                {
                    if (view.Generation != generation) return;
                    view.Url = url;
                    if (historyIndex < 0)
                    {
                        view.History.RemoveRange(view.Index + 1, view.History.Count - view.Index - 1);
                        view.History.Add(url);
                        view.Index = view.History.Count - 1;
                    }
                    else
                    {
                        view.Index = historyIndex;
                    }
                }
                RaiseString(view, "url", url, (cb, p, s) => ((UrlChangedCallback)cb)(view.Id, p, s));
                RaiseString(view, "url2", url, (cb, p, s) => ((UrlChangedCallback2)cb)(view.Id, p, new IntPtr(1), s));
                RaiseString(view, "title", (string)page["title"], (cb, p, s) => ((TitleChangedCallback)cb)(view.Id, p, s));
                Raise(view, "documentReady", (cb, p) => { ((wkeDocumentReadyCallback)cb)(view.Id, p); return true; }, true);
                lock (view)
                {
                    if (view.Generation != generation) return;
                    view.Loading = false;
                    view.Succeeded = true;
                }
                Finish(view, url, wkeLoadingResult.WKE_LOADING_SUCCEEDED);
                Raise(view, "paint", (cb, p) => { ((wkePaintUpdatedCallback)cb)(view.Id, p, IntPtr.Zero, 0, 0, view.Width, view.Height); return true; }, true);
                foreach (string image in page["images"].Values<string>())
                {
                    byte[] data = Fetch(view, image, out type);
                    if (!Current(view, generation)) return;
                    Call("image", new JObject { ["view"] = (long)view.Id, ["url"] = image, ["mime"] = type, ["data"] = Convert.ToBase64String(data) });
                }
            }
            catch (Exception e)
            {
                if (!Current(view, generation)) return;
                Console.Error.WriteLine("engine: " + url + ": " + e.Message);
                lock (view)
                {
                    view.Loading = false;
                    view.Failed = !view.Succeeded;
                }
                if (view.Failed) Finish(view, url, wkeLoadingResult.WKE_LOADING_FAILED);
            }
        }

        /// <summary>
        /// One request: the load-begin callback (true: not sent, the job's own data is the body),
        /// the request with the job's headers, then the load-end callback where the job was hooked.
        /// </summary>
        private static byte[] Fetch(View view, string url, out string type)
        {
            Job job = new Job();
            IntPtr id = NextId();
            lock (jobs) jobs[id] = job;
            try
            {
                byte[] body;
                if (Raise(view, "loadUrlBegin", (cb, p) => ((wkeLoadUrlBeginCallback)cb)(view.Id, p, url, id), false))
                {
                    body = job.Data ?? new byte[0];
                    type = job.Mime;
                }
                else
                {
                    body = Send(view, new Uri(url), job, out type);
                }
                if (job.Hooked)
                {
                    IntPtr buf = Native(body);
                    try
                    {
                        Raise(view, "loadUrlEnd", (cb, p) => { ((wkeLoadUrlEndCallback)cb)(view.Id, p, url, id, buf, body.Length); return true; }, true);
                    }
                    finally
                    {
                        Marshal.FreeHGlobal(buf);
                    }
                }
                return body;
            }
            finally
            {
                lock (jobs) jobs.Remove(id);
            }
        }

        private static byte[] Send(View view, Uri uri, Job job, out string type)
        {
            if (uri.IsFile)
            {
                string extension = Path.GetExtension(uri.LocalPath).ToLowerInvariant().TrimStart('.');
                type = extension.StartsWith("htm") ? "text/html" : extension == "svg" ? "image/svg+xml" : "image/" + extension.Replace("jpg", "jpeg");
                return File.ReadAllBytes(uri.LocalPath);
            }
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.UserAgent = view.UserAgent;
            request.CookieContainer = view.Cookies;
            foreach (KeyValuePair<string, string> header in job.Headers)
            {
                request.Headers[header.Key] = header.Value;
            }
            wkeProxy proxy = view.Proxy;
            switch (proxy.type)
            {
                case wkeProxyType.WKE_PROXY_NONE:
                    request.Proxy = null;
                    break;
                case wkeProxyType.WKE_PROXY_HTTP:
                    request.Proxy = new WebProxy(proxy.hostname, proxy.port);
                    break;
                // This stub only goes direct or through an HTTP proxy and throws for the other
                // proxy types, which miniblink supports (SOCKS4 and SOCKS5).
                default:
                    throw new NotSupportedException("there is no SOCKS client here");
            }
            lock (view) view.Request = request;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                type = response.ContentType;
                return body.ToArray();
            }
        }

        public static void kcs5cCuqJ(IntPtr job, IntPtr name, IntPtr value, bool response)
        {
            J(job).Headers[Marshal.PtrToStringUni(name)] = Marshal.PtrToStringUni(value);
        }

        public static void wkeNetHookRequest(IntPtr job) { J(job).Hooked = true; }
        public static void wkeNetSetMIMEType(IntPtr job, IntPtr type) { J(job).Mime = Marshal.PtrToStringAnsi(type); }
        public static void wkeNetSetData(IntPtr job, byte[] data, int length) { J(job).Data = data.Take(length).ToArray(); }

        public static IntPtr wkeGetCookie(IntPtr webView)
        {
            View view = V(webView);
            lock (view) return Keep(ref view.CookieText, view.Cookies.GetCookieHeader(new Uri(view.Url)));
        }

        public static IntPtr wkeGetURL(IntPtr webView)
        {
            View view = V(webView);
            lock (view) return Keep(ref view.UrlText, view.Url);
        }

        /// <summary>The engine owns the text it gives out: a UTF-8 copy stays in the view's slot until the next call replaces it.</summary>
        private static IntPtr Keep(ref IntPtr slot, string text)
        {
            Marshal.FreeHGlobal(slot);
            slot = Native(Encoding.UTF8.GetBytes(text + "\0"));
            return slot;
        }

        /// <summary>Copies bytes into a new native block (of at least one byte), which the caller frees.</summary>
        private static IntPtr Native(byte[] bytes)
        {
            IntPtr block = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            Marshal.Copy(bytes, 0, block, bytes.Length);
            return block;
        }

        public static void G5e0a1VQP(IntPtr webView, IntPtr proxy)
        {
            V(webView).Proxy = Marshal.PtrToStructure<wkeProxy>(proxy);
            Marshal.FreeHGlobal(proxy);
        }

        /// <summary>Copies a struct into a new native block, which the engine call it is handed to frees.</summary>
        public static IntPtr U8jvP2cvH(object structure)
        {
            IntPtr block = Marshal.AllocHGlobal(Marshal.SizeOf(structure));
            Marshal.StructureToPtr(structure, block, false);
            return block;
        }

        public static object vU8OPq94u(IntPtr block, Type type)
        {
            return Marshal.PtrToStructure(block, type);
        }

        public static long wkeRunJSW(IntPtr webView, string script)
        {
            string result = (string)Call("run", new JObject { ["view"] = (long)webView, ["script"] = script });
            long id = (long)NextId();
            lock (values) values[id] = result;
            return id;
        }

        internal static string TakeResult(long value)
        {
            lock (values)
            {
                string result;
                values.TryGetValue(value, out result);
                values.Remove(value);
                return result ?? "undefined";
            }
        }

        /// <summary>The plain rendering of a page: its title and text in black on white.</summary>
        private static void Render(IntPtr webView, Bitmap bitmap)
        {
            JToken page = Call("text", new JObject { ["view"] = (long)webView });
            using (Graphics g = Graphics.FromImage(bitmap))
            using (Font titleFont = new Font(FontFamily.GenericSansSerif, 14, FontStyle.Bold))
            using (Font font = new Font(FontFamily.GenericSansSerif, 10))
            {
                g.Clear(Color.White);
                g.DrawString((string)page["title"], titleFont, Brushes.Black, 8, 8);
                g.DrawString((string)page["text"], font, Brushes.Black, new RectangleF(8, 40, bitmap.Width - 16, bitmap.Height - 48));
            }
        }

        /// <summary>
        /// The pitch argument is ignored in this stub: rows are taken to be Width*4 bytes apart.
        /// What gets drawn is the page's title and text rather than its laid-out content.
        /// </summary>
        public static void wkePaint(IntPtr webView, IntPtr bits, int pitch)
        {
            View view = V(webView);
            if (view.Width <= 0 || view.Height <= 0) return;
            using (Bitmap bitmap = new Bitmap(view.Width, view.Height, view.Width * 4, PixelFormat.Format32bppPArgb, bits))
            {
                Render(webView, bitmap);
            }
        }

        private static IntPtr MemBuf(byte[] bytes)
        {
            return U8jvP2cvH(new wkeMemBuf { data = Native(bytes), length = bytes.Length });
        }

        /// <summary>
        /// The frame argument is ignored in this stub, and only width and height are read from the
        /// settings. The PNG shows the title and text rendering, not the page as miniblink would
        /// draw it.
        /// </summary>
        public static IntPtr wkePrintToBitmap(IntPtr webView, IntPtr frame, wkeScreenshotSettings settings)
        {
            using (Bitmap bitmap = new Bitmap(settings.width, settings.height))
            using (MemoryStream png = new MemoryStream())
            {
                Render(webView, bitmap);
                bitmap.Save(png, ImageFormat.Png);
                return MemBuf(png.ToArray());
            }
        }

        /// <summary>Frees a wkeMemBuf handed out by the engine.</summary>
        public static void te2aTSsnW(IntPtr buf)
        {
            Marshal.FreeHGlobal(Marshal.PtrToStructure<wkeMemBuf>(buf).data);
            Marshal.FreeHGlobal(buf);
        }

        /// <summary>
        /// The PDF this stub produces holds only the page's title and text, sized from the print
        /// settings' width and height; no other print setting is used.
        /// </summary>
        public static IntPtr wkeUtilPrintToPdf(IntPtr webView, IntPtr frame, IntPtr settings)
        {
            wkePrintSettings print = Marshal.PtrToStructure<wkePrintSettings>(settings);
            Marshal.FreeHGlobal(settings);
            JToken page = Call("text", new JObject { ["view"] = (long)webView });
            // The page engine returns the PDF as base64, which is decoded into a single wkeMemBuf.
            // That is why sizes is set to the size of one wkeMemBuf.
            string pdf = (string)Call("pdf", new JObject { ["title"] = page["title"], ["text"] = page["text"], ["width"] = print.width, ["height"] = print.height });
            wkePdfDatas datas = new wkePdfDatas { sizes = new IntPtr(Marshal.SizeOf<wkeMemBuf>()), datas = MemBuf(Convert.FromBase64String(pdf)) };
            IntPtr result = U8jvP2cvH(datas);
            lock (pdfs) pdfs.Add(result);
            return result;
        }

        /// <summary>Releases a PDF result that wkeUtilPrintToPdf handed out; any other value is left alone.</summary>
        public static void uy8AJjJm8(IntPtr datas)
        {
            lock (pdfs) if (!pdfs.Remove(datas)) return;
            te2aTSsnW(Marshal.PtrToStructure<wkePdfDatas>(datas).datas);
            Marshal.FreeHGlobal(datas);
        }

        private static Process node;
        private static readonly Dictionary<long, TaskCompletionSource<JToken>> pending = new Dictionary<long, TaskCompletionSource<JToken>>();

        /// <summary>Sends one request to the page engine (node with jsdom) and waits for its reply.</summary>
        private static JToken Call(string command, JObject request)
        {
            TaskCompletionSource<JToken> reply = new TaskCompletionSource<JToken>();
            long id = (long)NextId();
            request["id"] = id;
            request["cmd"] = command;
            string line = JsonConvert.SerializeObject(request, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeNonAscii });
            lock (pending)
            {
                if (node == null) StartNode();
                pending[id] = reply;
                node.StandardInput.WriteLine(line);
                node.StandardInput.Flush();
            }
            if (!reply.Task.Wait(30000)) throw new TimeoutException("the page engine did not answer " + command);
            return reply.Task.Result;
        }

        private static void StartNode()
        {
            string dir = typeof(BlinkBrowserPInvoke).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "EngineDir").Value;
            ProcessStartInfo start = new ProcessStartInfo("node", "\"" + Path.Combine(dir, "engine.js") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            node = Process.Start(start);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { node.Kill(); } catch (Exception) { } };
            new Thread(ReadNode) { IsBackground = true }.Start();
        }

        private static void ReadNode()
        {
            string line;
            while ((line = node.StandardOutput.ReadLine()) != null)
            {
                JObject message = JObject.Parse(line);
                if (message["event"] != null)
                {
                    ThreadPool.QueueUserWorkItem(_ => OnPageEvent(message));
                    continue;
                }
                TaskCompletionSource<JToken> reply;
                lock (pending)
                {
                    reply = pending[(long)message["id"]];
                    pending.Remove((long)message["id"]);
                }
                reply.SetResult(message["result"]);
            }
        }

        /// <summary>What a page asks of its view: an alert, or a navigation from a link or window.open.</summary>
        private static void OnPageEvent(JObject message)
        {
            View view;
            lock (views) if (!views.TryGetValue(new IntPtr((long)message["view"]), out view)) return;
            string text = (string)message["url"] ?? (string)message["message"];
            if ((string)message["event"] == "alert")
            {
                RaiseString(view, "alert", text, (cb, p, s) => ((AlertBoxCallback)cb)(view.Id, p, s));
            }
            else if ((bool)message["newWindow"] && view.NewWindow)
            {
                Raise(view, "createView", (cb, p) => WithString(text, s => ((wkeCreateViewCallback)cb)(view.Id, p, wkeNavigationType.WKE_NAVIGATION_TYPE_LINKCLICK, s)), IntPtr.Zero);
            }
            else
            {
                Start(view, text, null, -1);
            }
        }
    }
}
