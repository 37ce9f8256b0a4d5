/*
 * Loads the game host's root page in an embedded browser and waits for the game to show a
 * nickname. After each main-frame load on that exact host it runs the nickname script. The first
 * non-empty result is posted to the UI thread, where HandOver reads the game-domain cookies,
 * writes them with the nickname, server and host to a temporary JSON file, starts another process
 * of this executable with that file, and closes the form. The handedOver flag stops a later load
 * from handing over a second time.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace LegendOnlineClient
{
    // Ponte de login social: o usuário entra com a conta do provedor num Chromium limpo (sem proxy nem
    // perfil em disco); quando a página do jogo mostra o apelido, os cookies do jogo são gravados num
    // arquivo de transferência e um novo processo abre o jogo com eles.
    internal sealed class SocialLoginBridgeForm : Form
    {
        private readonly string gameHost;
        private readonly string serverId;
        /// <summary>
        /// Set first thing in HandOver on the UI thread, so a second nickname result that arrives
        /// before Close is ignored.
        /// </summary>
        private bool handedOver;

        public SocialLoginBridgeForm(string provider, string gameHost, string serverId)
        {
            this.gameHost = gameHost;
            this.serverId = serverId;
            Text = "Entrar com " + provider + " - " + LoginConfigForm.Caption;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1000, 700);
            BackColor = LoginConfigForm.Background;

            var browser = new ChromiumWebBrowser("https://" + gameHost + "/") { Dock = DockStyle.Fill };
            // CefSharp raises FrameLoadEnd off the UI thread, which is why the result is posted
            // back with BeginInvoke.
            browser.FrameLoadEnd += Browser_FrameLoadEnd;
            Controls.Add(browser);
            Controls.Add(new Label
            {
                Text = "Entre com sua conta " + provider + " na página do jogo. A janela do jogo abre sozinha em seguida.",
                ForeColor = Color.Gainsboro,
                BackColor = Color.FromArgb(13, 14, 18),
                Dock = DockStyle.Top,
                Height = 32,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            });
        }

        private void Browser_FrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            // Provider sign-in pages and subframes are skipped; only the exact game host counts,
            // so a subdomain of it does not match.
            if (!e.Frame.IsMain || !Uri.TryCreate(e.Url, UriKind.Absolute, out Uri url) ||
                !string.Equals(url.Host, gameHost, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // TaskScheduler.Default keeps the continuation off the UI thread; a fault, a failed or
            // non-string result, or an empty nickname all mean not yet logged in, and the next
            // load tries again.
            e.Frame.EvaluateScriptAsync(CefMainForm.ScrapeNicknameScript, "about:blank", 1, null).ContinueWith(antecedent =>
            {
                string nickname = antecedent.IsFaulted || !antecedent.Result.Success ? null : antecedent.Result.Result as string;
                if (string.IsNullOrEmpty(nickname)) return;
                // BeginInvoke throws once the form is disposed or has no handle; both cases are
                // swallowed because the form is already going away.
                try { BeginInvoke(new Action(() => HandOver(nickname))); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }, TaskScheduler.Default);
        }

        private void HandOver(string nickname)
        {
            if (handedOver || IsDisposed) return;
            handedOver = true;

            var handoff = new SocialSessionHandoff
            {
                AccountName = nickname,
                ServerId = serverId,
                GameHost = gameHost,
                Cookies = Cef.GetGlobalCookieManager().VisitAllCookiesAsync().GetAwaiter().GetResult()
                    .Where(c => CachingProxy.IsIntercepted((c.Domain ?? string.Empty).TrimStart('.')))
                    .Select(c => new SocialSessionCookie
                    {
                        Name = c.Name,
                        Value = c.Value,
                        Domain = c.Domain,
                        Path = c.Path,
                        Secure = c.Secure,
                        HttpOnly = c.HttpOnly
                    })
                    .ToList()
            };
            // A random file name keeps separate handoffs from overwriting each other in the shared
            // temp folder.
            string file = Path.Combine(Path.GetTempPath(), "legend-social-" + Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(file, JsonConvert.SerializeObject(handoff));
            SelfProcess.Start("--open-social-session \"" + file + "\"");
            Close();
        }
    }
}
