/*
 * Drives ProtocolHttp against HttpTestServer on the loopback address: plain GETs with path
 * encoding and retries, a refused connection, Digest and Basic logins, request headers sent
 * through a proxy, text POSTs and multipart uploads, HTTPS with and without certificate checks,
 * and reading an encryption mark from a JPEG comment segment. xUnit builds a new instance for each
 * test, so the constructor runs ProtocolHttp.Init before every one. The static certificate option
 * is reset in finally blocks so later tests start with both checks off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Lorvolin.Bus.AdminConsole.AcProtocol.Tests
{
    public class ProtocolHttpTests
    {
        public ProtocolHttpTests()
        {
            ProtocolHttp.Init();
        }

        /// <summary>
        /// The password holds a space, so Basic and Digest both have to carry it unchanged.
        /// </summary>
        private static ProtocolHttp Client(int port)
        {
            return new ProtocolHttp(IPAddress.Loopback, port, "admin", "pass word");
        }

        /// <summary>
        /// Lower-case hex of the MD5 of the UTF-8 text, the form Digest hashes are compared in.
        /// </summary>
        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>Answers a request that carries a Digest response for admin / "pass word", else challenges it.</summary>
        private static HttpTestServer.Reply DigestReply(HttpTestServer.Request request)
        {
            string authorization = request.Header("Authorization") ?? "";
            // Collects key=value pairs from the header, quoted or bare, so qop=auth and
            // nonce="n0nce" both become plain values.
            var p = Regex.Matches(authorization, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            // Keys are only looked up once the header starts with "Digest "; any other request
            // falls through to the challenge below.
            if (authorization.StartsWith("Digest ") && p["username"] == "admin" && p["nonce"] == "n0nce")
            {
                // HA1 hashes user, realm and password; HA2 hashes method and uri; the expected
                // response hashes HA1, nonce, nc, cnonce, qop and HA2 joined by colons.
                string ha1 = Md5("admin:cam:pass word");
                string ha2 = Md5(request.Method + ":" + p["uri"]);
                if (p["response"] == Md5(string.Join(":", ha1, p["nonce"], p["nc"], p["cnonce"], p["qop"], ha2)))
                {
                    return new HttpTestServer.Reply(200, "digest ok");
                }
            }
            // The challenge header ends in \r\n because HttpTestServer writes Headers as they are
            // before the blank line.
            return new HttpTestServer.Reply(401, "", "WWW-Authenticate: Digest realm=\"cam\", nonce=\"n0nce\", qop=\"auth\"\r\n");
        }

        [Fact]
        public void HttpGetReturnsTheBodyTheStatusAndRetriesAFailure()
        {
            // Counts requests to /flaky: the first two get 503, the third gets 200 with the body
            // "third".
            int flakyCount = 0;
            using (var server = new HttpTestServer(request =>
                request.Target == "/dir/file%20name.txt" ? new HttpTestServer.Reply(200, "hello")
                : request.Target == "/flaky" ? new HttpTestServer.Reply(++flakyCount < 3 ? 503 : 200, "third")
                : new HttpTestServer.Reply(404, "missing")))
            {
                var http = Client(server.Port);
                int httpState = 0;
                byte[] response = null;
                string result = null, relPathEnc = null;
                // The space in the path goes out as %20, and relPathEnc returns that encoded path,
                // the one the server saw.
                Assert.Equal(200, http.HttpGet("/dir/file name.txt", ref httpState, ref response, ref result, ref relPathEnc));
                Assert.Equal(200, httpState);
                Assert.Equal("hello", Encoding.UTF8.GetString(response));
                Assert.Equal("/dir/file%20name.txt", relPathEnc);
                Assert.Null(server.Requests[0].Header("Authorization"));

                string text = null;
                Assert.Equal(404, http.HttpGet("/nothing", ref httpState, ref text));
                Assert.Equal(404, httpState);

                // With the default retry setting one request is made: count 1, so 503.
                Assert.Equal(503, http.HttpGet("/flaky", ref httpState, ref text));
                http.RetryCnt = 1;
                http.RetryInterval = 100;
                // RetryCnt 1 allows one more try after 100 ms: request 2 gets 503 and its retry,
                // request 3, gets 200, which gives the three requests counted below.
                Assert.Equal(200, http.HttpGet("/flaky", ref httpState, ref text));
                Assert.Equal("third", text);
                Assert.Equal(3, server.Requests.Count(r => r.Target == "/flaky"));
            }
        }

        [Fact]
        public void HttpGetToAClosedPortFailsWithTheShortErrorText()
        {
            // Binding port 0 and stopping at once leaves a port number with nothing listening, so
            // the connection is refused.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            var http = Client(port);
            int httpState = 0;
            string response = null, shortText = null;
            int result = http.HttpGetBasicOutSeg("/", ref httpState, ref response, false, ref shortText);

            Assert.NotEqual(200, result);
            Assert.False(string.IsNullOrEmpty(shortText));
            Assert.True(shortText.Length <= 10, shortText);
        }

        [Fact]
        public void DigestAnswersTheChallengeAndBasicSendsTheHeader()
        {
            using (var server = new HttpTestServer(request => request.Target == "/digest" ? DigestReply(request)
                : new HttpTestServer.Reply(200, request.Header("Authorization") ?? "none")))
            {
                var http = Client(server.Port);
                int httpState = 0;
                string response = null;
                // The server needs its nonce in the response, so HttpGetDigest must take the 401
                // challenge and then repeat the request with the computed hash.
                Assert.Equal(200, http.HttpGetDigest("/digest", ref httpState, ref response, false));
                Assert.Equal("digest ok", response);

                Assert.Equal(200, http.HttpGetBasic("/basic", ref httpState, ref response, false));
                // The /basic handler echoes the Authorization header, so the body is the exact
                // header sent: user and password joined by a colon, in base64.
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:pass word")), response);

                Assert.Equal(200, http.HttpGet("/anonymous", ref httpState, ref response));
                Assert.Equal("none", response);

                var wrong = new ProtocolHttp(IPAddress.Loopback, server.Port, "admin", "wrong");
                // With the wrong password the response hash differs and the challenge comes back
                // again.
                Assert.Equal(401, wrong.HttpGetDigest("/digest", ref httpState, ref response, false));
            }
        }

        [Fact]
        public void RequestHeadersAndProxyAreSent()
        {
            using (var proxy = new HttpTestServer(request => new HttpTestServer.Reply(200, "via proxy")))
            {
                // The .invalid name never resolves, so the request can only succeed through the
                // proxy; the port travels in the host string while the port argument is 0.
                var http = new ProtocolHttp("camera.invalid:8080", 0, "", "");
                http.RequestHeaderAccept = "image/jpeg";
                http.RequestHeaderReferer = "http://console.invalid/";
                http.RequestHeaderAcceptLanguage = "ja";
                http.SetProxy("127.0.0.1", proxy.Port);
                int httpState = 0;
                string response = null;

                Assert.Equal(200, http.HttpGet("/cgi-bin/status", ref httpState, ref response));
                HttpTestServer.Request sent = proxy.Requests.Single();
                // Through a proxy the request line carries the full URL, not just the path.
                Assert.Equal("http://camera.invalid:8080/cgi-bin/status", sent.Target);
                Assert.Equal("image/jpeg", sent.Header("Accept"));
                Assert.Equal("http://console.invalid/", sent.Header("Referer"));
                Assert.Equal("ja", sent.Header("Accept-Language"));
            }
        }

        [Fact]
        public void HttpPostSendsTheTextAndContentType()
        {
            using (var server = new HttpTestServer(request => new HttpTestServer.Reply(200, "posted " + Encoding.UTF8.GetString(request.Body))))
            {
                var http = Client(server.Port);
                int httpState = 0;
                string response = null;
                // The Japanese text checks that the body goes out as UTF-8: the server decodes it
                // as UTF-8 and sends it back the same way.
                Assert.Equal(200, http.HttpPost("/cgi-bin/set", "application/x-www-form-urlencoded", "a=1&b=カメラ", ref httpState, ref response, false));

                Assert.Equal(200, httpState);
                Assert.Equal("posted a=1&b=カメラ", response);
                Assert.Equal("POST", server.Requests[0].Method);
                Assert.Equal("application/x-www-form-urlencoded", server.Requests[0].Header("Content-Type"));
            }
        }

        /// <summary>The parts of a multipart/form-data body: name from Content-Disposition, and the bytes.</summary>
        private static Dictionary<string, byte[]> ParseMultipart(HttpTestServer.Request request)
        {
            // The boundary in the body is the Content-Type's boundary value with "--" in front.
            string boundary = "--" + request.Header("Content-Type").Split(new[] { "boundary=" }, StringSplitOptions.None)[1];
            // Latin-1 keeps one char a byte, so the parts' bytes come back unchanged
            Encoding latin1 = Encoding.GetEncoding("iso-8859-1");
            string body = latin1.GetString(request.Body);
            Assert.EndsWith(boundary + "--\r\n", body);
            var parts = new Dictionary<string, byte[]>();
            // Skip(1) drops the preamble; only pieces starting with Content-Disposition, with or
            // without the CRLF after the boundary, count as parts, which leaves out the closing
            // "--\r\n".
            foreach (string part in body.Split(new[] { boundary }, StringSplitOptions.None).Skip(1).Where(x => x.StartsWith("\r\nContent-Disposition") || x.StartsWith("Content-Disposition")))
            {
                int headEnd = part.IndexOf("\r\n\r\n");
                // Names go back through Latin-1 bytes to UTF-8, so a name such as 名前 comes out as
                // written.
                string name = Encoding.UTF8.GetString(latin1.GetBytes(Regex.Match(part, "name=\"([^\"]*)\"").Groups[1].Value));
                // Content starts after the blank line, at headEnd + 4, and stops 2 short of the
                // end for the CRLF before the next boundary: length - headEnd - 6.
                parts[name] = latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6));
            }
            return parts;
        }

        [Fact]
        public void MultipartUploadsCarryTheFieldAndTheFile()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // The bytes include 0x80, 0xFF and a CR LF pair, so any text conversion or line
            // handling of the file would change them.
            byte[] fileBytes = { 0x00, 0x01, 0x80, 0xFF, 0x0D, 0x0A, 0x42 };
            File.WriteAllBytes(Path.Combine(folder, "fw.bin"), fileBytes);
            // The BinFile part names a file in the folder passed to the upload call, and its bytes
            // arrive as that part; None parts send their value as a field.
            var contents = new ReadOnlyCollection<HttpContent>(new List<HttpContent>
            {
                new HttpContent(ProtocolHttp.ContentType.None, "mode", "update", ProtocolHttp.EncryptType.None),
                new HttpContent(ProtocolHttp.ContentType.BinFile, "file", "fw.bin", ProtocolHttp.EncryptType.None),
                new HttpContent(ProtocolHttp.ContentType.None, "名前", "カメラ", ProtocolHttp.EncryptType.None),
            });
            try
            {
                using (var server = new HttpTestServer(request => new HttpTestServer.Reply(200, "uploaded")))
                {
                    var http = Client(server.Port);
                    int httpState = 0;
                    string response = null;
                    Assert.Equal(200, http.HttpPostOld("/upload", contents, folder, ref httpState, ref response, true, ProtocolHttp.PostType.Farmwear_Update, 2));
                    Assert.Equal("uploaded", response);
                    Dictionary<string, byte[]> parts = ParseMultipart(server.Requests[0]);
                    // HttpPostOld sends only the mode and file parts; the 名前 field appears in the
                    // HttpPostFileDirect upload, which is given UTF-8.
                    Assert.Equal(new[] { "mode", "file" }, parts.Keys);
                    Assert.Equal("update", Encoding.ASCII.GetString(parts["mode"]));
                    Assert.Equal(fileBytes, parts["file"]);

                    Assert.Equal(200, http.HttpPostFileDirect("/upload", contents, folder, ref httpState, ref response, false, ProtocolHttp.PostType.Farmwear_Update, Encoding.UTF8));
                    parts = ParseMultipart(server.Requests[1]);
                    Assert.Equal(fileBytes, parts["file"]);
                    Assert.Equal("カメラ", Encoding.UTF8.GetString(parts["名前"]));
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void HttpsValidatesTheServerCertificateWhenAsked()
        {
            var certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "server.pfx"), "test");
            using (var server = new HttpTestServer(request => new HttpTestServer.Reply(200, "secure"), certificate))
            {
                var http = Client(server.Port);
                int httpState = 0;
                string response = null;
                try
                {
                    // With both checks on the server certificate is refused, and the outcome is
                    // stored under "host:port" in a static table and also on the client.
                    ProtocolHttp.SetCertValidOption(true, true);
                    Assert.NotEqual(200, http.HttpGet("/", ref httpState, ref response, true));
                    var recorded = (CertValidationData)ProtocolHttp.GetCertValidDataTable()["127.0.0.1:" + server.Port];
                    Assert.Equal(28057, recorded.Result);
                    Assert.Equal("CN=AcProtocol Test Server", recorded.ServerSubject);
                    Assert.Same(recorded, http.CertValidData);

                    // With the checks off the same server is accepted; the finally resets the
                    // static option for the tests after this one.
                    ProtocolHttp.SetCertValidOption(false, false);
                    Assert.Equal(200, http.HttpGet("/", ref httpState, ref response, true));
                    Assert.Equal("secure", response);
                }
                finally
                {
                    ProtocolHttp.SetCertValidOption(false, false);
                }
            }

            // A certificate from a trusted CA, but issued for another host name, is refused. Mono's TLS reads
            // trusted roots from this folder, each named by the OpenSSL subject hash of the CA ("eabfb18e").
            string trustFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".mono", "new-certs", "Trust");
            string trustedCa = Path.Combine(trustFolder, "eabfb18e.0");
            var otherHost = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mismatch.pfx"), "test");
            using (var server = new HttpTestServer(request => new HttpTestServer.Reply(200, "secure"), otherHost))
            {
                int httpState = 0;
                string response = null;
                try
                {
                    Directory.CreateDirectory(trustFolder);
                    // The CA is trusted only while its file sits in the folder; the finally
                    // removes it again.
                    File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ca.pem"), trustedCa, true);
                    // With the options true and false, the host name mismatch still ends in the
                    // same refusal code, 28057.
                    ProtocolHttp.SetCertValidOption(true, false);
                    Assert.NotEqual(200, Client(server.Port).HttpGet("/", ref httpState, ref response, true));
                    Assert.Equal(28057, ((CertValidationData)ProtocolHttp.GetCertValidDataTable()["127.0.0.1:" + server.Port]).Result);
                }
                finally
                {
                    ProtocolHttp.SetCertValidOption(false, false);
                    File.Delete(trustedCa);
                }
            }
        }

        [Fact]
        public void JpegFlameAnalysisReadsTheEncryptionMarkOfTheCommentSegment()
        {
            // SOI, COM segment (length 8: "&", 3 bytes, flag at offset 10), EOI
            byte[] encrypted = { 0xFF, 0xD8, 0xFF, 0xFE, 0x00, 0x08, 0x26, 0x00, 0x00, 0x00, 0x01, 0x00, 0xFF, 0xD9 };
            byte[] plain = (byte[])encrypted.Clone();
            // Clearing offset 10, the flag byte, turns the same segment into an unencrypted one.
            plain[10] = 0x00;
            // Port 80 is never contacted; the analysis works only on the bytes given.
            var http = Client(80);

            Assert.True(http.JpegFlameAnalysis(encrypted));
            Assert.Equal((int)ProtocolHttp.eEncryptState.On, http.EncryptState);
            Assert.True(http.JpegFlameAnalysis(plain));
            Assert.Equal((int)ProtocolHttp.eEncryptState.Off, http.EncryptState);

            // no comment segment, or one whose length runs past the data: not analysed
            Assert.False(http.JpegFlameAnalysis(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }));
            // The length 0x0040, 64, runs past the eight bytes after the marker; a failed analysis
            // leaves EncryptState as the last successful call set it, Off.
            Assert.False(http.JpegFlameAnalysis(new byte[] { 0xFF, 0xD8, 0xFF, 0xFE, 0x00, 0x40, 0x26, 0x00, 0x00, 0x00, 0x01, 0x00 }));
            Assert.Equal((int)ProtocolHttp.eEncryptState.Off, http.EncryptState);
        }
    }
}
