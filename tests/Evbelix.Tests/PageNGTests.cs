using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Evbelix.Kernel;
using update;
using Xunit;
using zaltetro.Network;

namespace Evbelix.Tests
{
    public class PageNGTests
    {
        /// <summary>
        /// Builds a page with the update user agent and null for both optional arguments, the same
        /// way the Fetch example does.
        /// </summary>
        private static PageNG NewPage()
        {
            return new PageNG(AppConfig.cfgUpdateUserAgent, null, null);
        }

        [Fact]
        public void GET_LoadsPageCodeCookieAndSendsHeaders()
        {
            using (var server = new LocalServer())
            {
                // The Set-Cookie header is expected to show up in SavedCookies after the GET.
                server.Respond = c => { c.Response.AppendHeader("Set-Cookie", "sid=42"); LocalServer.Reply(c, 200, "Привет"); };
                var page = NewPage();

                // Extra headers from the dictionary must reach the server alongside the default
                // User-Agent.
                var status = page.GET(server.Url("/"), Encoding.UTF8, new Dictionary<string, string> { { "X-Test", "yes" } });

                Assert.Equal(CustomError.None, status);
                Assert.Equal("Привет", page.Contents);
                Assert.Equal(HttpStatusCode.OK, page.ResponseHTTPCode);
                Assert.Equal("42", page.SavedCookies["sid"].Value);
                Assert.Equal("yes", server.Headers["X-Test"]);
                Assert.Equal(AppConfig.cfgUpdateUserAgent, server.Headers["User-Agent"]);
            }
        }

        [Fact]
        public void GET_ErrorPaths()
        {
            using (var server = new LocalServer())
            {
                // The reply is routed by RawUrl: /403 and /404 get those codes and every other
                // path gets 200, all with a body over 100 bytes.
                server.Respond = c => LocalServer.Reply(c, c.Request.RawUrl == "/403" ? 403 : c.Request.RawUrl == "/404" ? 404 : 200, "тело ответа " + new string('x', 100));
                // With only one connection allowed, a response left open by an earlier GET would
                // make the next GET wait. TimeoutSeconds of 5 turns such a wait into a failure
                // instead of a hang.
                ServicePointManager.FindServicePoint(server.Url("/")).ConnectionLimit = 1;
                var page = NewPage();
                page.TimeoutSeconds = 5;

                // A 403 is returned as CustomError.Forbidden.
                Assert.Equal(CustomError.Forbidden, page.GET(server.Url("/403")));

                // A 404 still counts as None, and both the code and the body remain available.
                Assert.Equal(CustomError.None, page.GET(server.Url("/404")));
                Assert.Equal(HttpStatusCode.NotFound, page.ResponseHTTPCode);
                Assert.StartsWith("тело ответа", page.Contents);

                // A limit of 10 bytes is smaller than the body, which gives
                // ReadBufferOverflowException. The cast selects the overload with a size and a
                // header dictionary.
                Assert.Equal(CustomError.ReadBufferOverflowException, page.GET(server.Url("/"), 10, (Dictionary<string, string>)null));
                // The next GET must still succeed after the overflow.
                Assert.Equal(CustomError.None, page.GET(server.Url("/")));
            }
            // GET also accepts a string address, and a refused port yields ConnectFailed.
            Assert.Equal(CustomError.ConnectFailed, NewPage().GET("http://127.0.0.1:" + LocalServer.FreePort() + "/"));
        }

        [Fact]
        public void POST_SendsEscapedFormAsXMLHttpRequest()
        {
            using (var server = new LocalServer())
            {
                var page = NewPage();

                // The pairs must appear in dictionary order, and the final true adds the
                // X-Requested-With header.
                var status = page.POST(server.Url("/form"), new Dictionary<string, string> { { "a", "1" }, { "b", "x y" }, { "c&d=e f", "2" } }, Encoding.UTF8, Encoding.UTF8, true);

                Assert.Equal(CustomError.None, status);
                Assert.Equal("POST", server.Method);
                // Keys and values are both escaped, with space as %20, "&" as %26 and "=" as %3D.
                Assert.Equal("a=1&b=x%20y&c%26d%3De%20f=2", server.Body);
                Assert.Equal("XMLHttpRequest", server.Headers["X-Requested-With"]);
                Assert.Equal("ok", page.Contents);
            }
        }

        [Fact]
        public void POST_Forbidden_ThrowsWithStatus()
        {
            using (var server = new LocalServer())
            {
                server.Respond = c => LocalServer.Reply(c, 403, "нельзя");
                var page = NewPage();

                // Unlike GET, POST throws WebException on a 403. Even so, LastStatusOnEvent is set
                // to Forbidden and Contents holds the error body.
                Assert.Throws<WebException>(() => page.POST(server.Url("/"), new Dictionary<string, string> { { "a", "1" } }));
                Assert.Equal(CustomError.Forbidden, page.LastStatusOnEvent);
                Assert.Equal("нельзя", page.Contents);
            }
        }

        [Fact]
        public void POSTMultipart_SendsFormData()
        {
            using (var server = new LocalServer())
            {
                server.Respond = c => LocalServer.Reply(c, 200, "принято");
                var page = NewPage();

                // The server decodes the body as UTF-8, so the Cyrillic value can only match if it
                // was sent as UTF-8.
                var status = page.POSTMultipart(server.Url("/"), new Dictionary<string, string> { { "field", "значение" } }, false, null);

                Assert.Equal(CustomError.None, status);
                Assert.StartsWith("multipart/form-data; boundary=", server.ContentType);
                Assert.Contains("Content-Disposition: form-data; name=\"field\"", server.Body);
                Assert.Contains("значение", server.Body);
                Assert.Equal("принято", page.Contents);
            }
        }

        [Fact]
        public void UploadFiles_SendsValuesAndFile()
        {
            using (var server = new LocalServer())
            {
                var file = new UploadFile { Name = "upload", Filename = "a.txt", ContentType = "text/plain", Stream = new MemoryStream(Encoding.ASCII.GetBytes("file contents")) };

                // The plain values travel in the same request as the file part.
                var status = NewPage().UploadFiles(server.Url("/"), new[] { file }, new NameValueCollection { { "title", "doc" } }, Encoding.UTF8);

                Assert.Equal(CustomError.None, status);
                Assert.Equal("POST", server.Method);
                Assert.Contains("name=\"title\"", server.Body);
                Assert.Contains("doc", server.Body);
                Assert.Contains("name=\"upload\"; filename=\"a.txt\"", server.Body);
                Assert.Contains("Content-Type: text/plain", server.Body);
                Assert.Contains("file contents", server.Body);
            }
        }

        [Fact]
        public async Task GET_ThroughProxy_SendsProxyAuthorization()
        {
            // Port 0 makes the operating system assign a free port for the fake proxy.
            var proxyListener = new TcpListener(IPAddress.Loopback, 0);
            proxyListener.Start();
            string head = "";
            var proxyServer = Task.Run(() =>
            {
                using (var client = proxyListener.AcceptTcpClient())
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    // The loop reads request-head lines up to the first empty line.
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                        head += line + "\n";
                    // The reply is a fixed HTTP 200. Its Content-Length of 2 matches "ok", and
                    // Connection: close ends the exchange.
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\nConnection: close\r\n\r\nok");
                    stream.Write(answer, 0, answer.Length);
                }
            });
            var proxy = new CProxyInfo { Host = "127.0.0.1", Port = ((IPEndPoint)proxyListener.LocalEndpoint).Port, User = "user", Password = "secret" };
            // In this four-argument constructor, the third argument is the proxy.
            var page = new PageNG(AppConfig.cfgUpdateUserAgent, null, proxy, null);

            // The target host is never contacted directly. The whole request goes to the fake
            // proxy.
            var status = page.GET("http://far.example/x");
            proxyListener.Stop();
            // Awaiting the accept task makes sure head is complete before it is asserted.
            await proxyServer;

            Assert.Equal(CustomError.None, status);
            Assert.Equal("ok", page.Contents);
            // A proxied request line carries the absolute address, not just the path.
            Assert.StartsWith("GET http://far.example/x HTTP/1.1\n", head);
            // The expected header is Basic authentication built from the Base64 of "user:secret".
            Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret")), head);
        }

        [Fact]
        public void GET_FromForcedLocalEndPoint()
        {
            using (var server = new LocalServer())
            {
                var page = new PageNG(AppConfig.cfgUpdateUserAgent, null, new IPEndPoint(IPAddress.Parse("127.0.0.2"), 0));

                Assert.Equal(CustomError.None, page.GET("http://localhost:" + server.Port + "/"));
                // The server sees the connection coming from the forced address.
                Assert.Equal(IPAddress.Parse("127.0.0.2"), server.Remote.Address);
            }
        }

        [Fact]
        public void LoadedPage_LinksTextContentsAndSave()
        {
            using (var server = new LocalServer())
            {
                var windows1251 = Encoding.GetEncoding(1251);
                var html = "<p title=\"Привет\">Text &amp; <a href=\"/about\">About</a> <a href='http://other.example/page.html'>Other</a></p>"
                    + "<a href=\"sub/\"></a><a href=\"?p=2\"></a><a href=\"//cdn.example/lib\"></a>";
                // The body is sent as windows-1251 bytes.
                server.Respond = c => LocalServer.Reply(c, 200, html, windows1251);
                var url = server.Url("/dir/page.html");
                var root = server.Url("/").ToString();
                var page = NewPage();
                page.GET(url);

                // With the current-domain flag set, the links to other.example and cdn.example are
                // dropped, and the rest keep their order of appearance.
                Assert.Equal(new[] { root + "about/", root + "dir/sub/", url + "?p=2" }, page.GetAllLinks(url, true, false, true));
                // Without the filter, the scheme-relative "//cdn.example/lib" takes the page's
                // http scheme.
                Assert.Equal(new[] { root + "about/", "http://other.example/page.html", root + "dir/sub/", url + "?p=2", "http://cdn.example/lib/" }, page.GetAllLinks(url, false, false, true));
                // Text inside the title attribute does not appear in InnerText.
                Assert.Equal("Text About Other", page.InnerText);
                // Decoding the stored bytes with windows-1251 gives back the exact source markup.
                Assert.Equal(html, page.GetContents(windows1251));

                // Neither directory exists yet, so SaveBinary must create them.
                var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub", "page.html");
                Assert.True(page.SaveBinary(file));
                File.AppendAllText(file, "старый хвост");
                // The second save comes after extra text was appended, so it must truncate the
                // file. The final file equals the body bytes exactly.
                Assert.True(page.SaveBinary(file));
                Assert.Equal(windows1251.GetBytes(html), File.ReadAllBytes(file));
                // Deleting two levels up removes the unique directory along with "sub" inside it.
                Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(file)), true);
            }
        }

        [Fact]
        public void GetAllLinks_CurrentDomainWithSubdomains()
        {
            using (var server = new LocalServer())
            {
                server.Respond = c => LocalServer.Reply(c, 200, "<a href=\"/a.html\">1</a> <a href=\"http://www.localhost/b.html\">2</a>"
                    + " <a href=\"http://mylocalhost/c.html\">3</a> <a href=\"http://host/d.html\">4</a>");
                var url = new Uri("http://localhost:" + server.Port + "/");
                var page = NewPage();
                page.GET(url);

                Assert.Equal(new[] { url + "a.html", "http://www.localhost/b.html" }, page.GetAllLinks(url, true, true, true));
            }
        }

        [Fact]
        public void ExplainErrorAndDumpError()
        {
            using (var server = new LocalServer())
            {
                // An empty 403 body is enough to set LastStatusOnEvent to Forbidden.
                server.Respond = c => LocalServer.Reply(c, 403, "");
                var url = server.Url("/secret");
                var page = NewPage();
                page.GET(url);

                Assert.Equal("Доступ запрещен (403 - Forbidden)", PageNG.ExplainError(page.LastStatusOnEvent));
                // The dump must include the status, the address and the response code, one
                // labelled item each.
                var dump = page.DumpError(url);
                Assert.Contains("Статус: Forbidden", dump);
                Assert.Contains("Урл: " + url, dump);
                Assert.Contains("Код ответа: Forbidden", dump);
            }
        }
    }
}
