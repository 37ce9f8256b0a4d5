/*
 * Entry point and shared helpers for a WinForms game launcher that hosts the game in an embedded
 * Chromium browser routed through a local caching proxy. Main picks a mode from its arguments: the
 * full launcher with a login form, a single saved account, a social-login bridge window, or a
 * session rebuilt from handed-off cookies. Each browser mode first picks CEF cache and profile
 * directories, then starts the proxy and initializes CEF, runs its message loop, and finally shuts
 * CEF down, stops the proxy and deletes any per-process directories. The file also has a drag grip
 * that resizes a form from its corner, and a server list cache that is saved through a temporary
 * file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Timer = System.Windows.Forms.Timer;

namespace LegendOnlineClient
{
    /// <summary>
    /// All state lives in static fields because each process runs one mode and initializes CEF at
    /// most once.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Held in a static field so the named mutex stays referenced for the whole life of the
        /// process; it is created without initial ownership.
        /// </summary>
        private static Mutex appRunningMutex;
        /// <summary>
        /// Kept referenced for the process lifetime so the process that created it keeps holding
        /// the shared-cache claim.
        /// </summary>
        private static Mutex cefCacheOwnerMutex;
        /// <summary>
        /// True only when this process created the owner mutex and may use the default shared CEF
        /// directories.
        /// </summary>
        private static bool ownsSharedCefCache;
        /// <summary>
        /// When true, the directories in the two fields below belong to this process alone and are
        /// deleted on exit.
        /// </summary>
        private static bool cefCacheIsDisposable;
        private static string cefCachePath;
        private static string cefUserDataPath;
        /// <summary>
        /// Started in InitializeCef; its Port is put into CEF's proxy-server switch, so it must be
        /// running before Cef.Initialize.
        /// </summary>
        private static CachingProxy cefCachingProxy;

        [DllImport("psapi.dll")]
        private static extern bool EmptyWorkingSet(IntPtr hProcess);

        /// <summary>
        /// Sets cefCachePath, cefUserDataPath and cefCacheIsDisposable, which InitializeCef reads
        /// right after; with a username the directories are per account, otherwise the first
        /// process takes the shared ones and later processes get per-PID ones.
        /// </summary>
        private static void ResolveCefDirectories(string accountUsername = null)
        {
            string defaultCacheDir = Path.Combine(AppPaths.UserDataDir, "cef", "cache");
            string cefRootDir = Path.Combine(AppPaths.UserDataDir, "cef");

            if (accountUsername != null)
            {
                using (var sha = SHA256.Create())
                {
                    // The username is lowercased before SHA-256, so names that differ only in case
                    // share the same directories; the 64 hex digits are cut to the first 16 for a
                    // short folder name.
                    string hash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(accountUsername.ToLowerInvariant())))
                        .Replace("-", "").ToLowerInvariant().Substring(0, 16);
                    cefCachePath = Path.Combine(AppPaths.UserDataDir, "cef", "account-cache-" + hash);
                    cefUserDataPath = Path.Combine(AppPaths.UserDataDir, "cef", "account-profile-" + hash);
                }
                // Account directories are kept between runs, so CleanUpPrivateCefDirectories
                // leaves them alone.
                cefCacheIsDisposable = false;

                SweepStalePrivateCefDirectories(cefRootDir);
                return;
            }

            try
            {
                // With initiallyOwned true, createdNew is true only for the first process to
                // create this name; a later process gets false and does not own the mutex.
                cefCacheOwnerMutex = new Mutex(true, "LegendOnlineClient_CefCacheOwner", out bool createdNew);
                ownsSharedCefCache = createdNew;
            }
            catch (UnauthorizedAccessException)
            {
                // Thrown when the named mutex exists but cannot be opened; the process then falls
                // back to its own per-PID directories.
                ownsSharedCefCache = false;
            }

            if (ownsSharedCefCache)
            {
                cefCachePath = defaultCacheDir;
                cefUserDataPath = cefRootDir;
                cefCacheIsDisposable = false;
            }
            else
            {
                // The PID in the folder name is what SweepStalePrivateCefDirectories later parses
                // to tell whether the owner is still running.
                int pid = Process.GetCurrentProcess().Id;
                cefCachePath = Path.Combine(AppPaths.UserDataDir, "cef", "cache-pid" + pid);
                cefUserDataPath = Path.Combine(AppPaths.UserDataDir, "cef", "profile-pid" + pid);
                cefCacheIsDisposable = true;
            }

            SweepStalePrivateCefDirectories(cefRootDir);
        }

        /// <summary>
        /// Deletes leftover cache-pidN and profile-pidN folders whose process is gone; the default
        /// "cache" folder and the account-cache/account-profile folders do not match these prefixes
        /// and are never touched here.
        /// </summary>
        private static void SweepStalePrivateCefDirectories(string cefRootDir)
        {
            if (!Directory.Exists(cefRootDir))
            {
                return;
            }

            foreach (string dir in Directory.GetDirectories(cefRootDir))
            {
                string name = Path.GetFileName(dir);
                bool isCacheDir = name.StartsWith("cache-pid", StringComparison.OrdinalIgnoreCase);
                bool isProfileDir = name.StartsWith("profile-pid", StringComparison.OrdinalIgnoreCase);
                if (!isCacheDir && !isProfileDir)
                {
                    continue;
                }

                int pid;
                // The number is read after the first "pid": for "cache-pid4120", IndexOf gives 6,
                // plus 3 is 9, leaving "4120". Names with a non-numeric tail are skipped.
                if (!int.TryParse(name.Substring(name.IndexOf("pid", StringComparison.OrdinalIgnoreCase) + 3), out pid))
                {
                    continue;
                }

                try
                {
                    // GetProcessById throws ArgumentException when no process has that id; any
                    // live process with a matching id, even an unrelated one, keeps the folder.
                    Process.GetProcessById(pid);
                    continue;
                }
                catch (ArgumentException)
                {
                    // processo já encerrou — diretório órfão pode ser removido
                }

                try
                {
                    // Delete failures are ignored so one locked folder does not stop the sweep; it
                    // is retried on the next start.
                    Directory.Delete(dir, recursive: true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Only per-PID directories are removed; shared and per-account ones survive. Callers run
        /// this after Cef.Shutdown, once CEF no longer holds the files.
        /// </summary>
        private static void CleanUpPrivateCefDirectories()
        {
            if (!cefCacheIsDisposable)
            {
                return;
            }

            foreach (string dir in new[] { cefCachePath, cefUserDataPath })
            {
                try
                {
                    if (dir != null && Directory.Exists(dir))
                    {
                        Directory.Delete(dir, recursive: true);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Profile-guided optimization: JIT method bodies recorded during a previous
            // run are compiled natively up-front, cutting cold-start time noticeably.
            ProfileOptimization.SetProfileRoot(AppPaths.UserDataDir);
            ProfileOptimization.StartProfile("startup.profile");

            // Sem isso o .NET 4.7.2 cai de volta no padrão antigo (SSL3/TLS1.0), e vários sites modernos
            // recusam a conexão na hora.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

            // The flags are checked in order and each mode returns before the launcher setup
            // below; a flag with too few arguments falls through to the normal launcher.
            if (args.Length > 0 && string.Equals(args[0], "--install-certificate", StringComparison.OrdinalIgnoreCase))
            {
                CachingProxyCertificate.TryInstallRootCertificateSilently();
                return;
            }

            if (args.Length > 1 && string.Equals(args[0], "--open-account", StringComparison.OrdinalIgnoreCase))
            {
                RunSingleAccountProcess(args[1]);
                return;
            }

            if (args.Length > 3 && string.Equals(args[0], "--social-login-bridge", StringComparison.OrdinalIgnoreCase))
            {
                // The bridge needs three values after the flag; a literal "-" in the fourth slot
                // stands for no server id and becomes null.
                RunSocialLoginBridgeProcess(args[1], args[2], args[3] == "-" ? null : args[3]);
                return;
            }

            if (args.Length > 1 && string.Equals(args[0], "--open-social-session", StringComparison.OrdinalIgnoreCase))
            {
                RunSocialSessionProcess(args[1]);
                return;
            }

            appRunningMutex = new Mutex(false, "LegendOnlineClientBrGalnevelRunning");

            // The same handler set is installed in every UI mode, so UI-thread exceptions show a
            // message box instead of ending the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => ShowUnhandledError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ShowUnhandledError(e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // O working set é esvaziado em um timer periódico no nível do processo, e não a cada
            // minimização, com um intervalo longo para não causar falhas de página demais.
            Timer trimTimer = new Timer { Interval = 60000 };
            // Every 60000 ms the process working set is emptied; the timer lives on the UI thread,
            // so ticks run inside the message loop.
            trimTimer.Tick += (sender, e) => EmptyWorkingSet(Process.GetCurrentProcess().Handle);
            trimTimer.Start();

            // Called with no username, so this launcher process uses the shared or per-PID
            // directories chosen in ResolveCefDirectories.
            InitializeCef();

            Form startForm = new LoginConfigForm();
            startForm.Show();

            // Run with no main form keeps the message loop going until Application.Exit is called;
            // closing the start form alone does not end it.
            Application.Run();

            // Shutdown order: CEF first, then the proxy it was using, then deletion of directories
            // CEF had open.
            Cef.Shutdown();
            cefCachingProxy?.Stop();
            CleanUpPrivateCefDirectories();
        }

        /// <summary>
        /// ResolveCefDirectories must run before the settings object is built, because CachePath
        /// and UserDataPath read the fields it sets.
        /// </summary>
        private static void InitializeCef(string accountUsername = null)
        {
            Cef.EnableHighDPISupport();

            ResolveCefDirectories(accountUsername);
            cefCachingProxy = new CachingProxy();
            cefCachingProxy.Start();

            // Necessário para HTTPS sem tela de aviso de certificado: enquanto o certificado raiz do proxy
            // não estiver confiável neste computador, as conexões seguras do navegador falham.
            if (!CachingProxyCertificate.IsRootCertificateTrusted())
            {
                // Installation is tried only when the root certificate is not already trusted, so
                // repeated starts skip it.
                CachingProxyCertificate.TryInstallRootCertificateSilently();
            }

            string appBaseDir = AppDomain.CurrentDomain.BaseDirectory;
            string flashPath = Path.Combine(appBaseDir, "Plugins", "pepflashplayer32.dll");

            var settings = new CefSettings
            {
                BrowserSubprocessPath = Path.Combine(appBaseDir, "CefSharp.BrowserSubprocess.exe"),
                CachePath = cefCachePath,
                UserDataPath = cefUserDataPath,
                LogSeverity = LogSeverity.Disable,

                // "disk-cache-size" = cache HTTP em disco. "media-cache-size" = áudio/vídeo.
                // "num-raster-threads" = paralelismo de rasterização. "js-flags" = heap JavaScript
                // máximo. Os demais desligam recursos que o jogo não usa.
                PersistSessionCookies = true
            };
            settings.CefCommandLineArgs["disk-cache-size"] = "134217728";   // 128MB
            settings.CefCommandLineArgs["media-cache-size"] = "67108864";   // 64MB
            // Raster threads are clamped between 1 and 2: with 8 processors the value is "2", with
            // 1 it is "1".
            settings.CefCommandLineArgs["num-raster-threads"] = Math.Max(1, Math.Min(2, Environment.ProcessorCount)).ToString();
            settings.CefCommandLineArgs["js-flags"] = "--max-old-space-size=128";
            settings.CefCommandLineArgs["disable-speech-api"] = "1";
            settings.CefCommandLineArgs["disable-notifications"] = "1";
            settings.CefCommandLineArgs["disable-background-sync"] = "1";
            settings.CefCommandLineArgs["disable-client-side-phishing-detection"] = "1";
            settings.CefCommandLineArgs["enable-quic"] = "1"; // negocia HTTP/3 quando o servidor oferece (Alt-Svc); conexões antigas continuam em TLS+TCP, sem mudança
            settings.CefCommandLineArgs["enable-tcp-fast-open"] = "1";
            settings.CefCommandLineArgs["disable-background-networking"] = "1";
            settings.CefCommandLineArgs["disable-component-update"] = "1";
            settings.CefCommandLineArgs["disable-sync"] = "1";
            settings.CefCommandLineArgs["disable-default-apps"] = "1";
            settings.CefCommandLineArgs["no-first-run"] = "1";

            if (File.Exists(flashPath))
            {
                // The Flash switches are added only when the plugin DLL exists next to the
                // executable.
                settings.CefCommandLineArgs["ppapi-flash-path"] = flashPath;
                settings.CefCommandLineArgs["ppapi-flash-version"] = "32.0.0.465";
            }

            // Evita o prompt "permitir Flash".
            settings.CefCommandLineArgs["always-authorize-plugins"] = "1";

            // All browser traffic goes to the local caching proxy on the loopback address at the
            // port it opened.
            settings.CefCommandLineArgs["proxy-server"] = "127.0.0.1:" + cefCachingProxy.Port;

            // CEF can be initialized once per process, which is why each mode calls InitializeCef
            // a single time.
            Cef.Initialize(settings, performDependencyCheck: false, browserProcessHandler: null);
        }

        /// <summary>
        /// Runs one saved account in its own process; the profile is matched by exact,
        /// case-sensitive name, and an unknown name exits silently before CEF is started.
        /// </summary>
        private static void RunSingleAccountProcess(string profileName)
        {
            appRunningMutex = new Mutex(false, "LegendOnlineClientBrGalnevelRunning");

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => ShowUnhandledError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ShowUnhandledError(e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            AccountProfile profile = AccountStore.Load().FirstOrDefault(p => string.Equals(p.Name, profileName, StringComparison.Ordinal));
            if (profile == null)
            {
                return;
            }

            string password;
            try
            {
                // Reading Password can throw CryptographicException or FormatException; either one
                // leads to the warning below and an early exit.
                password = profile.Password;
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException)
            {
                MessageBox.Show(
                    "O perfil salvo \"" + profile.Name + "\" está corrompido e não pôde ser aberto.\n\nRemova esse perfil em \"Contas salvas\" e cadastre-o novamente.",
                    "Launcher Legend Online Versão Premium by:Galnevel",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            Timer trimTimer = new Timer { Interval = 60000 };
            trimTimer.Tick += (sender, e) => EmptyWorkingSet(Process.GetCurrentProcess().Handle);
            trimTimer.Start();

            // Cache e perfil do navegador separados por conta: cada conta mantém seu próprio
            // acervo em disco.
            InitializeCef(profile.Username);

            // Quality and WMode come from the saved app settings and are applied to the game form
            // before it is shown.
            AppSettings settings = AppSettings.Load();
            Application.Run(new CefMainForm(
                (profile.Username, password),
                profile.Name,
                profile.ServerId,
                null)
            {
                Quality = settings.Quality,
                WMode = settings.WMode
            });

            Cef.Shutdown();
            cefCachingProxy?.Stop();
            CleanUpPrivateCefDirectories();
        }

        /// <summary>
        /// This mode starts no caching proxy and does not initialize CEF here; it only runs the
        /// bridge form.
        /// </summary>
        private static void RunSocialLoginBridgeProcess(string provider, string gameHost, string serverId)
        {
            appRunningMutex = new Mutex(false, "LegendOnlineClientBrGalnevelRunning");

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => ShowUnhandledError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ShowUnhandledError(e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.Run(new SocialLoginBridgeForm(provider, gameHost, serverId));
        }

        // Abre uma sessão do jogo a partir dos cookies de uma conta social, lidos de um
        // arquivo de transferência que é apagado logo após a leitura.
        private static void RunSocialSessionProcess(string sessionFilePath)
        {
            appRunningMutex = new Mutex(false, "LegendOnlineClientBrGalnevelRunning");

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (sender, e) => ShowUnhandledError(e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => ShowUnhandledError(e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            SocialSessionHandoff handoff = null;
            try
            {
                // A missing, unreadable or malformed file leaves handoff null; a file that holds
                // the JSON literal null also yields null.
                handoff = JsonConvert.DeserializeObject<SocialSessionHandoff>(File.ReadAllText(sessionFilePath));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
            }
            finally
            {
                try
                {
                    // The file is deleted in finally, so the cookies do not stay on disk whether
                    // or not they were read.
                    File.Delete(sessionFilePath);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            // Returning here happens before CEF and the proxy start, so no cleanup is needed.
            if (handoff == null)
            {
                return;
            }

            Timer trimTimer = new Timer { Interval = 60000 };
            trimTimer.Tick += (sender, e) => EmptyWorkingSet(Process.GetCurrentProcess().Handle);
            trimTimer.Start();

            InitializeCef();

            // Cada cookie é gravado pela WinINet e também no gerenciador global do CEF. Path e
            // Domain recebidos são preservados para que o cookie valha para o host e caminho certos.
            if (handoff.Cookies != null)
            {
                foreach (SocialSessionCookie cookie in handoff.Cookies)
                {
                    string domain = (cookie.Domain ?? string.Empty).TrimStart('.');
                    string url = "https://" + domain + "/";
                    // An empty or null path defaults to "/", so the cookie covers the whole host.
                    string path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path;
                    // WinINet gets the value with the path appended, for example "abc; path=/".
                    TridentMainForm.InternetSetCookie(url, cookie.Name, cookie.Value + "; path=" + path);
                    try
                    {
                        // The async set is waited on synchronously so every cookie is stored
                        // before the game form opens and starts loading.
                        Cef.GetGlobalCookieManager().SetCookieAsync(url, new CefSharp.Cookie
                        {
                            Name = cookie.Name,
                            Value = cookie.Value,
                            Domain = cookie.Domain,
                            Path = path,
                            Secure = cookie.Secure,
                            HttpOnly = cookie.HttpOnly
                        }).GetAwaiter().GetResult();
                    }
                    // GetGlobalCookieManager() pode devolver null ou lançar; o cookie da WinINet
                    // já foi gravado.
                    catch (Exception ex) when (ex is InvalidOperationException || ex is NullReferenceException)
                    {
                    }
                }
            }

            // No credentials are passed; the session depends on the cookies set above, plus the
            // host and server id from the handoff.
            Application.Run(new CefMainForm(null, handoff.AccountName, handoff.ServerId, handoff.GameHost)
            {
                Quality = AppSettings.Load().Quality,
                WMode = AppSettings.Load().WMode
            });

            Cef.Shutdown();
            cefCachingProxy?.Stop();
            CleanUpPrivateCefDirectories();
        }

        private static void ShowUnhandledError(Exception ex)
        {
            // ex can be null, since the AppDomain handler passes ExceptionObject through an "as"
            // cast; "(sem detalhes)" is shown then.
            string message = "Ocorreu um erro inesperado:\n\n" + (ex?.Message ?? "(sem detalhes)");

            MessageBox.Show(message + "\n\nO cliente pode continuar funcionando, mas algo não saiu como esperado.",
                "Launcher Legend Online Versão Premium by:Galnevel",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
        }
    }

    // Grip de redimensionamento manual no canto inferior direito do formulário. Ao começar a
    // arrastar, uma janela maximizada volta ao estado normal.
    internal static class ManualResizeGrip
    {
        /// <summary>
        /// Adds a 16x16 panel to the form and wires its mouse events; the drag state lives in
        /// locals captured by the handlers, one set per attached form.
        /// </summary>
        public static void Attach(Form form)
        {
            Panel grip = new Panel
            {
                Size = new Size(16, 16),
                Cursor = Cursors.SizeNWSE,
                BackColor = Color.FromArgb(28, 30, 38)
            };
            grip.Paint += (s, e) =>
            {
                using (Pen pen = new Pen(Color.FromArgb(255, 87, 51), 1f))
                {
                    // i takes the values 3, 7 and 11, drawing three diagonal strokes from (i,14)
                    // to (14,i) that form the grip mark.
                    for (int i = 3; i < 15; i += 4)
                    {
                        e.Graphics.DrawLine(pen, i, 14, 14, i);
                    }
                }
            };

            bool dragging = false;
            Point mouseStart = Point.Empty;
            Size sizeStart = Size.Empty;

            grip.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left)
                {
                    return;
                }
                if (form.WindowState != FormWindowState.Normal)
                {
                    // The window is restored before sizeStart is read, so the drag starts from the
                    // restored size and not from the maximized one.
                    form.WindowState = FormWindowState.Normal;
                }
                dragging = true;
                mouseStart = Cursor.Position;
                sizeStart = form.Size;
                // Capturing the mouse keeps MouseMove and MouseUp coming to the grip while the
                // pointer is outside the small panel.
                grip.Capture = true;
            };
            grip.MouseMove += (s, e) =>
            {
                if (!dragging)
                {
                    return;
                }
                Point p = Cursor.Position;
                // The size follows the pointer's screen offset from where the drag began and never
                // goes below MinimumSize: starting at 800x600 and moving +50, -30 gives 850x570.
                int w = Math.Max(form.MinimumSize.Width, sizeStart.Width + p.X - mouseStart.X);
                int h = Math.Max(form.MinimumSize.Height, sizeStart.Height + p.Y - mouseStart.Y);
                form.Size = new Size(w, h);
            };
            grip.MouseUp += (s, e) =>
            {
                dragging = false;
                grip.Capture = false;
            };

            EventHandler reposition = (s, e) =>
            {
                // Client coordinates keep the grip inside the borders at the bottom-right corner.
                grip.Left = form.ClientSize.Width - grip.Width;
                grip.Top = form.ClientSize.Height - grip.Height;
            };

            form.Controls.Add(grip);
            // Bringing it to the front keeps the grip above controls that were added to the form
            // earlier.
            grip.BringToFront();
            form.Resize += reposition;
            // Called once right away to place the grip before the first resize.
            reposition(null, null);
        }
    }

    // Cache local da lista de servidores; sem ele, usa o arquivo semente instalado junto ao programa.
    public class ServerCacheEntry
    {
        /// <summary>
        /// Id and Label are the only fields kept for each server in the JSON file.
        /// </summary>
        public string Id { get; set; }
        public string Label { get; set; }
    }

    public static class ServerListCache
    {
        private static readonly string FilePath = Path.Combine(AppPaths.UserDataDir, "servers-cache.json");
        private static readonly string SeedPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servers-seed.json");

        /// <summary>
        /// The user cache wins over the seed file; with neither file, or with JSON that is invalid
        /// or just null, the result is an empty list. Read errors other than JSON errors are not
        /// caught.
        /// </summary>
        public static List<ServerCacheEntry> Load()
        {
            string path = File.Exists(FilePath) ? FilePath : SeedPath;
            if (!File.Exists(path))
            {
                return new List<ServerCacheEntry>();
            }
            try
            {
                return JsonConvert.DeserializeObject<List<ServerCacheEntry>>(File.ReadAllText(path)) ?? new List<ServerCacheEntry>();
            }
            catch (JsonException)
            {
                return new List<ServerCacheEntry>();
            }
        }

        public static void Save(List<ServerCacheEntry> servers)
        {
            string json = JsonConvert.SerializeObject(servers, Formatting.Indented);
            // A GUID in the temporary name keeps two saves from writing to the same temporary
            // file.
            string tempPath = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            File.WriteAllText(tempPath, json);
            try
            {
                if (File.Exists(FilePath))
                {
                    // Replace swaps the new file in over the old one, so the cache file is never
                    // half written; Move is used when there is no file yet.
                    File.Replace(tempPath, FilePath, null);
                }
                else
                {
                    File.Move(tempPath, FilePath);
                }
            }
            catch (IOException)
            {
                // On an IOException from the swap, the temporary file is removed and the existing
                // cache stays as it was.
                try { File.Delete(tempPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
    }
}
