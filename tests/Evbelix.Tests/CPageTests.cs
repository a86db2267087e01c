/*
 * Covers two page loaders against a LocalServer: the obsolete zaltetro.Network.CPage wrapper and
 * update.CPage. For each one the tests check loading, the events it raises, and how POST bodies
 * are escaped. For update.CPage they also check how GetAllLinks resolves relative links and
 * filters them by domain. The two classes produce different POST bodies, so the expected strings
 * differ between the wrapper tests and the update.CPage tests.
 */
using System;
using System.Collections;
using Evbelix.Kernel;
using update;
using Xunit;

namespace Evbelix.Tests
{
#pragma warning disable 618 // zaltetro.Network.CPage помечен как устаревший
    public class CPageTests
    {
        [Fact]
        public void Wrapper_Load_ReturnsPageAndForwardsProgress()
        {
            using (var server = new LocalServer())
            {
                var page = new zaltetro.Network.CPage(server.Url("/"), AppConfig.cfgUpdateUserAgent, null, null);
                int progressEvents = 0;
                // The handler asserts that the sender is the wrapper object itself, so progress
                // events must be re-raised with the wrapper as sender.
                page.ContentsProgressChanged += (s, e) => { Assert.Same(page, s); progressEvents++; };

                Assert.Equal(CustomError.None, page.Load(true));
                Assert.Equal("ok", page.Contents);
                // Even a two-byte body must produce at least one progress event.
                Assert.True(progressEvents > 0);
            }
        }

        [Fact]
        public void Wrapper_PostAndLoad_SendsEscapedBody()
        {
            using (var server = new LocalServer())
            {
                var page = new zaltetro.Network.CPage(server.Url("/"), AppConfig.cfgUpdateUserAgent, null, null);

                // Spaces are escaped as %20, not as '+'.
                Assert.Equal(CustomError.None, page.PostAndLoad(new Hashtable { { "q", "a b" } }, true));
                Assert.Equal("q=a%20b", server.Body);

                // The key is escaped as well: "&" becomes %26 and "=" becomes %3D, so a key cannot
                // split the body into extra pairs.
                Assert.Equal(CustomError.None, page.PostAndLoad(new Hashtable { { "a b&c=", "d" } }, true));
                Assert.Equal("a%20b%26c%3D=d", server.Body);
            }
        }

        [Fact]
        public void OldVersion_Load_FiresEvents()
        {
            using (var server = new LocalServer())
            {
                // This constructor's last argument is an empty string here, where the wrapper
                // tests pass null.
                var page = new update.CPage(server.Url("/"), AppConfig.cfgUpdateUserAgent, null, "");
                bool loaded = false;
                page.PageLoadedSuccessfully += (s, e) => loaded = true;

                Assert.Equal(CustomError.None, page.Load(true, false));
                Assert.True(loaded);
                Assert.Equal("ok", page.Contents);
            }

            // FreePort returns a port with no listener, so the connection is refused. Load then
            // returns ConnectFailed and raises PageLoadFailed instead of PageLoadSuccessfully.
            var failing = new update.CPage(new Uri("http://127.0.0.1:" + LocalServer.FreePort() + "/"), AppConfig.cfgUpdateUserAgent, null, "");
            bool failed = false;
            failing.PageLoadFailed += (s, e) => failed = true;

            Assert.Equal(CustomError.ConnectFailed, failing.Load(true, false));
            Assert.True(failed);
        }

        [Fact]
        public void OldVersion_PostAndLoad_SendsBody()
        {
            using (var server = new LocalServer())
            {
                var page = new update.CPage(server.Url("/"), AppConfig.cfgUpdateUserAgent, null, "");

                Assert.Equal(CustomError.None, page.PostAndLoad(new Hashtable { { "q", "a b" } }, false, false));
                Assert.Equal("POST", server.Method);
                // update.CPage puts '&' before every pair, so a single field gives "&q=a%20b",
                // while the wrapper gives "q=a%20b".
                Assert.Equal("&q=a%20b", server.Body);

                Assert.Equal(CustomError.None, page.PostAndLoad(new Hashtable { { "a b&c=", "d" } }, false, false));
                Assert.Equal("&a%20b%26c%3D=d", server.Body);
            }
        }

        [Fact]
        public void OldVersion_GetAllLinks_ResolvesAgainstPagePath()
        {
            using (var server = new LocalServer())
            {
                // The page contains three relative forms: a file name, a subdirectory and a query
                // string alone.
                server.Respond = c => LocalServer.Reply(c, 200, "<a href=\"next.html\">1</a> <a href=\"sub/\">2</a> <a href=\"?p=2\">3</a>");
                var page = new update.CPage(server.Url("/dir/page.html"), AppConfig.cfgUpdateUserAgent, null, "");
                page.Load(false, false);

                // Links resolve against the page's directory. "next.html" under /dir/page.html
                // becomes /dir/next.html, while "?p=2" keeps page.html and only replaces the
                // query.
                Assert.Equal(new[] { "http://127.0.0.1/dir/next.html", "http://127.0.0.1/dir/sub/", "http://127.0.0.1/dir/page.html?p=2" }, page.GetAllLinks(false).ToArray());
            }
        }

        [Fact]
        public void OldVersion_GetAllLinks_CurrentDomainOnly()
        {
            using (var server = new LocalServer())
            {
                server.Respond = c => LocalServer.Reply(c, 200, "<a href=\"/a.html\">1</a> <a href=\"http://www.localhost/b.html\">2</a>"
                    + " <a href=\"http://mylocalhost/c.html\">3</a> <a href=\"http://host/d.html\">4</a>");
                var page = new update.CPage(new Uri("http://localhost:" + server.Port + "/"), AppConfig.cfgUpdateUserAgent, null, "");
                page.Load(false, false);

                Assert.Equal(new[] { "http://localhost/a.html", "http://www.localhost/b.html" }, page.GetAllLinks(true).ToArray());
            }
        }
    }
}
