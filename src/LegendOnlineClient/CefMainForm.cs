/*
 * Runs one or more game sessions in embedded Chromium browsers inside a single window, with one
 * browser per account tab and only the active one shown. The constructor builds the first tab, and
 * each browser's FrameLoadEnd drives a login sequence: blank the outer page, fill and submit the
 * login iframe, load the server list after a delay, and stretch the game iframe over the viewport
 * once it loads. A shared request handler cancels listed hosts and rewrites cache headers on
 * static assets. A static username-to-window map and a named mutex per account stop one account
 * from opening twice. Timers keep the title showing the active account, total memory and a TCP
 * connect time to the game host.
 */
using CefSharp;
using CefSharp.Handler;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Mutex = System.Threading.Mutex;

namespace LegendOnlineClient
{
    /// <summary>
    /// Holds all tabs in accountTabs and the shown one in activeTab. Every tab's browser is a
    /// fill-docked child control, and only activeTab's browser is visible at any time.
    /// </summary>
    internal sealed class CefMainForm : Form
    {
        private string GameUrl => $"https://{GameHost}/";
        private string ServerListUrl => $"https://{GameHost}/serverlist";
        /// <summary>
        /// After the constructor this list holds at least one tab. CloseTab relies on that, because
        /// its close button only appears when there are two or more tabs.
        /// </summary>
        private readonly List<AccountTab> accountTabs = new List<AccountTab>();
        private AccountTab activeTab;
        internal const string DefaultGameHost = "lobr.creaction-network.com";
        /// <summary>
        /// The constructor replaces this value when it is given a non-null gameHost. GameUrl,
        /// ServerListUrl, the ping probe and host matching all read it.
        /// </summary>
        public string GameHost { get; set; } = DefaultGameHost;
        /// <summary>
        /// Identifies the frame that receives the login autofill. IsGameCanvasHost also excludes it
        /// so the login iframe is never treated as the game.
        /// </summary>
        private const string LoginIframeHost = "login.creaction-network.com";
        /// <summary>
        /// Stays null for windows opened without credentials. RefreshTabStrip then returns early,
        /// so those windows show no tab strip.
        /// </summary>
        private Panel tabStripPanel;
        private FlowLayoutPanel tabStripFlow;
        private Timer ramUsageTimer;
        private Timer resizeSettleTimer;
        private Timer pingTimer;
        /// <summary>
        /// Null when the last probe failed or took longer than 3 seconds. RefreshWindowTitle then
        /// shows "--ms".
        /// </summary>
        private int? lastPingMs;

        /// <summary>
        /// Runs inside the game iframe and styles that iframe's own element in the parent page. It
        /// returns the string 'covered' on success, and CoverGameFrame checks for exactly that
        /// string. window.frameElement is null when the parent is cross-origin, and then the script
        /// returns 'no-frame-element'.
        /// </summary>
        private const string CoverViaFrameElementScript = @"
(function(){
    try {
        var el = window.frameElement;
        if (!el) return 'no-frame-element';
        var style = el.style;
        style.setProperty('display', 'block', 'important');
        style.setProperty('position', 'fixed', 'important');
        style.setProperty('top', '0', 'important');
        style.setProperty('left', '0', 'important');
        style.setProperty('width', '100vw', 'important');
        style.setProperty('height', '100vh', 'important');
        style.setProperty('z-index', '2147483647', 'important');
        style.setProperty('border', '0', 'important');
        style.setProperty('margin', '0', 'important');
        return 'covered';
    } catch (e) {
        return 'error: ' + e.message;
    }
})();
";

        /// <summary>
        /// Runs from the login iframe and reaches into the parent document. It hides every direct
        /// child of body behind a black background. The style id check makes repeated runs add only
        /// one style element. The script is spliced into the autofill script.
        /// </summary>
        private const string BlankOuterPageScript = @"
(function(){
    try {
        var doc = window.parent.document;
        if (doc.getElementById('__legendBlankStyle')) return;
        var style = doc.createElement('style');
        style.id = '__legendBlankStyle';
        style.textContent = 'html,body{background:#000 !important;} body>*{display:none !important;}';
        (doc.head || doc.documentElement).appendChild(style);
    } catch (e) {}
})();";

        /// <summary>
        /// Same overlay as BlankOuterPageScript but applied to the running document itself. It
        /// shares the style id, so RemoveBlankOverlayScript can undo either version.
        /// </summary>
        private const string BlankOuterPageScriptOnSelf = @"
(function(){
    try {
        if (document.getElementById('__legendBlankStyle')) return;
        var style = document.createElement('style');
        style.id = '__legendBlankStyle';
        style.textContent = 'html,body{background:#000 !important;} body>*{display:none !important;}';
        (document.head || document.documentElement).appendChild(style);
    } catch (e) {}
})();";

        /// <summary>
        /// Removes the blanking style by its shared id. If no overlay was added, the script does
        /// nothing.
        /// </summary>
        private const string RemoveBlankOverlayScript = @"
(function(){
    try {
        var style = document.getElementById('__legendBlankStyle');
        if (style) style.remove();
    } catch (e) {}
})();";

        /// <summary>
        /// Collects links whose href contains /serverlist/s&lt;digits&gt; and keeps the first link
        /// per id. It returns "id|name" pairs joined by ";;". For example, two links to s5 and one
        /// to s6 give "5|Name5;;6|Name6". ScrapeServerList splits the result in the same format.
        /// </summary>
        private const string ScrapeServerListScript = @"
(function(){
    var seen = {};
    var out = [];
    var links = document.querySelectorAll('a[href*=""/serverlist/s""]');
    for (var i = 0; i < links.length; i++) {
        var m = links[i].getAttribute('href').match(/\/serverlist\/s(\d+)/);
        if (!m) continue;
        var id = m[1];
        if (seen[id]) continue;
        seen[id] = true;
        var name = links[i].textContent.replace(/\s+/g, ' ').trim();
        out.push(id + '|' + name);
    }
    return out.join(';;');
})();
";

        /// <summary>
        /// Returns the whitespace-collapsed text of the first matching link, or null when no such
        /// element exists.
        /// </summary>
        internal const string ScrapeNicknameScript = @"
(function(){
    var el = document.querySelector('.oas-bar-user-text a');
    return el ? el.textContent.replace(/\s+/g, ' ').trim() : null;
})();
";

        /// <summary>
        /// Per-tab state shared between the UI thread and CEF callbacks. The boolean flags drive
        /// the login sequence in Browser_FrameLoadEnd and the two scheduled timers.
        /// </summary>
        private sealed class AccountTab
        {
            public string AccountName;
            public string Username;
            public string Password;
            public string ServerId;
            /// <summary>
            /// The mutex is held for the tab's lifetime. It is disposed in ReleaseTabLock, but it
            /// is released only when OwnsSessionMutex is true.
            /// </summary>
            public Mutex SessionMutex;
            public bool OwnsSessionMutex;
            public ChromiumWebBrowser Browser;
            /// <summary>
            /// Null for the tab made by the constructor, so that browser is created with a null
            /// request context. Tabs added later get their own context with a separate cache
            /// folder.
            /// </summary>
            public IRequestContext RequestContext;
            /// <summary>
            /// Set when a login starts. It is consumed by the ScheduleAutoEnter timer and cleared
            /// when the game frame loads, so the server-list navigation happens at most once per
            /// login.
            /// </summary>
            public bool AutoEnterGame;
            /// <summary>
            /// True from the start of a login until the login iframe finishes loading. While it is
            /// true, the main page is blanked and resize redispatch is suppressed.
            /// </summary>
            public bool LoginAutofillPending;
            /// <summary>
            /// Set only after a scrape parses at least one entry, so a failed or empty scrape is
            /// retried on the next server-list load.
            /// </summary>
            public bool ServerListScraped;
            /// <summary>
            /// Set when a game iframe loads. It cancels the blank fallback and lets resize events
            /// through; RelogTab resets it.
            /// </summary>
            public bool GameCanvasDetected;
        }

        /// <summary>
        /// One instance per browser, so each tab keeps its own zoom level. Ctrl with plus or minus
        /// moves the zoom by 0.5 within -5 to 5, and Ctrl+0 resets it. The level starts at 0, so it
        /// stays a multiple of 0.5. Ten Ctrl+plus presses reach 5.0, and further presses leave it
        /// there.
        /// </summary>
        private sealed class ZoomKeyboardHandler : IKeyboardHandler
        {
            private const double ZoomStep = 0.5;
            private const double MaxZoom = 5.0;
            private const double MinZoom = -5.0;
            private double currentZoom = 0.0;
            private const int VK_OEM_PLUS = 0xBB;
            private const int VK_ADD = 0x6B;
            private const int VK_OEM_MINUS = 0xBD;
            private const int VK_SUBTRACT = 0x6D;
            private const int VK_0 = 0x30;
            private const int VK_NUMPAD0 = 0x60;

            public bool OnPreKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
            {
                // Only raw key-down events with Ctrl held are considered. Returning true consumes
                // the key so the page never sees it.
                if (type != KeyType.RawKeyDown || (modifiers & CefEventFlags.ControlDown) == 0) return false;
                var host = browser?.GetHost();
                if (host == null) return false;

                if (windowsKeyCode == VK_OEM_PLUS || windowsKeyCode == VK_ADD)
                {
                    currentZoom = Math.Min(MaxZoom, currentZoom + ZoomStep);
                    host.SetZoomLevel(currentZoom);
                    return true;
                }
                if (windowsKeyCode == VK_OEM_MINUS || windowsKeyCode == VK_SUBTRACT)
                {
                    currentZoom = Math.Max(MinZoom, currentZoom - ZoomStep);
                    host.SetZoomLevel(currentZoom);
                    return true;
                }
                if (windowsKeyCode == VK_0 || windowsKeyCode == VK_NUMPAD0)
                {
                    currentZoom = 0.0;
                    host.SetZoomLevel(0.0);
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Never handles the key here, so every key not consumed in OnPreKeyEvent reaches the
            /// page.
            /// </summary>
            public bool OnKeyEvent(IWebBrowser chromiumWebBrowser, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey) => false;
        }

        /// <summary>
        /// Fires when a frame's JavaScript context is created, which is earlier than FrameLoadEnd.
        /// This lets the main game page be blanked before it paints during a pending login.
        /// </summary>
        private sealed class EarlyBlankRenderHandler : IRenderProcessMessageHandler
        {
            private readonly AccountTab tab;
            private readonly string gameHost;

            public EarlyBlankRenderHandler(AccountTab tab, string gameHost)
            {
                this.tab = tab;
                this.gameHost = gameHost;
            }

            public void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
            {
                // Limited to the main frame on the game host while a login is pending. Other pages
                // and iframes are left alone.
                if (!frame.IsMain || !tab.LoginAutofillPending) return;
                if (!string.Equals(TryGetHost(frame.Url), gameHost, StringComparison.OrdinalIgnoreCase)) return;
                frame.ExecuteJavaScriptAsync(BlankOuterPageScriptOnSelf, "about:blank", 1);
            }

            public void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame) { }
            public void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node) { }
            public void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception) { }
        }

        /// <summary>
        /// Result stays Cancel unless a button sets it, so closing the dialog from its title bar
        /// counts as cancel. CancelButton maps Esc to the cancel button.
        /// </summary>
        private sealed class RelogOrCloseDialog : Form
        {
            public enum Choice { Cancel, Relog, Close }
            public Choice Result { get; private set; } = Choice.Cancel;

            public RelogOrCloseDialog()
            {
                Text = "Launcher Legend Online Versão Premium by:Galnevel";
                FormBorderStyle = FormBorderStyle.FixedDialog;
                StartPosition = FormStartPosition.CenterParent;
                MaximizeBox = false;
                MinimizeBox = false;
                ClientSize = new Size(380, 170);
                BackColor = LoginConfigForm.Background;

                var label = new Label
                {
                    Text = "Deseja relogar (recarregar todas as janelas abertas) ou fechar esta janela?",
                    ForeColor = Color.Gainsboro,
                    Left = 20,
                    Top = 20,
                    Width = 340,
                    Height = 60
                };
                Controls.Add(label);

                var relogButton = new Button
                {
                    Text = "Relogar",
                    Left = 20,
                    Top = 100,
                    Width = 105,
                    Height = 36,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = LoginConfigForm.Primary,
                    ForeColor = Color.White
                };
                relogButton.FlatAppearance.BorderSize = 0;
                // Each button stores its choice before closing. The caller in FormClosing reads
                // Result after ShowDialog returns.
                relogButton.Click += (s, e) => { Result = Choice.Relog; Close(); };
                Controls.Add(relogButton);

                var closeButton = new Button
                {
                    Text = "Fechar",
                    Left = 137,
                    Top = 100,
                    Width = 105,
                    Height = 36,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = LoginConfigForm.Danger,
                    ForeColor = Color.White
                };
                closeButton.FlatAppearance.BorderSize = 0;
                closeButton.Click += (s, e) => { Result = Choice.Close; Close(); };
                Controls.Add(closeButton);

                var cancelButton = new Button
                {
                    Text = "Cancelar",
                    Left = 254,
                    Top = 100,
                    Width = 105,
                    Height = 36,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = LoginConfigForm.Neutral,
                    ForeColor = Color.White
                };
                cancelButton.FlatAppearance.BorderSize = 0;
                cancelButton.Click += (s, e) => { Result = Choice.Cancel; Close(); };
                Controls.Add(cancelButton);

                CancelButton = cancelButton;
            }

        }

        /// <summary>
        /// When the popup's host matches the opening frame's host, the URL is loaded in the same
        /// browser and the popup is cancelled by returning true. Other popups open as separate
        /// windows at most 700x650, centered on the screen under the cursor.
        /// </summary>
        private sealed class SameHostPopupHandler : ILifeSpanHandler
        {
            public bool OnBeforePopup(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
            {
                newBrowser = null;
                // If either URL cannot be parsed as absolute, the popup is not redirected and
                // takes the new-window path below.
                if (Uri.TryCreate(targetUrl, UriKind.Absolute, out Uri target) &&
                    Uri.TryCreate(frame.Url, UriKind.Absolute, out Uri current) &&
                    string.Equals(target.Host, current.Host, StringComparison.OrdinalIgnoreCase))
                {
                    chromiumWebBrowser.Load(targetUrl);
                    return true;
                }

                if (windowInfo != null)
                {
                    // The size keeps a 40 px margin. On a 1920x1040 work area at the origin this
                    // gives 700x650 at X=610, Y=195. On a 600 px tall area the height becomes 560.
                    var workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                    int width = Math.Min(700, workingArea.Width - 40);
                    int height = Math.Min(650, workingArea.Height - 40);
                    windowInfo.Width = width;
                    windowInfo.Height = height;
                    windowInfo.X = workingArea.X + (workingArea.Width - width) / 2;
                    windowInfo.Y = workingArea.Y + (workingArea.Height - height) / 2;
                }
                return false;
            }

            public void OnAfterCreated(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
            public bool DoClose(IWebBrowser chromiumWebBrowser, IBrowser browser) => false;
            public void OnBeforeClose(IWebBrowser chromiumWebBrowser, IBrowser browser) { }
        }

        /// <summary>
        /// Matched by IsBlockedHost either exactly or as a parent domain, so subdomains of a listed
        /// host are cancelled too.
        /// </summary>
        private static readonly string[] BlockedHosts =
        {
            "www.googletagmanager.com",
            "www.google-analytics.com",
            "google-analytics.com",
            "vipsac.oasgames.com",
            "collect.mdata.cool",
            "pin.mdata.cool",
            "pin.oasgames.com",
            "www.oasgames.com"
        };

        /// <summary>
        /// Matched against the URL path with the query removed, ignoring case.
        /// </summary>
        private static readonly string[] CacheableAssetExtensions =
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".swf", ".bswf",
            ".mp3", ".ogg", ".wav", ".m4a", ".flv",
            ".woff", ".woff2", ".ttf", ".eot"
        };

        /// <summary>
        /// Matches an underscore followed by 6 to 10 hex digits and an extension at the end of the
        /// path. For example, "ui_a1b2c3d4.png" matches, but "ui.png" does not.
        /// </summary>
        private static readonly Regex ContentHashedAssetPattern =
            new Regex(@"_[0-9a-f]{6,10}\.\w+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Matches image files anywhere under an /icon/ path segment.
        /// </summary>
        private static readonly Regex IconPathPattern =
            new Regex(@"/icon/.*\.(png|jpg|jpeg|gif)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Chooses one shared handler per request. The order matters: blocked hosts win, then the
        /// short-cache file names, then long-cache assets. A listed short-cache file therefore gets
        /// the two-minute rule even when its resource type would qualify for the week-long one.
        /// </summary>
        private sealed class BlockTrackersRequestHandler : CefSharp.Handler.RequestHandler
        {
            /// <summary>
            /// These handlers are static and shared by every browser, because they keep no
            /// per-request state.
            /// </summary>
            private static readonly BlockingResourceRequestHandler Blocker = new BlockingResourceRequestHandler();
            private static readonly AssetCachingResourceRequestHandler AssetCacher = new AssetCachingResourceRequestHandler();
            private static readonly ShortLivedCachingResourceRequestHandler ShortCacher = new ShortLivedCachingResourceRequestHandler();

            protected override IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
            {
                if (Uri.TryCreate(request.Url, UriKind.Absolute, out Uri uri) && IsBlockedHost(uri.Host))
                {
                    return Blocker;
                }
                if (IsShortCacheAssetUrl(request.Url))
                {
                    return ShortCacher;
                }
                if (IsCacheableAssetUrl(request.Url) ||
                    request.ResourceType == ResourceType.Image ||
                    request.ResourceType == ResourceType.Media ||
                    request.ResourceType == ResourceType.Object ||
                    request.ResourceType == ResourceType.PluginResource)
                {
                    return AssetCacher;
                }
                // All other requests, such as pages and scripts, use the base handler's default
                // behaviour.
                return base.GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
            }
        }

        private sealed class BlockingResourceRequestHandler : CefSharp.Handler.ResourceRequestHandler
        {
            /// <summary>
            /// Cancels the request before it is sent.
            /// </summary>
            protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback) => CefReturnValue.Cancel;
        }

        /// <summary>
        /// Gives assets a week-long cache lifetime. For content-hashed, known static and icon URLs
        /// it also drops the query string so the cache key stays stable. For example,
        /// "a/ui_a1b2c3.png?v=9" becomes "a/ui_a1b2c3.png". Other assets keep their query string.
        /// </summary>
        private sealed class AssetCachingResourceRequestHandler : CefSharp.Handler.ResourceRequestHandler
        {
            protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            {
                if (request.Url.IndexOf('?') >= 0 &&
                    (IsContentHashedAssetUrl(request.Url) || IsKnownStaticPageAsset(request.Url) || IsIconAssetUrl(request.Url)))
                {
                    request.Url = request.Url.Split('?')[0];
                }

                return CefReturnValue.Continue;
            }

            protected override bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            {
                // Only 2xx and 3xx responses are rewritten, so error responses keep their own
                // caching headers.
                if (response.StatusCode < 200 || response.StatusCode >= 400) return false;

                var headers = response.Headers;
                headers.Remove("Cache-Control");
                headers.Remove("Pragma");
                headers.Remove("Expires");
                headers.Add("Cache-Control", "public, max-age=604800");
                response.Headers = headers;
                return false;
            }
        }

        /// <summary>
        /// Used for small index and version files. The query string is always dropped, and every
        /// response gets a 120-second lifetime whatever its status code.
        /// </summary>
        private sealed class ShortLivedCachingResourceRequestHandler : CefSharp.Handler.ResourceRequestHandler
        {
            protected override CefReturnValue OnBeforeResourceLoad(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
            {
                if (request.Url.IndexOf('?') >= 0)
                {
                    request.Url = request.Url.Split('?')[0];
                }
                return CefReturnValue.Continue;
            }

            protected override bool OnResourceResponse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, IResponse response)
            {
                var headers = response.Headers;
                headers.Remove("Cache-Control");
                headers.Remove("Pragma");
                headers.Remove("Expires");
                headers.Add("Cache-Control", "public, max-age=120");
                response.Headers = headers;
                return false;
            }
        }

        /// <summary>
        /// Sequential layout matching the structure filled by NtQueryInformationProcess for
        /// information class 0. InheritedFromUniqueProcessId holds the parent process id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// System-menu command ids. WndProc masks wParam with 0xFFF0 because the low four bits of
        /// WM_SYSCOMMAND are used by the system. These ids already have a zero low nibble, so they
        /// survive the mask.
        /// </summary>
        private const int IdmContas = 0x1010;
        private const int IdmDimensionHelper = 0x1030;
        private const int WM_SYSCOMMAND = 0x0112;
        private const uint MF_SEPARATOR = 0x00000800;
        private const uint MF_STRING = 0x00000000;

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, uint uIDNewItem, string lpNewItem);

        /// <summary>
        /// Adds a separator and two items to the window's system menu once the native handle
        /// exists. WndProc handles their commands.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            IntPtr systemMenu = GetSystemMenu(Handle, false);
            if (systemMenu == IntPtr.Zero) return;
            AppendMenu(systemMenu, MF_SEPARATOR, 0, null);
            AppendMenu(systemMenu, MF_STRING, IdmContas, "Contas");
            AppendMenu(systemMenu, MF_STRING, IdmDimensionHelper, "DimensionHelper");
        }

        private static readonly string DimensionHelperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DimensionHelper", "DimensionHelper.exe");

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == IdmContas)
            {
                // Opens the accounts form modally. Both its back and game-entered events just
                // close it.
                using (var accountsForm = new AccountsForm(false))
                {
                    accountsForm.BackRequested += (s, ea) => accountsForm.Close();
                    accountsForm.GameEntered += (s, ea) => accountsForm.Close();
                    accountsForm.ShowDialog(this);
                }
                return;
            }
            if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt32() & 0xFFF0) == IdmDimensionHelper)
            {
                // Starting the helper from the application folder fails silently if the file
                // cannot be started.
                try { Process.Start(DimensionHelperPath); }
                catch (Win32Exception) { }
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Backslash is the namespace separator in kernel object names, so it is replaced. For
        /// example, "a\b" becomes "a_b".
        /// </summary>
        private static string SanitizeMutexName(string username)
        {
            return username.Replace('\\', '_');
        }

        /// <summary>
        /// Asks for initial ownership of a named mutex and returns whether this call created it.
        /// The out mutex is set in both cases, so callers must dispose it even on false. The
        /// Global\ name spans user sessions. If that is denied, a session-local name is used
        /// instead.
        /// </summary>
        private static bool TryAcquireAccountMutex(string username, out Mutex mutex)
        {
            string globalName = @"Global\LegendOnlineClient_Acct_" + SanitizeMutexName(username);
            bool createdNew;
            try
            {
                mutex = new Mutex(true, globalName, out createdNew);
            }
            catch (UnauthorizedAccessException)
            {
                mutex = new Mutex(true, "LegendOnlineClient_Acct_" + SanitizeMutexName(username), out createdNew);
            }
            return createdNew;
        }

        /// <summary>
        /// Process-wide and case-insensitive. It lets a new launch focus an existing window in this
        /// process, while the mutex catches accounts open in other processes.
        /// </summary>
        private static readonly Dictionary<string, CefMainForm> OpenWindowsByUsername = new Dictionary<string, CefMainForm>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns false when the account has no live window. Otherwise it restores and activates
        /// that window and shows the account's tab.
        /// </summary>
        internal static bool TryFocusExistingWindow(string username)
        {
            if (string.IsNullOrEmpty(username)) return false;
            if (!OpenWindowsByUsername.TryGetValue(username, out CefMainForm window) || window.IsDisposed) return false;
            if (window.WindowState == FormWindowState.Minimized) window.WindowState = FormWindowState.Normal;
            window.Activate();
            var tab = window.accountTabs.FirstOrDefault(t => string.Equals(t.Username, username, StringComparison.OrdinalIgnoreCase));
            if (tab != null) window.SwitchToTab(tab);
            return true;
        }

        /// <summary>
        /// With pendingLogin, the tab gets credentials, a mutex and the auto-login flags, and the
        /// window gets a tab strip. Without it, the tab only opens the given server page or the
        /// home page. The window starts at opacity 0 and stays invisible until RevealWindowOnce
        /// runs.
        /// </summary>
        public CefMainForm(
            (string Username, string Password)? pendingLogin,
            string accountName = null,
            string serverId = null,
            string gameHost = null)
        {
            if (gameHost != null) GameHost = gameHost;
            Width = 1024;
            Height = 768;
            MinimumSize = new Size(1100, 760);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.Sizable;
            WindowState = FormWindowState.Maximized;
            Opacity = 0;

            string iconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "talravan.ico");
            if (File.Exists(iconPath))
            {
                try { Icon = new Icon(iconPath); }
                catch (ArgumentException) { }
            }

            bool duplicateSessionDetected = false;

            AccountTab tab;
            string targetUrl;
            if (pendingLogin.HasValue)
            {
                string user = pendingLogin.Value.Username;
                string pass = pendingLogin.Value.Password;
                // The map entry is written before the mutex check, so a duplicate window also
                // registers itself. ReleaseTabLock later removes the entry only while it still
                // points to that window.
                OpenWindowsByUsername[user] = this;
                bool ownsMutex = TryAcquireAccountMutex(user, out Mutex mutex);
                // A duplicate does not stop construction. The Load handler shows a message and
                // closes the window, and FormClosing skips its dialog because of this flag.
                if (!ownsMutex) duplicateSessionDetected = true;

                tab = new AccountTab
                {
                    AccountName = accountName ?? user,
                    Username = user,
                    Password = pass,
                    ServerId = serverId,
                    SessionMutex = mutex,
                    OwnsSessionMutex = ownsMutex,
                    LoginAutofillPending = true,
                    AutoEnterGame = true
                };
                targetUrl = GameUrl;
            }
            else
            {
                tab = new AccountTab { AccountName = accountName, ServerId = serverId };
                // For example, serverId "7" opens ".../serverlist/s7", and a null serverId opens
                // the home page.
                targetUrl = serverId != null ? ServerListUrl + "/s" + serverId : GameUrl;
            }

            accountTabs.Add(tab);
            this.activeTab = tab;

            CreateBrowserForTab(tab, targetUrl);

            // The handler removes itself on the first FrameLoadStart, so the window is revealed
            // when loading begins. The 4-second timer reveals it if no load start arrives. Calling
            // RevealWindowOnce twice is harmless because it only sets Opacity.
            EventHandler<FrameLoadStartEventArgs> revealOnLoadStart = null;
            revealOnLoadStart = (s, e) =>
            {
                tab.Browser.FrameLoadStart -= revealOnLoadStart;
                RevealWindowOnce();
            };
            tab.Browser.FrameLoadStart += revealOnLoadStart;

            var revealFallback = new Timer { Interval = 4000 };
            revealFallback.Tick += (s, e) =>
            {
                revealFallback.Stop();
                revealFallback.Dispose();
                RevealWindowOnce();
            };
            revealFallback.Start();

            if (pendingLogin != null)
            {
                tabStripPanel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 32,
                    BackColor = Color.FromArgb(13, 14, 18)
                };

                tabStripFlow = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    AutoScroll = true
                };

                tabStripPanel.Controls.Add(tabStripFlow);
                Controls.Add(tabStripPanel);
                RefreshTabStrip();
            }

            // Attached after the browser and tab strip are added. SwitchToTab later moves each
            // browser to child index 1.
            ManualResizeGrip.Attach(this);
            RefreshWindowTitle();

            ramUsageTimer = new Timer { Interval = 15000 };
            ramUsageTimer.Tick += (s, e) => RefreshWindowTitle();
            ramUsageTimer.Start();

            // The first probe runs immediately so the title has a value before the first 5-second
            // tick.
            pingTimer = new Timer { Interval = 5000 };
            pingTimer.Tick += (s, e) => MeasurePingAsync();
            MeasurePingAsync();
            pingTimer.Start();

            // Each Resize restarts the 200 ms timer, so frames get a single resize event only
            // after the resizing pauses.
            resizeSettleTimer = new Timer { Interval = 200 };
            resizeSettleTimer.Tick += (s, e) =>
            {
                resizeSettleTimer.Stop();
                RedispatchResizeToAllFrames(activeTab);
            };

            Resize += (s, e) =>
            {
                resizeSettleTimer.Stop();
                resizeSettleTimer.Start();
            };

            // Skipped for duplicate-session windows and Windows shutdown. Relog cancels the close
            // and reloads the tabs of every open CefMainForm. Cancel keeps the window open. Close
            // leaves e.Cancel false, so the window closes.
            FormClosing += (s, e) =>
            {
                if (duplicateSessionDetected || e.CloseReason == CloseReason.WindowsShutDown) return;
                using (var dlg = new RelogOrCloseDialog())
                {
                    dlg.ShowDialog(this);
                    switch (dlg.Result)
                    {
                        case RelogOrCloseDialog.Choice.Relog:
                            e.Cancel = true;
                            foreach (var form in Application.OpenForms.OfType<CefMainForm>().ToList())
                            {
                                form.RelogAllTabs();
                            }
                            break;
                        case RelogOrCloseDialog.Choice.Cancel:
                            e.Cancel = true;
                            break;
                    }
                }
            };

            // A duplicate window shows a message and closes itself during Load. Otherwise the
            // window is maximized again once it is shown.
            Load += (s, e) =>
            {
                if (duplicateSessionDetected)
                {
                    MessageBox.Show(this, "Essa conta já está aberta em outra janela.",
                        "Launcher Legend Online Versão Premium by:Galnevel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Close();
                    return;
                }
                this.WindowState = FormWindowState.Maximized;
            };

            // Stops and disposes the timers and releases every tab's map entry and mutex. The
            // process exits when no forms remain.
            FormClosed += (s, e) =>
            {
                ramUsageTimer?.Stop();
                ramUsageTimer?.Dispose();
                resizeSettleTimer?.Stop();
                resizeSettleTimer?.Dispose();
                pingTimer?.Stop();
                pingTimer?.Dispose();
                foreach (var t in accountTabs)
                {
                    ReleaseTabLock(t);
                }
                if (Application.OpenForms.Count == 0)
                {
                    Application.Exit();
                }
            };
        }

        /// <summary>
        /// Each browser gets its own popup, request, zoom and early-blank handlers. FrameLoadEnd is
        /// bound to this tab so the login sequence runs per tab. Only the active tab's browser
        /// starts visible and on top.
        /// </summary>
        private void CreateBrowserForTab(AccountTab tab, string initialAddress)
        {
            var browser = new ChromiumWebBrowser(initialAddress, tab.RequestContext)
            {
                Dock = DockStyle.Fill,
                LifeSpanHandler = new SameHostPopupHandler(),
                RequestHandler = new BlockTrackersRequestHandler(),
                KeyboardHandler = new ZoomKeyboardHandler(),
                RenderProcessMessageHandler = new EarlyBlankRenderHandler(tab, GameHost),
                Visible = tab == activeTab
            };
            tab.Browser = browser;

            browser.FrameLoadEnd += (s, e) => Browser_FrameLoadEnd(tab, e);
            Controls.Add(browser);
            if (tab == activeTab)
            {
                browser.BringToFront();
            }
        }

        /// <summary>
        /// The map entry is removed only if it still names this window, so another window open for
        /// the same user stays registered. ReleaseMutex throws ApplicationException when the
        /// calling thread does not own the mutex, and that exception is ignored. The mutex is
        /// disposed either way.
        /// </summary>
        private void ReleaseTabLock(AccountTab tab)
        {
            if (tab.Username != null &&
                OpenWindowsByUsername.TryGetValue(tab.Username, out CefMainForm owner) &&
                owner == this)
            {
                OpenWindowsByUsername.Remove(tab.Username);
            }
            if (tab.OwnsSessionMutex)
            {
                try { tab.SessionMutex?.ReleaseMutex(); } catch (ApplicationException) { }
            }
            tab.SessionMutex?.Dispose();
        }

        private void RelogAllTabs()
        {
            foreach (var t in accountTabs) RelogTab(t);
        }

        /// <summary>
        /// Tabs with credentials restart the full login by loading the home page. AutoEnterGame is
        /// set again only when a server id is known. Tabs without credentials just reload their
        /// current page.
        /// </summary>
        private void RelogTab(AccountTab tab)
        {
            tab.GameCanvasDetected = false;

            if (tab.Username != null)
            {
                tab.LoginAutofillPending = true;
                if (tab.ServerId != null) tab.AutoEnterGame = true;
                tab.Browser.Load(GameUrl);
            }
            else
            {
                tab.Browser.Reload();
            }
        }

        private static string TryGetHost(string url)
        {
            // Returns null for relative or unparsable URLs, which then never equal a host in the
            // callers' comparisons.
            return Uri.TryCreate(url, UriKind.Absolute, out Uri uri) ? uri.Host : null;
        }

        /// <summary>
        /// A game canvas host is any host ending with the shared domain suffix other than the game
        /// host itself or the login host.
        /// </summary>
        private bool IsGameCanvasHost(string host)
        {
            return !string.IsNullOrEmpty(host) &&
                   !string.Equals(host, GameHost, StringComparison.OrdinalIgnoreCase) &&
                   !string.Equals(host, LoginIframeHost, StringComparison.OrdinalIgnoreCase) &&
                   host.EndsWith(".creaction-network.com", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Does nothing while a login is pending and no game frame has loaded yet. Otherwise it
        /// sends a resize event to the main frame and to any iframe on a game canvas host, so they
        /// relayout after a window resize or tab switch.
        /// </summary>
        private void RedispatchResizeToAllFrames(AccountTab tab)
        {
            if (tab != null && tab.LoginAutofillPending && !tab.GameCanvasDetected) return;

            var cefBrowser = tab?.Browser?.GetBrowser();
            if (cefBrowser == null) return;

            foreach (var id in cefBrowser.GetFrameIdentifiers())
            {
                IFrame frame = cefBrowser.GetFrame(id);
                if (frame == null || !frame.IsValid) continue;

                bool isMain = frame.IsMain;
                bool isGameIframe = !isMain &&
                                    Uri.TryCreate(frame.Url, UriKind.Absolute, out Uri u) &&
                                    IsGameCanvasHost(u.Host);

                if (isMain || isGameIframe)
                {
                    frame.ExecuteJavaScriptAsync("window.dispatchEvent(new Event('resize'));", "about:blank", 1);
                }
            }
        }

        /// <summary>
        /// Three cases for the main frame. On the game host it injects rendering preferences,
        /// scrapes data, and blanks the page if a login is pending. A loaded login iframe starts
        /// the autofill. A loaded game iframe ends the login sequence and is covered.
        /// </summary>
        private void Browser_FrameLoadEnd(AccountTab tab, FrameLoadEndEventArgs e)
        {
            if (e.Frame.IsMain)
            {
                if (e.Url != null &&
                    string.Equals(TryGetHost(e.Url), GameHost, StringComparison.OrdinalIgnoreCase))
                {
                    e.Frame.ExecuteJavaScriptAsync(BuildRenderingPreferencesScript(Quality, WMode), "about:blank", 1);
                    // The path must be exactly /serverlist, with trailing slashes ignored.
                    // "/serverlist/" qualifies, but "/serverlist/s7" does not.
                    if (!tab.ServerListScraped &&
                        Uri.TryCreate(e.Url, UriKind.Absolute, out Uri pageUrl) &&
                        string.Equals(pageUrl.AbsolutePath.TrimEnd('/'), "/serverlist", StringComparison.OrdinalIgnoreCase))
                    {
                        ScrapeServerList(tab, e.Frame);
                    }
                    ScrapeNickname(tab, e.Frame);
                    if (tab.LoginAutofillPending)
                    {
                        e.Frame.ExecuteJavaScriptAsync(BlankOuterPageScriptOnSelf, "about:blank", 1);
                    }
                }
                return;
            }

            // The flag is cleared before injecting, so the autofill runs only once per login cycle
            // even if the login iframe loads again. The server list is loaded 900 ms later, and
            // the blank overlay is removed after 15 s if no game frame has appeared.
            if (tab.LoginAutofillPending &&
                tab.Username != null &&
                Uri.TryCreate(e.Url, UriKind.Absolute, out Uri uri) &&
                string.Equals(uri.Host, LoginIframeHost, StringComparison.OrdinalIgnoreCase))
            {
                tab.LoginAutofillPending = false;
                e.Frame.ExecuteJavaScriptAsync(BuildLoginAutofillScript(tab.Username, tab.Password), "about:blank", 1);
                ScheduleAutoEnter(tab, 900);
                ScheduleBlankFallback(tab, 15000);
                return;
            }

            // Only a game canvas iframe whose path contains game.jsp counts as the game. Finding
            // one cancels any pending auto-enter and lets the blank fallback and resize
            // suppression end.
            if (Uri.TryCreate(e.Url, UriKind.Absolute, out Uri gameUri) &&
                IsGameCanvasHost(gameUri.Host) &&
                gameUri.AbsolutePath.IndexOf("game.jsp", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                tab.AutoEnterGame = false;
                tab.GameCanvasDetected = true;
                CoverGameFrame(e.Frame, e.Browser.MainFrame);
            }
        }

        /// <summary>
        /// First tries to stretch the iframe from inside it. If the script faults, fails or returns
        /// anything but "covered", the main frame runs a script that finds and stretches the iframe
        /// from the outside. The continuation runs on the thread pool.
        /// </summary>
        private void CoverGameFrame(IFrame gameFrame, IFrame mainFrame)
        {
            gameFrame.EvaluateScriptAsync(CoverViaFrameElementScript, "about:blank", 1, null).ContinueWith(t =>
            {
                bool coveredViaSelf = !t.IsFaulted && t.Result.Success && t.Result.Result as string == "covered";
                if (!coveredViaSelf)
                {
                    mainFrame?.ExecuteJavaScriptAsync(BuildFullscreenGameFrameScript(GameHost, LoginIframeHost), "about:blank", 1);
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// FrameLoadEnd arrives off the UI thread, so the call is moved to the UI thread before
        /// creating the Windows Forms timer. The timer fires once. It acts only if AutoEnterGame is
        /// still true, so a game frame detected in the meantime cancels the navigation.
        /// </summary>
        private void ScheduleAutoEnter(AccountTab tab, int delayMs)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ScheduleAutoEnter(tab, delayMs)));
                return;
            }
            var timer = new Timer { Interval = delayMs };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                if (IsDisposed || !tab.AutoEnterGame) return;
                tab.AutoEnterGame = false;
                tab.Browser.Load(tab.ServerId != null ? ServerListUrl + "/s" + tab.ServerId : ServerListUrl);
            };
            timer.Start();
        }

        /// <summary>
        /// One-shot timer on the UI thread. It removes the blank overlay unless a game frame has
        /// loaded or the browser is gone, so a login that stalls does not leave a black page.
        /// </summary>
        private void ScheduleBlankFallback(AccountTab tab, int delayMs)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ScheduleBlankFallback(tab, delayMs)));
                return;
            }
            var timer = new Timer { Interval = delayMs };
            timer.Tick += (s, e) =>
            {
                timer.Stop();
                timer.Dispose();
                if (IsDisposed || tab.GameCanvasDetected || tab.Browser == null || !tab.Browser.IsBrowserInitialized) return;
                tab.Browser.GetBrowser()?.MainFrame?.ExecuteJavaScriptAsync(RemoveBlankOverlayScript, "about:blank", 1);
            };
            timer.Start();
        }

        private void RevealWindowOnce()
        {
            if (IsDisposed) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RevealWindowOnce));
                return;
            }
            Opacity = 1.0;
        }

        /// <summary>
        /// The hosts are embedded as JSON string literals, so quotes in them cannot break the
        /// script. If no game iframe exists yet, a MutationObserver keeps searching and disconnects
        /// after the first match. The __legendFullscreened marker stops the same iframe from being
        /// styled twice.
        /// </summary>
        private static string BuildFullscreenGameFrameScript(string gameHost, string loginIframeHost)
        {
            string hostJson = JsonConvert.ToString(gameHost);
            string loginHostJson = JsonConvert.ToString(loginIframeHost);

            return @"
(function(){
    var gameHost = " + hostJson + @";
    var loginHost = " + loginHostJson + @";

    function isGameFrame(frame) {
        var src = frame.getAttribute('src') || frame.src || '';
        if (!src) return false;
        try {
            var host = new URL(src, location.href).host;
            return host && host !== gameHost && host !== loginHost &&
                /\.creaction-network\.com$/i.test(host);
        } catch (e) {
            return false;
        }
    }

    function cover(frame) {
        if (!frame || frame.__legendFullscreened) return;
        frame.__legendFullscreened = true;
        var style = frame.style;
        style.setProperty('display', 'block', 'important');
        style.setProperty('position', 'fixed', 'important');
        style.setProperty('top', '0', 'important');
        style.setProperty('left', '0', 'important');
        style.setProperty('width', '100vw', 'important');
        style.setProperty('height', '100vh', 'important');
        style.setProperty('z-index', '2147483647', 'important');
        style.setProperty('border', '0', 'important');
        style.setProperty('margin', '0', 'important');
        style.setProperty('background', '#000', 'important');
        try {
            document.documentElement.style.setProperty('overflow', 'hidden', 'important');
            document.body.style.setProperty('overflow', 'hidden', 'important');
        } catch (e) {}
    }

    function findAndCover() {
        var frames = document.getElementsByTagName('iframe');
        for (var i = 0; i < frames.length; i++) {
            if (isGameFrame(frames[i])) {
                cover(frames[i]);
                return true;
            }
        }
        return false;
    }

    if (!findAndCover() && window.MutationObserver) {
        var observer = new MutationObserver(function() {
            if (findAndCover()) {
                observer.disconnect();
            }
        });
        observer.observe(document.documentElement, { childList: true, subtree: true });
    }
})();
";
        }

        /// <summary>
        /// The credentials are encoded as JSON string literals before being spliced in. If either
        /// input field is missing, nothing happens. The parent page is blanked only when the page's
        /// login function exists and has been called.
        /// </summary>
        private static string BuildLoginAutofillScript(string username, string password)
        {
            string usernameJson = JsonConvert.ToString(username);
            string passwordJson = JsonConvert.ToString(password);

            return @"
(function(){
    var user = document.getElementById('username');
    var pass = document.getElementById('password');
    if (!user || !pass) return;
    user.value = " + usernameJson + @";
    pass.value = " + passwordJson + @";
    if (typeof login_button_click === 'function') {
        login_button_click();
        " + BlankOuterPageScript + @"
    }
})();
";
        }

        /// <summary>
        /// A null argument becomes JS null, which is falsy, so that setting is left untouched. The
        /// script wraps swfobject.embedSWF if present, patches existing object and embed elements,
        /// and watches for added ones, including nested ones.
        /// </summary>
        private static string BuildRenderingPreferencesScript(string quality, string wmode)
        {
            string qualityJson = quality != null ? JsonConvert.ToString(quality) : "null";
            string wmodeJson = wmode != null ? JsonConvert.ToString(wmode) : "null";

            return @"
(function(){
    var quality = " + qualityJson + @";
    var wmode = " + wmodeJson + @";

    function patchParams(params) {
        if (!params) return params;
        if (quality) params.quality = quality;
        if (wmode) params.wmode = wmode;
        return params;
    }

    function patchElement(el) {
        if (!el || !el.tagName) return;
        var tag = el.tagName.toLowerCase();
        if (tag === 'embed') {
            if (quality) el.setAttribute('quality', quality);
            if (wmode) el.setAttribute('wmode', wmode);
            return;
        }
        if (tag !== 'object') return;
        var params = el.querySelectorAll('param');
        for (var i = 0; i < params.length; i++) {
            var name = (params[i].getAttribute('name') || '').toLowerCase();
            if (name === 'quality' && quality) params[i].setAttribute('value', quality);
            if (name === 'wmode' && wmode) params[i].setAttribute('value', wmode);
        }
    }

    if (window.swfobject && typeof swfobject.embedSWF === 'function') {
        var originalEmbedSWF = swfobject.embedSWF;
        swfobject.embedSWF = function(swf, id, w, h, ver, exp, flashvars, params, attrs) {
            return originalEmbedSWF(swf, id, w, h, ver, exp, flashvars, patchParams(params || {}), attrs);
        };
    }

    var existing = document.querySelectorAll('object, embed');
    for (var i = 0; i < existing.length; i++) {
        patchElement(existing[i]);
    }

    if (window.MutationObserver) {
        new MutationObserver(function(mutations) {
            for (var m = 0; m < mutations.length; m++) {
                var added = mutations[m].addedNodes;
                for (var n = 0; n < added.length; n++) {
                    var node = added[n];
                    if (node.nodeType !== 1) continue;
                    patchElement(node);
                    var nested = node.querySelectorAll ? node.querySelectorAll('object, embed') : [];
                    for (var k = 0; k < nested.length; k++) patchElement(nested[k]);
                }
            }
        }).observe(document.documentElement, { childList: true, subtree: true });
    }
})();
";
        }

        /// <summary>
        /// Splits the payload on ";;" and then on the first "|" only, so a name containing "|"
        /// stays whole. For example, "5|Alpha;;6|Beta" gives two entries. Pairs without "|" are
        /// dropped. The flag is set before saving, so a failed save is not retried.
        /// </summary>
        private void ScrapeServerList(AccountTab tab, IFrame frame)
        {
            frame.EvaluateScriptAsync(ScrapeServerListScript, "about:blank", 1, null).ContinueWith(antecedent =>
            {
                if (antecedent.IsFaulted || !antecedent.Result.Success) return;
                string payload = antecedent.Result.Result as string;
                if (string.IsNullOrEmpty(payload)) return;

                var entries = new List<ServerCacheEntry>();
                foreach (string pair in payload.Split(new[] { ";;" }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] parts = pair.Split(new[] { '|' }, 2);
                    if (parts.Length == 2)
                    {
                        entries.Add(new ServerCacheEntry { Id = parts[0], Label = parts[1] });
                    }
                }

                if (entries.Count == 0) return;
                tab.ServerListScraped = true;

                try { ServerListCache.Save(entries); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Ignores empty results and names equal to the current one. The tab name and title are
        /// updated on the UI thread. BeginInvoke may throw if the window handle is already gone,
        /// and that is ignored.
        /// </summary>
        private void ScrapeNickname(AccountTab tab, IFrame frame)
        {
            frame.EvaluateScriptAsync(ScrapeNicknameScript, "about:blank", 1, null).ContinueWith(antecedent =>
            {
                if (antecedent.IsFaulted || !antecedent.Result.Success) return;
                string nickname = antecedent.Result.Result as string;
                if (string.IsNullOrEmpty(nickname) || string.Equals(nickname, tab.AccountName, StringComparison.Ordinal)) return;

                void Apply()
                {
                    if (IsDisposed) return;
                    tab.AccountName = nickname;
                    RefreshTabStrip();
                    if (tab == activeTab) RefreshWindowTitle();
                }

                if (InvokeRequired)
                {
                    try { BeginInvoke(new Action(Apply)); }
                    catch (ObjectDisposedException) { }
                    catch (InvalidOperationException) { }
                }
                else
                {
                    Apply();
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// For example, name "Hero", 812 MB and a 34 ms ping give "Hero (812 MB, 34ms) - ...". With
        /// no account name, only the fixed text is shown.
        /// </summary>
        private void RefreshWindowTitle()
        {
            string name = activeTab?.AccountName;
            string ping = lastPingMs.HasValue ? $"{lastPingMs}ms" : "--ms";
            Text = string.IsNullOrEmpty(name)
                ? "Launcher Legend Online Versão Premium by:Galnevel"
                : $"{name} ({GetTotalRamUsageMb()} MB, {ping}) - Launcher Legend Online Versão Premium by:Galnevel";
        }

        /// <summary>
        /// Measures how long a TCP connect to port 443 of the game host takes, with a 3-second
        /// limit. A timeout or socket error stores null. ConfigureAwait(true) resumes on the UI
        /// thread, so lastPingMs and the title are updated there.
        /// </summary>
        private async void MeasurePingAsync()
        {
            string host = GameHost;
            if (string.IsNullOrEmpty(host)) return;

            int? result = null;
            try
            {
                using (var client = new TcpClient())
                {
                    var sw = Stopwatch.StartNew();
                    var connectTask = client.ConnectAsync(host, 443);
                    if (await Task.WhenAny(connectTask, Task.Delay(3000)).ConfigureAwait(true) == connectTask)
                    {
                        await connectTask.ConfigureAwait(true);
                        sw.Stop();
                        result = (int)sw.ElapsedMilliseconds;
                    }
                }
            }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }

            lastPingMs = result;
            if (!IsDisposed) RefreshWindowTitle();
        }

        /// <summary>
        /// Returns -1 when the query status is non-zero. Reading process.Handle can throw for
        /// processes that cannot be opened, and the caller catches that.
        /// </summary>
        private static int GetParentProcessId(Process process)
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            int status = NtQueryInformationProcess(process.Handle, 0, ref pbi, Marshal.SizeOf(pbi), out _);
            return status == 0 ? pbi.InheritedFromUniqueProcessId.ToInt32() : -1;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// Adds this process's working set to those of CefSharp helper processes started from this
        /// folder whose parent is this process. Processes that cannot be inspected are skipped. For
        /// example, 300 MiB plus two 150 MiB helpers gives 600. Integer division drops any
        /// remainder.
        /// </summary>
        private static long GetTotalRamUsageMb()
        {
            long total;
            int currentPid;
            using (var current = Process.GetCurrentProcess())
            {
                total = current.WorkingSet64;
                currentPid = current.Id;
            }

            string helperPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CefSharp.BrowserSubprocess.exe");
            foreach (var p in Process.GetProcessesByName("CefSharp.BrowserSubprocess"))
            {
                try
                {
                    if (string.Equals(p.MainModule.FileName, helperPath, StringComparison.OrdinalIgnoreCase) &&
                        GetParentProcessId(p) == currentPid)
                    {
                        total += p.WorkingSet64;
                    }
                }
                catch (Win32Exception) { }
                catch (InvalidOperationException) { }
                finally { p.Dispose(); }
            }

            return total / (1024 * 1024);
        }

        /// <summary>
        /// Disposes every tab's browser before its request context, then the rest of the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (var t in accountTabs)
                {
                    t.Browser?.Dispose();
                    t.RequestContext?.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Covers the client area with a panel holding a borderless, non-top-level accounts form.
        /// The form is centered, and its offset is clamped to 0 when the window is smaller than it.
        /// Choosing a profile removes the overlay and then adds the tab. Disposing the overlay also
        /// disposes the picker inside it.
        /// </summary>
        private void ShowAddTabPicker()
        {
            var overlay = new Panel
            {
                Left = 0,
                Top = 0,
                Width = ClientSize.Width,
                Height = ClientSize.Height,
                BackColor = Color.FromArgb(13, 14, 18)
            };

            var picker = new AccountsForm(true)
            {
                TopLevel = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
            };
            picker.Location = new Point(
                Math.Max(0, (overlay.Width - picker.Width) / 2),
                Math.Max(0, (overlay.Height - picker.Height) / 2));

            picker.BackRequested += (s, ev) => CloseOverlay();
            picker.ProfileChosenForTab += (s, profile) =>
            {
                CloseOverlay();
                AddAccountTab(profile);
            };

            overlay.Controls.Add(picker);
            Controls.Add(overlay);
            overlay.BringToFront();
            picker.Show();

            void CloseOverlay()
            {
                Controls.Remove(overlay);
                overlay.Dispose();
            }
        }

        /// <summary>
        /// The lowercased username is hashed and the first 16 hex characters become the folder
        /// name, so usernames that differ only in case share a folder. The directory is created if
        /// it is missing.
        /// </summary>
        private static string GetTabCachePath(string username)
        {
            using (var sha = SHA256.Create())
            {
                string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(username.ToLowerInvariant())))
                    .Replace("-", "").ToLowerInvariant().Substring(0, 16);
                string path = Path.Combine(AppPaths.UserDataDir, "cef", "tab-cache", hash);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// An already open username only switches tabs. An unreadable stored password or an account
        /// locked elsewhere shows a message and adds nothing. New tabs get their own request
        /// context with a persisted cache, so each account keeps separate cookies.
        /// </summary>
        private void AddAccountTab(AccountProfile profile)
        {
            var existingTab = accountTabs.FirstOrDefault(t =>
                string.Equals(t.Username, profile.Username, StringComparison.OrdinalIgnoreCase));
            if (existingTab != null)
            {
                SwitchToTab(existingTab);
                return;
            }

            string password;
            try
            {
                password = profile.Password;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                MessageBox.Show(this,
                    $"O perfil salvo \"{profile.Name}\" está corrompido e não pôde ser adicionado.\n\n" +
                    "Remova esse perfil em \"Contas salvas\" e cadastre-o novamente.",
                    "Launcher Legend Online Versão Premium by:Galnevel",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (!TryAcquireAccountMutex(profile.Username, out var mutex))
            {
                // The mutex was opened but not owned, so it is only disposed and never released.
                mutex.Dispose();
                MessageBox.Show(this, "Essa conta já está aberta em outra janela.",
                    "Launcher Legend Online Versão Premium by:Galnevel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var newTab = new AccountTab
            {
                AccountName = profile.Name,
                Username = profile.Username,
                Password = password,
                ServerId = profile.ServerId,
                SessionMutex = mutex,
                OwnsSessionMutex = true,
                LoginAutofillPending = true,
                AutoEnterGame = true,
                RequestContext = new RequestContext(new RequestContextSettings
                {
                    CachePath = GetTabCachePath(profile.Username),
                    PersistSessionCookies = true,
                    PersistUserPreferences = true
                })
            };

            OpenWindowsByUsername[profile.Username] = this;
            accountTabs.Add(newTab);

            CreateBrowserForTab(newTab, GameUrl);

            RefreshTabStrip();
            SwitchToTab(newTab);
        }

        /// <summary>
        /// The old browser is hidden and told it was hidden, so CEF can reduce work for it. The new
        /// browser is told it is shown. The resize event lets the new tab's game relayout to the
        /// current window size.
        /// </summary>
        private void SwitchToTab(AccountTab tab)
        {
            if (tab == activeTab) return;
            if (activeTab != null)
            {
                activeTab.Browser.Visible = false;
                SetBrowserHidden(activeTab.Browser, true);
            }
            activeTab = tab;
            tab.Browser.Visible = true;
            SetBrowserHidden(tab.Browser, false);
            Controls.SetChildIndex(tab.Browser, 1); // under the resize grip
            RefreshTabStrip();
            RefreshWindowTitle();
            RedispatchResizeToAllFrames(tab);
        }

        private static void SetBrowserHidden(ChromiumWebBrowser browser, bool hidden)
        {
            // Browsers not yet initialized are skipped, and errors from a browser being torn down
            // are ignored.
            if (browser == null || !browser.IsBrowserInitialized) return;
            try
            {
                browser.GetBrowser()?.GetHost()?.WasHidden(hidden);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is ObjectDisposedException) { }
        }

        /// <summary>
        /// Only reachable from a close button, which exists only when there are at least two tabs,
        /// so accountTabs[0] exists after removal. Setting activeTab to null first stops
        /// SwitchToTab from touching the disposed browser or returning early.
        /// </summary>
        private void CloseTab(AccountTab tab)
        {
            bool wasActive = tab == activeTab;
            Controls.Remove(tab.Browser);
            tab.Browser?.Dispose();
            tab.RequestContext?.Dispose();
            ReleaseTabLock(tab);
            accountTabs.Remove(tab);

            if (wasActive)
            {
                activeTab = null;
                SwitchToTab(accountTabs[0]);
            }
            else
            {
                RefreshTabStrip();
            }
        }

        /// <summary>
        /// Rebuilds the whole strip on every call: one button per tab in list order, then the "+"
        /// label that opens the account picker.
        /// </summary>
        private void RefreshTabStrip()
        {
            if (tabStripFlow == null) return;
            tabStripFlow.SuspendLayout();
            foreach (Control ctrl in tabStripFlow.Controls) ctrl.Dispose();
            tabStripFlow.Controls.Clear();

            foreach (var tab in accountTabs)
            {
                tabStripFlow.Controls.Add(BuildTabButton(tab));
            }

            var addButton = new Label
            {
                Text = "+",
                Width = 28,
                Height = 26,
                Margin = new Padding(4, 3, 2, 3),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gainsboro,
                BackColor = Color.FromArgb(40, 40, 40),
                Cursor = Cursors.Hand,
                Font = new Font(Font.FontFamily, 11f, FontStyle.Bold)
            };
            addButton.Click += (s, e) => ShowAddTabPicker();
            tabStripFlow.Controls.Add(addButton);
            tabStripFlow.ResumeLayout();
        }

        /// <summary>
        /// The active tab is drawn red. When only one tab remains, the close button is left out and
        /// the name label widens into its space.
        /// </summary>
        private Panel BuildTabButton(AccountTab tab)
        {
            bool isActive = tab == activeTab;
            var cell = new Panel
            {
                Width = 150,
                Height = 26,
                Margin = new Padding(2, 3, 2, 3),
                BackColor = isActive ? Color.FromArgb(178, 34, 34) : Color.FromArgb(40, 40, 40),
                Cursor = Cursors.Hand
            };

            bool showX = accountTabs.Count > 1;

            var nameLabel = new Label
            {
                Text = tab.AccountName,
                Left = 8,
                Top = 5,
                Width = showX ? 118 : 134,
                Height = 18,
                ForeColor = Color.Gainsboro,
                BackColor = Color.Transparent,
                AutoEllipsis = true,
                Cursor = Cursors.Hand
            };
            nameLabel.Click += (s, e) => SwitchToTab(tab);
            cell.Click += (s, e) => SwitchToTab(tab);
            cell.Controls.Add(nameLabel);

            if (showX)
            {
                var closeButton = new Label
                {
                    Text = "✕",
                    Left = 128,
                    Top = 5,
                    Width = 18,
                    Height = 18,
                    ForeColor = Color.Gainsboro,
                    BackColor = Color.Transparent,
                    TextAlign = ContentAlignment.MiddleCenter,
                    Cursor = Cursors.Hand
                };
                closeButton.Click += (s, e) => CloseTab(tab);
                cell.Controls.Add(closeButton);
            }

            return cell;
        }

        /// <summary>
        /// A host matches a listed name exactly or ends with "." plus that name. With "b.example"
        /// listed, "a.b.example" matches, but "xb.example" does not.
        /// </summary>
        private static bool IsBlockedHost(string host)
        {
            foreach (var blocked in BlockedHosts)
            {
                if (string.Equals(host, blocked, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + blocked, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsCacheableAssetUrl(string url)
        {
            // The query string is ignored, so "x.png?v=2" still counts as a .png asset.
            string path = url.Split('?')[0];
            foreach (var ext in CacheableAssetExtensions)
            {
                if (path.EndsWith(ext, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsContentHashedAssetUrl(string url) =>
            ContentHashedAssetPattern.IsMatch(url.Split('?')[0]);

        private static bool IsKnownStaticPageAsset(string url)
        {
            string path = url.Split('?')[0];
            return path.EndsWith("/Loading.swf", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/background.jpg", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsIconAssetUrl(string url) =>
            IconPathPattern.IsMatch(url.Split('?')[0]);

        /// <summary>
        /// Each file is matched by its last path segment, with the query ignored and case not
        /// significant.
        /// </summary>
        private static bool IsShortCacheAssetUrl(string url)
        {
            string path = url.Split('?')[0];
            return path.EndsWith("/tempinfos.xml", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/res_md5.dat", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/config.xml", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/code_md5.dat", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/size.xml", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/version.xml", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/zip_dirty.txt", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/proxy_dirty.txt", StringComparison.OrdinalIgnoreCase) ||
                   path.EndsWith("/avata.xml", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Read on each main-frame load on the game host. Null leaves the page's own Flash settings
        /// unchanged.
        /// </summary>
        public string Quality { get; set; }
        public string WMode { get; set; }
    }
}
