using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace LegendOnlineClient.Tests
{
    // One class: the tests share the static certificate state and HttpClient.DefaultProxy, so they run one at a time.
    public class CachingProxyTests
    {
        // Never the user's real data: AppPaths (ApplicationData = $XDG_CONFIG_HOME) is first read after this.
        static CachingProxyTests() =>
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory().FullName);

        private static X509Certificate2 Root => CachingProxyCertificate.GetOrCreateRootCertificate();

        private static void ForgetRoot() =>
            typeof(CachingProxyCertificate).GetField("rootCertificate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        private static bool HasNameConstraints(X509Certificate2 c) => c.Extensions["2.5.29.30"] != null;

        [Fact]
        public void RootCarriesNameConstraintsIsReloadedFromDiskAndReplacedWhenOld()
        {
            string thumbprint = Root.Thumbprint;
            Assert.True(HasNameConstraints(Root));
            ForgetRoot();
            Assert.Equal(thumbprint, Root.Thumbprint);

            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=Old CA", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using var old = request.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllBytes(Path.Combine(AppPaths.UserDataDir, "proxy-ca.pfx"), old.Export(X509ContentType.Pfx));
            }
            ForgetRoot();
            Assert.NotEqual(thumbprint, Root.Thumbprint);
            Assert.True(HasNameConstraints(Root));
        }

        [Fact]
        public void LeafIsIssuedByTheRootForItsHostReusedAndMadeAnewWhenDiscarded()
        {
            const string host = "leaf.oasgames.com";
            var leaf = CachingProxyCertificate.GetOrCreateLeafCertificate(host);
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(Root);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            Assert.True(chain.Build(leaf));
            Assert.Equal(host, leaf.GetNameInfo(X509NameType.DnsName, false));
            Assert.Same(leaf, CachingProxyCertificate.GetOrCreateLeafCertificate(host));

            CachingProxyCertificate.DiscardLeafCertificate(host);
            Assert.NotSame(leaf, CachingProxyCertificate.GetOrCreateLeafCertificate(host));
        }

        [Fact]
        public async Task ConnectToInterceptedHostPresentsItsLeaf()
        {
            const string host = "lobr.creaction-network.com";
            var proxy = new CachingProxy();
            proxy.Start();
            try
            {
                using var client = await Connect(proxy.Port, host + ":443");
                X509Certificate2 presented = null;
                using var ssl = new SslStream(client.GetStream(), false, (s, cert, ch, err) =>
                {
                    presented = new X509Certificate2(cert);
                    return true;
                });
                await ssl.AuthenticateAsClientAsync(host).WaitAsync(TimeSpan.FromSeconds(20));
                Assert.Equal(CachingProxyCertificate.GetOrCreateLeafCertificate(host).Thumbprint, presented.Thumbprint);
                Assert.Equal(Root.Subject, presented.Issuer);
            }
            finally
            {
                proxy.Stop();
            }
        }

        [Fact]
        public async Task ConnectToOtherHostIsTunneled()
        {
            var echo = new TcpListener(IPAddress.Loopback, 0);
            echo.Start();
            _ = Task.Run(async () =>
            {
                using var c = await echo.AcceptTcpClientAsync();
                await c.GetStream().CopyToAsync(c.GetStream());
            });
            var proxy = new CachingProxy();
            proxy.Start();
            try
            {
                using var client = await Connect(proxy.Port, "127.0.0.1:" + ((IPEndPoint)echo.LocalEndpoint).Port);
                await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes("ping"));
                var buffer = new byte[4];
                await client.GetStream().ReadExactlyAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("ping", Encoding.ASCII.GetString(buffer));
            }
            finally
            {
                proxy.Stop();
                echo.Stop();
            }
        }

        [Fact]
        public async Task AssetIsAnsweredFromDiskWhileAPageAndAPostAreNotKept()
        {
            // The upstream stands as the machine's proxy: it receives the absolute-form requests.
            var upstream = new TcpListener(IPAddress.Loopback, 0);
            upstream.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    using var c = await upstream.AcceptTcpClientAsync();
                    var reader = new StreamReader(c.GetStream());
                    string target = reader.ReadLine().Split(' ')[1];
                    int length = 0;
                    for (string line; (line = reader.ReadLine()) != ""; )
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15));
                    reader.ReadBlock(new char[length], 0, length);
                    string body = "from server " + target;
                    await c.GetStream().WriteAsync(Encoding.ASCII.GetBytes(
                        $"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                }
            });
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)upstream.LocalEndpoint).Port);
            var proxy = new CachingProxy();
            proxy.Start();
            try
            {
                using var browser = new HttpClient(new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:" + proxy.Port) })
                {
                    Timeout = TimeSpan.FromSeconds(20)
                };
                string site = "http://lobr.creaction-network.com/" + Guid.NewGuid().ToString("N");
                Func<Task<HttpResponseMessage>>[] requests =
                {
                    () => browser.GetAsync(site + "/ui.png"),
                    () => browser.GetAsync(site + "/index.html"),
                    () => browser.PostAsync(site + "/save.png", new StringContent("a=1"))
                };
                foreach (var send in requests)
                    Assert.Equal(HttpStatusCode.OK, (await send()).StatusCode);

                upstream.Stop();
                var asset = await requests[0]();
                Assert.Equal("from server " + site + "/ui.png", await asset.Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.BadGateway, (await requests[1]()).StatusCode);
                Assert.Equal(HttpStatusCode.BadGateway, (await requests[2]()).StatusCode);
            }
            finally
            {
                proxy.Stop();
                upstream.Stop();
            }
        }

        private static async Task<TcpClient> Connect(int proxyPort, string target)
        {
            var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, proxyPort);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes("CONNECT " + target + " HTTP/1.1\r\nHost: " + target + "\r\n\r\n"));
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                await stream.ReadExactlyAsync(one).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
                head.Append((char)one[0]);
            }
            Assert.StartsWith("HTTP/1.1 200", head.ToString());
            return client;
        }
    }
}
