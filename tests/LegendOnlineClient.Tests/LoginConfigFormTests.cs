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
        public void EnteringWithoutAPasswordIsRefusedAndOpensNothing()
        {
            string message = null;
            using (var form = Fill("ana", ""))
            {
                Ui.WhileTicking(() => { Form box = Ui.MessageBox(); if (box != null) { message = Ui.MessageText(box); box.Close(); } },
                    () => AccountsFormTests.Click(form, "Entrar"));
                Assert.Contains("senha", message);
                Assert.False(form.IsDisposed);
                Assert.Empty(Application.OpenForms.OfType<CefMainForm>());
            }
        }

        [Fact]
        public void EnteringOpensTheGameOnTheChosenServerWithTheSavedSettings()
        {
            ServerListCache.Save(new List<ServerCacheEntry> { new ServerCacheEntry { Id = "7", Label = "S7 Olimpo" } });
            LoginConfigForm form = Fill("ana", "s1");
            var combos = form.Controls.OfType<ComboBox>().ToList();
            combos[0].SelectedIndex = 1;
            (combos[1].SelectedItem, combos[2].SelectedItem) = ("high", "opaque");
            AccountsFormTests.Click(form, "Entrar");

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
            File.Delete(Path.Combine(AppPaths.UserDataDir, "servers-cache.json"));
            File.Delete(Path.Combine(AppPaths.UserDataDir, "settings.json"));
        }

        [Fact]
        public void SocialButtonsStartTheBridgeForTheGameHost()
        {
            using (var form = Fill("", ""))
            {
                Assert.EndsWith("--social-login-bridge google lobr.creaction-network.com -",
                    AccountsFormTests.StartedMonoWith(() => AccountsFormTests.Click(form, "Entrar com Google")));
            }
        }
    }
}
