using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using Xunit;

namespace LegendOnlineClient.Tests
{
    public class ProgramTests
    {
        private static object Run(string method, params object[] args) =>
            typeof(Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

        private static object Field(string name) =>
            typeof(Program).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

        // Runs a start of Program that ends in Application.Run; the game window it opens is closed ("Fechar") once its page loads.
        private static (string Title, ChromiumWebBrowser Browser) RunUntilGameWindow(string method, params object[] args)
        {
            (string, ChromiumWebBrowser) seen = default;
            Ui.WhileTicking(() =>
            {
                CefMainForm window = Application.OpenForms.OfType<CefMainForm>().FirstOrDefault();
                ChromiumWebBrowser browser = window == null ? null : Ui.Find<ChromiumWebBrowser>(window);
                if (Ui.AnswerCloseDialog("Fechar") || seen.Item2 != null || browser?.GetBrowser()?.MainFrame.Url == null) return;
                seen = (window.Text, browser);
                window.BeginInvoke(new Action(window.Close)); // Mono doesn't tick inside a tick
            }, () => Run(method, args));
            Assert.NotNull(seen.Item2);
            return seen;
        }

        [Fact]
        public void StartShowsTheStartWindowBehindTheProxy()
        {
            Ui.EnsureProxyCa();
            int proxyPort = 0;
            Ui.WhileTicking(() =>
            {
                LoginConfigForm start = Application.OpenForms.OfType<LoginConfigForm>().FirstOrDefault();
                if (start != null && Cef.IsInitialized && proxyPort == 0)
                {
                    proxyPort = ((CachingProxy)Field("cefCachingProxy")).Port;
                    new TcpClient().Connect(IPAddress.Loopback, proxyPort);
                    start.BeginInvoke(new Action(start.Close));
                }
            }, () => Run("Main", new object[] { new string[0] }));

            Assert.False(Cef.IsInitialized);
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, proxyPort));
        }

        [Fact]
        public void UnexpectedErrorIsShownInADialog()
        {
            Assert.StartsWith("Ocorreu um erro inesperado:\n\nfalha de teste",
                Ui.MessagesOf(() => Run("ShowUnhandledError", new InvalidOperationException("falha de teste"))).Single());
        }

        [Fact]
        public void OpenAccountOpensItsOwnWindowAndRefusesUnknownOrDamagedProfiles()
        {
            Ui.EnsureProxyCa();
            AccountStore.Save(new List<AccountProfile>
            {
                new AccountProfile { Name = "Conta A", Username = "conta-a", ServerId = "12", Password = "x" },
                new AccountProfile { Name = "Quebrada", Username = "bia", ProtectedPassword = "!!" }
            });
            try
            {
                Run("RunSingleAccountProcess", "Ninguém");
                Assert.Empty(Application.OpenForms);

                Assert.Contains("\"Quebrada\" está corrompido", Ui.MessagesOf(() => Run("RunSingleAccountProcess", "Quebrada")).Single());

                Assert.StartsWith("Conta A (", RunUntilGameWindow("RunSingleAccountProcess", "Conta A").Title);
                Assert.Matches(@"[/\\]cef[/\\]account-cache-[0-9a-f]{16}$", (string)Field("cefCachePath"));
            }
            finally
            {
                AccountStore.Save(new List<AccountProfile>());
            }
        }

        [Fact]
        public void SocialSessionFileIsReadDeletedAndItsCookiesSet()
        {
            Ui.EnsureProxyCa();
            string file = Path.GetTempFileName();
            File.WriteAllText(file, JsonConvert.SerializeObject(new SocialSessionHandoff
            {
                AccountName = "Heroi",
                ServerId = "7",
                GameHost = "lobr.creaction-network.com",
                Cookies = new List<SocialSessionCookie>
                {
                    new SocialSessionCookie { Name = "sid", Value = "abc", Domain = ".creaction-network.com", Path = "/", Secure = true, HttpOnly = true },
                    new SocialSessionCookie { Name = "oas", Value = "def", Domain = "www.oasgames.com" }
                }
            }));

            ChromiumWebBrowser browser = RunUntilGameWindow("RunSocialSessionProcess", file).Browser;

            Assert.False(File.Exists(file));
            Assert.Equal("https://lobr.creaction-network.com/serverlist/s7", browser.Address);
            var cookies = Cef.GetGlobalCookieManager().VisitAllCookiesAsync().Result;
            Assert.Contains(cookies, c => c.Name == "sid" && c.Value == "abc" && c.Secure && c.HttpOnly && c.Path == "/");
            Assert.Contains(cookies, c => c.Name == "oas" && c.Domain == "www.oasgames.com" && c.Path == "/");
        }

        [Fact]
        public void InstallCertificatePutsTheCaInTheTrustedRoots()
        {
            Ui.EnsureProxyCa();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Ui.RepoRoot, "stubs") + Path.PathSeparator + path);
            try
            {
                Run("Main", new object[] { new[] { "--install-certificate" } });
                Assert.True(CachingProxyCertificate.IsRootCertificateTrusted());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void SweepRemovesOnlyFoldersOfEndedProcesses()
        {
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string[] kept = { "cache-pid" + Process.GetCurrentProcess().Id, "cache", "profile-pidx" };
            foreach (string name in kept.Concat(new[] { "cache-pid999999", "profile-pid999999" }))
            {
                Directory.CreateDirectory(Path.Combine(root, name));
            }
            Run("SweepStalePrivateCefDirectories", root);
            Assert.Equal(kept.OrderBy(n => n), Directory.GetDirectories(root).Select(Path.GetFileName).OrderBy(n => n));
            Directory.Delete(root, true);
        }
    }
}
