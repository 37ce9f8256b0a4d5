/*
 * Listens on loopback, on a port picked by the OS, and serves each connection on its own
 * background thread. A CONNECT to another host becomes a raw byte tunnel. A CONNECT to an
 * intercepted host is answered as a TLS server with a per-host leaf certificate, and the decrypted
 * requests then run through the same ServeRequests loop as plain HTTP. Cacheable GETs are answered
 * from disk when a file exists. Other requests go upstream through one shared HttpClient, and 200
 * answers to cacheable GETs are stored as the exact bytes sent. Start sets Port; Stop ends the
 * accept loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LegendOnlineClient
{
    // Proxy local na frente do Chromium. Os domínios do jogo são interceptados (TLS com a folha de
    // CachingProxyCertificate) e os assets estáticos ficam em disco; todo o resto passa direto.
    internal sealed class CachingProxy
    {
        /// <summary>
        /// IsIntercepted matches the exact host or any subdomain: with an entry "x.com",
        /// "a.b.x.com" matches, but "notx.com" does not, because the suffix tested is ".x.com".
        /// </summary>
        private static readonly string[] InterceptedDomains = { "creaction-network.com", "oasgames.com" };

        // Same entries as CefMainForm.CacheableAssetExtensions.
        private static readonly string[] CacheableAssetExtensions =
        {
            ".png", ".jpg", ".jpeg", ".gif", ".webp", ".swf", ".bswf",
            ".mp3", ".ogg", ".wav", ".m4a", ".flv",
            ".woff", ".woff2", ".ttf", ".eot"
        };

        // Hop-by-hop headers are never relayed; Content-Length is re-framed and Host comes from the URL.
        private static readonly HashSet<string> SkippedHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Connection", "Proxy-Connection", "Keep-Alive", "Transfer-Encoding", "TE", "Trailer", "Upgrade",
            "Proxy-Authorization", "Proxy-Authenticate", "Content-Length", "Host"
        };

        /// <summary>
        /// Sent before tunnelling and before the TLS handshake; the browser starts its TLS or sends
        /// its request right after it.
        /// </summary>
        private const string ConnectionEstablished = "HTTP/1.1 200 Connection Established\r\n\r\n";
        private const string BadGateway = "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\nConnection: close\r\n\r\n";
        /// <summary>
        /// Code page 28591 is ISO-8859-1, which maps bytes 0–255 one to one onto chars, so headers
        /// written with it round-trip with what ReadLine builds.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        private static readonly string CacheDir = Path.Combine(AppPaths.UserDataDir, "proxy-cache");

        // Default handler: upstream requests use the machine's default proxy setting and normal TLS validation.
        private readonly HttpClient httpClient = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        /// <summary>
        /// volatile because Start replaces it on the caller's thread while AcceptLoop compares it
        /// on the proxy thread.
        /// </summary>
        private volatile TcpListener listener;
        private volatile bool stopping;

        public int Port { get; private set; }

        public void Start()
        {
            Directory.CreateDirectory(CacheDir);
            stopping = false;
            // Port 0 lets the OS choose a free port, and binding to loopback keeps the proxy
            // reachable only from this machine.
            listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is passed as thread state so each loop knows which listener it serves;
            // once a later Start replaces the field, the old loop leaves after its pending accept
            // returns.
            new Thread(AcceptLoop) { IsBackground = true, Name = "CachingProxy" }.Start(listener);
        }

        public void Stop()
        {
            stopping = true;
            // Closing the listener makes the blocking AcceptTcpClient throw; with stopping set,
            // the loop then exits.
            listener?.Stop();
        }

        internal static bool IsIntercepted(string host) =>
            InterceptedDomains.Any(d => host.Equals(d, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase));

        private void AcceptLoop(object state)
        {
            var server = (TcpListener)state;
            while (!stopping && server == listener)
            {
                try
                {
                    TcpClient client = server.AcceptTcpClient();
                    // One thread per connection because every connection is served with blocking
                    // reads and writes until it closes.
                    new Thread(() => HandleConnection(client)) { IsBackground = true }.Start();
                }
                catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException || ex is InvalidOperationException)
                {
                    // Stop(), or a Start() since, ends the loop; otherwise only this accept failed.
                }
            }
        }

        private void HandleConnection(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    RequestHead head = ReadHead(stream);
                    // head is null when the client closes before sending a line; ServeRequests
                    // then returns at once.
                    if (head?.Method == "CONNECT")
                        HandleConnect(stream, head.Target);
                    else
                        ServeRequests(stream, head, null);
                }
                catch (Exception)
                {
                    // One failing connection (browser gone, bad request, no leaf under Mono) only closes itself.
                }
            }
        }

        private void HandleConnect(Stream stream, string target)
        {
            int colon = target.LastIndexOf(':');
            // Splits on the last colon so bracketed IPv6 targets keep their inner colons:
            // "[::1]:8443" gives host "::1" and port 8443, and a target with no colon gets port
            // 443.
            string host = (colon > 0 ? target.Substring(0, colon) : target).Trim('[', ']');
            int port = colon > 0 ? int.Parse(target.Substring(colon + 1)) : 443;
            if (!IsIntercepted(host))
            {
                Tunnel(stream, host, port);
                return;
            }

            WriteText(stream, ConnectionEstablished);
            using (var ssl = new SslStream(stream, false))
            {
                try
                {
                    // Each intercepted hostname gets its own leaf; if the handshake fails, the
                    // leaf stored for that host is discarded and the error is rethrown, which
                    // closes the connection in HandleConnection.
                    ssl.AuthenticateAsServer(CachingProxyCertificate.GetOrCreateLeafCertificate(host));
                }
                catch (Exception)
                {
                    CachingProxyCertificate.DiscardLeafCertificate(host);
                    throw;
                }
                ServeRequests(ssl, ReadHead(ssl), "https://" + host + (port == 443 ? "" : ":" + port));
            }
        }

        private static void Tunnel(Stream browser, string host, int port)
        {
            using (var upstream = new TcpClient(host, port))
            {
                WriteText(browser, ConnectionEstablished);
                Stream server = upstream.GetStream();
                // Copies both ways and returns as soon as either direction ends; the using block
                // then closes the upstream socket, and HandleConnection closes the browser side.
                Task.WaitAny(browser.CopyToAsync(server), server.CopyToAsync(browser));
            }
        }

        // HTTP/1.1 requests one after another on the same connection. origin is null for plain http.
        private void ServeRequests(Stream stream, RequestHead head, string origin)
        {
            while (head != null)
            {
                byte[] body = ReadBody(stream, head);
                // A path-only target is made absolute with the TLS origin, or with the Host header
                // for plain HTTP; an absolute-form target is used as it is.
                var uri = new Uri(head.Target.StartsWith("/") ? (origin ?? "http://" + head.Header("Host")) + head.Target : head.Target);

                // The extension is tested on AbsolutePath, which excludes the query, so
                // "/a.png?v=2" qualifies, while the cache key hashes the full URL including the
                // query.
                bool cacheable = head.Method == "GET" && IsIntercepted(uri.Host)
                    && CacheableAssetExtensions.Any(e => uri.AbsolutePath.EndsWith(e, StringComparison.OrdinalIgnoreCase));
                string cachePath = cacheable ? CachePath(uri) : null;

                if (cachePath != null && File.Exists(cachePath))
                {
                    byte[] cached = File.ReadAllBytes(cachePath);
                    // The cached file already holds the status line, headers and body, so it is
                    // written raw and nothing goes upstream.
                    stream.Write(cached, 0, cached.Length);
                }
                else if (!Forward(stream, head, body, uri, cachePath))
                {
                    return;
                }

                string connection = head.Header("Connection") ?? head.Header("Proxy-Connection") ?? "";
                // HTTP/1.0 or a close token ends the loop after this answer; otherwise the next
                // request head is read from the same stream.
                bool close = head.Version == "HTTP/1.0" || connection.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0;
                head = close ? null : ReadHead(stream);
            }
        }

        // Sends the request to the server and relays the answer; false when the server could not be reached.
        private bool Forward(Stream stream, RequestHead head, byte[] body, Uri uri, string cachePath)
        {
            // Without Content-Length or chunked framing the body is null, so the request has no
            // Content and content headers such as Content-Type are dropped.
            var request = new HttpRequestMessage(new HttpMethod(head.Method), uri)
            {
                Content = body == null ? null : new ByteArrayContent(body)
            };
            foreach (var header in head.Headers)
            {
                // Headers the request collection refuses, such as Content-Type, are tried on the
                // content instead.
                if (!SkippedHeaders.Contains(header.Key) && !request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            HttpResponseMessage response;
            try
            {
                // Redirects come back to the browser as 3xx answers because the handler does not
                // follow them.
                response = httpClient.SendAsync(request).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
            {
                // Writes a 502 that carries Connection: close and returns false, which makes
                // ServeRequests stop serving this connection.
                WriteText(stream, BadGateway);
                return false;
            }

            using (response)
            {
                byte[] content = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                int status = (int)response.StatusCode;
                // Only 200 answers are stored, and for those Set-Cookie is left out of both the
                // browser's copy and the stored bytes, so a cached replay never sets a cookie.
                bool keep = cachePath != null && status == 200;
                // HEAD, 204 and 304 answers carry no body, so neither content nor Content-Length
                // is written for them.
                bool noBody = head.Method == "HEAD" || status == 204 || status == 304;
                var text = new StringBuilder("HTTP/1.1 " + status + " " + response.ReasonPhrase + "\r\n");
                foreach (var header in response.Headers.Concat(response.Content.Headers))
                {
                    if (SkippedHeaders.Contains(header.Key) || (keep && header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase)))
                        continue;
                    foreach (string value in header.Value)
                        text.Append(header.Key).Append(": ").Append(value).Append("\r\n");
                }
                // The body is fully buffered and framed again with its real size, replacing any
                // chunked framing skipped above; e.g. a 1234-byte body gets "Content-Length:
                // 1234".
                text.Append(noBody ? "\r\n" : "Content-Length: " + content.Length + "\r\n\r\n");

                byte[] headBytes = Latin1.GetBytes(text.ToString());
                byte[] message = new byte[headBytes.Length + (noBody ? 0 : content.Length)];
                Buffer.BlockCopy(headBytes, 0, message, 0, headBytes.Length);
                // The count is the space left after the head, which is zero when noBody is set, so
                // no body bytes are copied then.
                Buffer.BlockCopy(content, 0, message, headBytes.Length, message.Length - headBytes.Length);
                stream.Write(message, 0, message.Length);
                if (keep)
                    StoreInCache(cachePath, message);
            }
            return true;
        }

        // Kept exactly as sent to the browser, under the SHA-256 of the full URL; written to a temporary file first.
        private static string CachePath(Uri uri)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(uri.AbsoluteUri));
                return Path.Combine(CacheDir, BitConverter.ToString(hash).Replace("-", ""));
            }
        }

        private static void StoreInCache(string cachePath, byte[] message)
        {
            // A unique temporary name keeps concurrent stores from writing the same file, and Move
            // only publishes complete files, so a reader never finds a partial entry.
            string temp = cachePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllBytes(temp, message);
                File.Move(temp, cachePath);
            }
            catch (IOException)
            {
                File.Delete(temp); // another request stored it first, or the disk is full
            }
        }

        private static RequestHead ReadHead(Stream stream)
        {
            string requestLine = ReadLine(stream);
            if (string.IsNullOrEmpty(requestLine))
                return null;
            // A request line needs three space-separated parts; a shorter one throws here, and
            // HandleConnection's catch then closes the connection.
            string[] parts = requestLine.Split(' ');
            var head = new RequestHead { Method = parts[0], Target = parts[1], Version = parts[2] };
            string line;
            while (!string.IsNullOrEmpty(line = ReadLine(stream)))
            {
                int colon = line.IndexOf(':');
                // Lines without a colon, or starting with one, are ignored; repeated header names
                // are all kept in order.
                if (colon > 0)
                    head.Headers.Add(new KeyValuePair<string, string>(line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim()));
            }
            return head;
        }

        private static byte[] ReadBody(Stream stream, RequestHead head)
        {
            if ((head.Header("Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var body = new MemoryStream();
                int size;
                // Each size is hex with any ";extension" cut off; e.g. "1a;x" reads 26 bytes and
                // then the line ending after them, and size 0 ends the body.
                while ((size = Convert.ToInt32(ReadLine(stream).Split(';')[0].Trim(), 16)) > 0)
                {
                    body.Write(ReadFully(stream, size), 0, size);
                    ReadLine(stream);
                }
                while (!string.IsNullOrEmpty(ReadLine(stream))) { } // trailers are dropped
                return body.ToArray();
            }
            string length = head.Header("Content-Length");
            // With no Content-Length and no chunking the body is null, as for most GETs.
            return length == null ? null : ReadFully(stream, int.Parse(length));
        }

        // Byte by byte, so nothing after the line is taken from the stream. null at end of stream.
        private static string ReadLine(Stream stream)
        {
            var line = new StringBuilder();
            int b;
            // Stops at LF and drops every CR, so both CRLF and bare LF line endings work.
            while ((b = stream.ReadByte()) != '\n')
            {
                if (b < 0)
                    return line.Length == 0 ? null : line.ToString();
                if (b != '\r')
                    line.Append((char)b); // Latin-1
            }
            return line.ToString();
        }

        private static byte[] ReadFully(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
            {
                // Stream.Read may return fewer bytes than asked, hence the loop; a 0 return means
                // the peer closed before the whole count arrived.
                if ((n = stream.Read(buffer, read, count - read)) == 0)
                    throw new EndOfStreamException();
            }
            return buffer;
        }

        private static void WriteText(Stream stream, string text)
        {
            byte[] bytes = Latin1.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        private sealed class RequestHead
        {
            public string Method, Target, Version;
            public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();

            /// <summary>
            /// Takes the first case-insensitive match; a missing header gives null, because the
            /// default pair has a null Value.
            /// </summary>
            public string Header(string name) =>
                Headers.FirstOrDefault(h => h.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }
    }
}
