using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;
using Xunit;

namespace LegendOnlineClient.Tests
{
    public class LoginConfigFormTests
    {
        private static LoginConfigForm Fill(string user, string password)
        {
            var form = new LoginConfigForm();
            form.Show();
            var boxes = form.Controls.OfType<TextBox>().ToList();
            (boxes[0].Text, boxes[1].Text) = (user, password);
            return form;
        }

        [Fact]
        public void WithoutAPasswordEnteringIsRefusedButSocialLoginStartsTheBridge()
        {
            using (var form = Fill("ana", ""))
            {
                Assert.Contains("senha", Ui.MessagesOf(() => Ui.Click(form, "Entrar")).Single());
                Assert.Empty(Application.OpenForms.OfType<CefMainForm>());
                Assert.EndsWith("--social-login-bridge google lobr.creaction-network.com -",
                    Ui.StartedMonoWith(() => Ui.Click(form, "Entrar com Google")));
            }
        }

        [Fact]
        public void EnteringOpensTheGameOnTheChosenServerAndSavesTheSettings()
        {
            ServerListCache.Save(new List<ServerCacheEntry> { new ServerCacheEntry { Id = "7", Label = "S7 Olimpo" } });
            LoginConfigForm form = Fill("ana", "s1");
            var combos = form.Controls.OfType<ComboBox>().ToList();
            combos[0].SelectedIndex = 1;
            (combos[1].SelectedItem, combos[2].SelectedItem) = ("high", "opaque");
            Ui.Click(form, "Entrar");

            using (CefMainForm game = Application.OpenForms.OfType<CefMainForm>().Single())
            {
                Assert.True(form.IsDisposed);
                Assert.StartsWith("ana (", game.Text);
                Assert.Equal(("high", "opaque"), (game.Quality, game.WMode));
                AppSettings saved = AppSettings.Load();
                Assert.Equal(("high", "opaque"), (saved.Quality, saved.WMode));
                var browser = Ui.Find<ChromiumWebBrowser>(game);
                browser.RaiseFrameLoad("https://login.creaction-network.com/", false);
                Ui.PumpUntil(() => browser.Address == "https://lobr.creaction-network.com/serverlist/s7");
            }
            foreach (string file in new[] { "servers-cache.json", "settings.json" }) File.Delete(Path.Combine(AppPaths.UserDataDir, file));
        }
    }
}
