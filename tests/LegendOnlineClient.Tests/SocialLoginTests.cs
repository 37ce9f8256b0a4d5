/*
 * Drives the social login bridge form through a browser whose page loads the test raises by hand.
 * The test first seeds three cookies in the global cookie manager. The form must stay open until a
 * load on the game host returns a nickname from the scrape script. It then closes, writes a
 * legend-social-*.json hand-off file to the temp folder and starts mono with
 * "--open-social-session" and that path. The test reads the file back and checks the nickname,
 * server and host, and that ponte_sid and ponte_oas are carried over while ponte_fb is not.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace LegendOnlineClient.Tests
{
    public class SocialLoginTests
    {
        /// <summary>
        /// Listing these files before and after lets the test pick out the one file the bridge
        /// wrote, ignoring leftovers from earlier runs.
        /// </summary>
        private static string[] HandOffFiles() => Directory.GetFiles(Path.GetTempPath(), "legend-social-*.json");

        [Fact]
        public async Task BridgeHandsOverTheSignedInSessionOnlyOnceTheGamePageShowsTheNickname()
        {
            const string host = "lobr.creaction-network.com";
            var cookies = Cef.GetGlobalCookieManager();
            await cookies.SetCookieAsync("https://" + host + "/", new Cookie { Name = "ponte_sid", Value = "s1", Domain = ".creaction-network.com", Path = "/", Secure = true, HttpOnly = true });
            await cookies.SetCookieAsync("https://www.oasgames.com/", new Cookie { Name = "ponte_oas", Value = "o2", Domain = "www.oasgames.com", Path = "/login", Secure = false, HttpOnly = false });
            await cookies.SetCookieAsync("https://facebook.com/", new Cookie { Name = "ponte_fb", Value = "f3", Domain = ".facebook.com", Path = "/" });
            string[] before = HandOffFiles();
            string started;

            using (var form = new SocialLoginBridgeForm("facebook", host, "12"))
            {
                form.Show();
                var browser = Ui.Find<ChromiumWebBrowser>(form);
                Assert.Contains("facebook", form.Text);
                Assert.Equal("https://" + host + "/", browser.Address);

                // No signed-in user on the game page (the script finds nothing), and a nickname on another host: it waits.
                browser.RaiseFrameLoad("https://" + host + "/", true, s => null);
                browser.RaiseFrameLoad("https://www.facebook.com/", true, s => "Outro");
                var clock = Stopwatch.StartNew();
                // Half a second of message pumping: the form must still be open and no new
                // hand-off file may exist, so neither load alone completes the bridge.
                Ui.PumpUntil(() => clock.ElapsedMilliseconds > 500);
                Assert.False(form.IsDisposed);
                Assert.Equal(before, HandOffFiles());

                // StartedMonoWith puts a stub mono first on PATH, so the launch the bridge makes
                // is captured as its argument line rather than run.
                started = Ui.StartedMonoWith(() =>
                {
                    // The evaluator answers with the nickname only for the scrape script, so any
                    // other script the form runs gets null.
                    browser.RaiseFrameLoad("https://" + host + "/serverlist", true, s => s == CefMainForm.ScrapeNicknameScript ? "Galnevel" : null);
                    Ui.PumpUntil(() => form.IsDisposed);
                });
            }

            string file = HandOffFiles().Except(before).Single();
            Assert.EndsWith("--open-social-session " + file, started);
            var handoff = JsonConvert.DeserializeObject<SocialSessionHandoff>(File.ReadAllText(file));
            File.Delete(file);
            Assert.Equal("Galnevel", handoff.AccountName);
            Assert.Equal("12", handoff.ServerId);
            Assert.Equal(host, handoff.GameHost);
            // The cookie on the other site's domain must be left out, while the two kept cookies
            // must keep value, domain, path, Secure and HttpOnly exactly as they were set.
            Assert.DoesNotContain(handoff.Cookies, c => c.Name == "ponte_fb");
            var sid = handoff.Cookies.Single(c => c.Name == "ponte_sid");
            Assert.Equal(("s1", ".creaction-network.com", "/", true, true), (sid.Value, sid.Domain, sid.Path, sid.Secure, sid.HttpOnly));
            var oas = handoff.Cookies.Single(c => c.Name == "ponte_oas");
            Assert.Equal(("o2", "www.oasgames.com", "/login", false, false), (oas.Value, oas.Domain, oas.Path, oas.Secure, oas.HttpOnly));
        }
    }
}
