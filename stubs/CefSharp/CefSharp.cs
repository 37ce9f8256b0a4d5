// Stand-in for CefSharp (embedded Chromium), which the package registry does not serve and which is a
// renderer: only the types and members that the client calls, with the same names and shapes. It loads no
// page, reaches no network and runs no script. A ChromiumWebBrowser paints the address it shows and, once its
// handle exists and again on Load/Reload, raises FrameLoadStart then FrameLoadEnd for its main frame on the UI
// thread. Frames keep the scripts they are given; EvaluateScriptAsync answers unsuccessfully unless the
// frame's Page says what the page returns. RaiseFrameLoad lets a test play a main or sub frame load.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CefSharp
{
    public enum LogSeverity { Default, Verbose, Info, Warning, Error, Fatal, Disable = 99 }
    public enum KeyType { RawKeyDown, KeyDown, KeyUp, Char }
    [Flags] public enum CefEventFlags { None = 0, CapsLockOn = 1, ShiftDown = 2, ControlDown = 4, AltDown = 8 }
    public enum CefReturnValue { Cancel, Continue, ContinueAsync }
    public enum ResourceType { MainFrame, SubFrame, Stylesheet, Script, Image, FontResource, SubResource, Object, Media, Worker, SharedWorker, Prefetch, Favicon, Xhr, Ping, ServiceWorker, CspReport, PluginResource }
    public enum WindowOpenDisposition { Unknown, CurrentTab, SingletonTab, NewForegroundTab, NewBackgroundTab, NewPopup, NewWindow }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }
        public string CachePath { get; set; }
        public string UserDataPath { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public bool PersistSessionCookies { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public interface IBrowserProcessHandler { }

    public static class Cef
    {
        private static readonly CookieManager GlobalCookieManager = new CookieManager();

        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Empty in this stub; in CefSharp this makes the process DPI aware.
        /// </summary>
        public static void EnableHighDPISupport() { }

        /// <summary>
        /// Ignores all arguments and always succeeds in this stub, so no subprocess path, cache or
        /// command-line switch takes effect; CefSharp starts Chromium here and returns false when
        /// that fails.
        /// </summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, IBrowserProcessHandler browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Only clears the flag in this stub, so Initialize may run again; CefSharp cannot be
        /// initialized a second time in the same process after Shutdown.
        /// </summary>
        public static void Shutdown() => IsInitialized = false;

        public static ICookieManager GetGlobalCookieManager() => GlobalCookieManager;
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public bool HttpOnly { get; set; }
    }

    public interface ICookieManager
    {
        Task<bool> SetCookieAsync(string url, Cookie cookie);
        Task<List<Cookie>> VisitAllCookiesAsync();
    }

    internal sealed class CookieManager : ICookieManager
    {
        private readonly List<Cookie> cookies = new List<Cookie>();

        /// <summary>
        /// The url is ignored and the answer is always true in this stub; CefSharp checks the
        /// cookie against the url and answers false when it cannot be set.
        /// </summary>
        public Task<bool> SetCookieAsync(string url, Cookie cookie)
        {
            lock (cookies)
            {
                cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                cookies.Add(cookie);
            }
            return Task.FromResult(true);
        }

        public Task<List<Cookie>> VisitAllCookiesAsync()
        {
            lock (cookies)
            {
                return Task.FromResult(cookies.ToList());
            }
        }
    }

    public interface IRequestContext : IDisposable { }

    public class RequestContextSettings
    {
        public string CachePath { get; set; }
        public bool PersistSessionCookies { get; set; }
        public bool PersistUserPreferences { get; set; }
    }

    public class RequestContext : IRequestContext
    {
        /// <summary>
        /// Settings are ignored and no separate store is made, so every context shares the one
        /// global cookie manager in this stub, unlike CefSharp, where a context can have its own
        /// cache and cookies.
        /// </summary>
        public RequestContext(RequestContextSettings settings) { }

        public void Dispose() { }
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public object Result { get; set; }
    }

    public interface IFrame
    {
        bool IsValid { get; }
        bool IsMain { get; }
        string Url { get; }
        void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine);
        Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine, TimeSpan? timeout);
    }

    public sealed class Frame : IFrame
    {
        internal Frame(long identifier, bool isMain)
        {
            Identifier = identifier;
            IsMain = isMain;
        }

        public long Identifier { get; }
        /// <summary>
        /// Always true in this stub; in CefSharp a frame turns invalid once it is detached or its
        /// browser closes.
        /// </summary>
        public bool IsValid => true;
        public bool IsMain { get; }
        public string Url { get; internal set; }
        public List<string> ExecutedScripts { get; } = new List<string>();

        // What the page returns for a script; null (or no Page) makes the evaluation unsuccessful.
        public Func<string, object> Page { get; set; }

        public void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine)
        {
            lock (ExecutedScripts)
            {
                ExecutedScripts.Add(code);
            }
        }

        /// <summary>
        /// Runs the Page delegate at once on the calling thread and ignores the timeout, script url
        /// and start line.
        /// </summary>
        public Task<JavascriptResponse> EvaluateScriptAsync(string script, string scriptUrl, int startLine, TimeSpan? timeout)
        {
            object result = Page?.Invoke(script);
            return Task.FromResult(new JavascriptResponse
            {
                Success = result != null,
                Message = result == null ? "No page here to run the script." : null,
                Result = result
            });
        }
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        IBrowserHost GetHost();
        long[] GetFrameIdentifiers();
        IFrame GetFrame(long identifier);
    }

    public interface IBrowserHost
    {
        void SetZoomLevel(double zoomLevel);
        Task<double> GetZoomLevelAsync();
        void WasHidden(bool hidden);
    }

    internal sealed class StandInBrowser : IBrowser, IBrowserHost
    {
        private readonly List<Frame> frames = new List<Frame> { new Frame(1, true) };
        private double zoomLevel;

        public IFrame MainFrame => frames[0];
        public IBrowserHost GetHost() => this;
        public long[] GetFrameIdentifiers() => frames.Select(f => f.Identifier).ToArray();
        public IFrame GetFrame(long identifier) => frames.FirstOrDefault(f => f.Identifier == identifier);
        public void SetZoomLevel(double zoomLevel) => this.zoomLevel = zoomLevel;
        public Task<double> GetZoomLevelAsync() => Task.FromResult(zoomLevel);
        /// <summary>
        /// Empty in this stub; in CefSharp it tells Chromium the browser is hidden or shown so it
        /// can stop or resume painting.
        /// </summary>
        public void WasHidden(bool hidden) { }

        // A main-frame navigation drops the sub frames; a sub frame load adds one.
        public Frame Navigate(string url, bool isMainFrame, Func<string, object> page)
        {
            Frame frame;
            if (isMainFrame)
            {
                frames.RemoveRange(1, frames.Count - 1);
                frame = frames[0];
            }
            else
            {
                frame = new Frame(frames.Max(f => f.Identifier) + 1, false);
                frames.Add(frame);
            }
            frame.Url = url;
            frame.Page = page;
            return frame;
        }
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IBrowser browser, IFrame frame)
        {
            Browser = browser;
            Frame = frame;
            Url = frame.Url;
        }

        public IBrowser Browser { get; }
        public IFrame Frame { get; }
        public string Url { get; }
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
        public FrameLoadEndEventArgs(IBrowser browser, IFrame frame, int httpStatusCode)
        {
            Browser = browser;
            Frame = frame;
            Url = frame.Url;
            HttpStatusCode = httpStatusCode;
        }

        public IBrowser Browser { get; }
        public IFrame Frame { get; }
        public string Url { get; }
        public int HttpStatusCode { get; }
    }

    public interface IWebBrowser
    {
        string Address { get; }
        void Load(string url);
    }

    public interface IKeyboardHandler
    {
        bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
        bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
    }

    public interface IDomNode { }

    public class JavascriptException
    {
        public string Message { get; set; }
    }

    public interface IRenderProcessMessageHandler
    {
        void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);
        void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node);
        void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception);
    }

    public interface IPopupFeatures { }

    public interface IBrowserSettings { }

    public interface IWindowInfo
    {
        int X { get; set; }
        int Y { get; set; }
        int Width { get; set; }
        int Height { get; set; }
    }

    public class WindowInfo : IWindowInfo
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser);
        bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
        void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser);
    }

    public interface IRequest
    {
        string Url { get; set; }
        ResourceType ResourceType { get; }
    }

    public class Request : IRequest
    {
        public string Url { get; set; }
        public ResourceType ResourceType { get; set; }
    }

    public interface IResponse
    {
        int StatusCode { get; set; }
        NameValueCollection Headers { get; set; }
    }

    public class Response : IResponse
    {
        public int StatusCode { get; set; }
        public NameValueCollection Headers { get; set; } = new NameValueCollection();
    }

    public interface IRequestCallback : IDisposable { }

    public interface IResourceRequestHandler
    {
        CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response);
    }

    public interface IRequestHandler
    {
        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);
    }
}

namespace CefSharp.Handler
{
    public class RequestHandler : IRequestHandler
    {
        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            => GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);

        // Null: Chromium handles the request its own way.
        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling) => null;
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        CefReturnValue IResourceRequestHandler.OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            => OnBeforeResourceLoad(chromiumWebBrowser, browser, frame, request, callback);

        bool IResourceRequestHandler.OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            => OnResourceResponse(chromiumWebBrowser, browser, frame, request, response);

        protected virtual CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) => CefReturnValue.Continue;

        protected virtual bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response) => false;
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly StandInBrowser browser = new StandInBrowser();

        public ChromiumWebBrowser(string address, IRequestContext requestContext = null)
        {
            Address = address;
            RequestContext = requestContext;
        }

        public string Address { get; private set; }
        public IRequestContext RequestContext { get; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IRenderProcessMessageHandler RenderProcessMessageHandler { get; set; }
        /// <summary>
        /// True as soon as the window handle exists; in CefSharp it turns true only later, once the
        /// underlying browser has been created.
        /// </summary>
        public bool IsBrowserInitialized => IsHandleCreated && !IsDisposed;

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;

        public IBrowser GetBrowser() => IsBrowserInitialized ? browser : null;

        public void Load(string url)
        {
            Address = url;
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => LoadMainFrame(url)));
            }
        }

        public void Reload() => Load(Address);

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            string url = Address;
            BeginInvoke(new Action(() => LoadMainFrame(url)));
        }

        private void LoadMainFrame(string url)
        {
            if (!IsDisposed && url == Address)
            {
                RaiseFrameLoad(url);
            }
        }

        // Plays a frame load as Chromium reports it: load start, the frame's script context, load end.
        public IFrame RaiseFrameLoad(string url, bool isMainFrame = true, Func<string, object> page = null)
        {
            Frame frame = browser.Navigate(url, isMainFrame, page);
            if (isMainFrame)
            {
                Address = url;
                Invalidate();
            }
            // These handlers run on the WinForms UI thread in this stub, while CefSharp raises
            // FrameLoadStart and FrameLoadEnd on a CEF thread, so handlers that touch controls
            // need Invoke there.
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(browser, frame));
            RenderProcessMessageHandler?.OnContextCreated(this, browser, frame);
            // The status code is always 200 in this stub, whatever the url.
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(browser, frame, 200));
            return frame;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            TextRenderer.DrawText(e.Graphics, "Chromium (stand-in): " + Address, Font, new Point(12, 48), Color.Black);
        }
    }
}
