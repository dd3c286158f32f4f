/*
 * Tests the HTTP module end to end against a site started by the stubs/site/run script, using
 * plain HTTP requests. Site runs the script, reads its output up to the announced address, and
 * stops it on disposal. SiteFixture shares one site on port 8290, with a temporary event log
 * folder, across the class. Send makes a GET or a form POST without following redirects and
 * returns the status, Location and PINSAFE cookie. The tests feed that cookie back to check logon,
 * cookie validation, renewal, excluded pages, the event log and a disabled filter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;
using com.cydalix.pinsafe;

namespace Security.Tests
{
    /// <summary>The stand-in logon site started by stubs/site/run: nginx, fastcgi-mono-server4, the module.</summary>
    public sealed class Site : IDisposable
    {
        private readonly Process process;

        public Site(int port, string siteDir, string eventLog)
        {
            var info = new ProcessStartInfo("bash", "stubs/site/run") { WorkingDirectory = Helpers.Root, UseShellExecute = false, RedirectStandardOutput = true };
            // The script gets its port, site folder and event log folder through environment
            // variables.
            info.EnvironmentVariables["NO_BUILD"] = "1";
            info.EnvironmentVariables["SITE_PORT"] = port.ToString();
            info.EnvironmentVariables["SITE_DIR"] = siteDir;
            info.EnvironmentVariables["EVENTLOG_DIR"] = eventLog;
            process = Process.Start(info);
            string line;
            // Skips the script's earlier output until a line starts with "site: "; if the output
            // ends first, line is null and the assertion below fails.
            while ((line = process.StandardOutput.ReadLine()) != null && !line.StartsWith("site: "))
            {
            }
            Assert.Equal($"site: http://127.0.0.1:{port}/", line);
            Address = line.Substring(6).TrimEnd('/');
        }

        public string Address { get; }

        public void Dispose()
        {
            // Sends SIGTERM to the script through the kill command, then waits up to 20 seconds
            // for it to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(20000);
        }
    }

    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// TempFile(null) creates a new unique folder but writes no file in it; that folder becomes
        /// the site's event log directory.
        /// </summary>
        public readonly string EventLog = Path.GetDirectoryName(Helpers.TempFile(null));
        public readonly Site Site;

        public SiteFixture()
        {
            Site = new Site(8290, Path.Combine(Helpers.Root, "stubs", "site"), EventLog);
        }

        public void Dispose()
        {
            Site.Dispose();
        }
    }

    /// <summary>Requests through the web host, which runs the module as web.config registers it.</summary>
    public class ModuleTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Must equal the cookie secret the site's web.config gives the module: the renewal test
        /// relies on the site accepting cookies that SiteCookie makes with it.
        /// </summary>
        private const string CookieSecret = "site-cookie-secret";
        private readonly SiteFixture fixture;

        public ModuleTests(SiteFixture fixture)
        {
            this.fixture = fixture;
        }

        private class Reply
        {
            public int Status;
            public string Location, Cookie, Body, SetCookie;
        }

        /// <summary>
        /// Redirects are not followed, so a 302 and its Location can be asserted. A cookie is sent
        /// as PINSAFE=value, and a form turns the request into a urlencoded POST. An error status
        /// makes GetResponse throw a WebException, which fails the test.
        /// </summary>
        private static Reply Send(string url, string cookie = null, string form = null)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.Timeout = 60000;
            if (cookie != null) request.Headers["Cookie"] = "PINSAFE=" + cookie;
            if (form != null)
            {
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                var bytes = Encoding.UTF8.GetBytes(form);
                using (var stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                // The regex stops the value at ';' or ',', so a cookie is picked out even when
                // several are set; Cookie is null when the response sets no PINSAFE cookie.
                var setCookie = Regex.Match(response.Headers["Set-Cookie"] ?? "", "PINSAFE=([^;,]*)");
                return new Reply
                {
                    Status = (int)response.StatusCode,
                    Location = response.Headers["Location"],
                    Cookie = setCookie.Success ? setCookie.Groups[1].Value : null,
                    Body = reader.ReadToEnd(),
                    SetCookie = response.Headers["Set-Cookie"]
                };
            }
        }

        private string Url(string path) => fixture.Site.Address + path;

        /// <summary>
        /// Makes a cookie for alice with the site's secret that expires the given number of seconds
        /// from now; a negative value gives a cookie that has already expired.
        /// </summary>
        private static string SiteCookie(int seconds)
        {
            return new PINsafeClient(new PINsafeSettings(false) { CookieSecret = CookieSecret }).GetCookie("alice", DateTime.Now.AddSeconds(seconds));
        }

        private string EventLogText()
        {
            // Joins every file under the event log folder, so the assertions do not depend on
            // which file an entry went to.
            return string.Concat(Directory.GetFiles(fixture.EventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        [Fact]
        public void ProtectedPageWithoutCookieRedirectsToLogonWithSource()
        {
            var reply = Send(Url("/Default.aspx"));
            Assert.Equal(302, reply.Status);
            // The requested path travels as Source, and after a good logon the user is redirected
            // to it.
            Assert.Equal("/logon.aspx?Source=/Default.aspx", reply.Location);
            Assert.Null(reply.Cookie);
        }

        [Fact]
        public void RightCodeGivesTheCookieThatOpensThePage()
        {
            var reply = Send(Url("/logon.aspx?Source=/Default.aspx"), form: "username=alice&otc=1234");
            Assert.Equal(302, reply.Status);
            Assert.Equal("/Default.aspx", reply.Location);
            // The cookie value ends with the user name.
            Assert.EndsWith("alice", reply.Cookie);

            reply = Send(Url("/Default.aspx"), reply.Cookie);
            Assert.Equal(200, reply.Status);
            Assert.Contains("Protected page", reply.Body);
            // A cookie that was just issued is not reset on the next page request.
            Assert.Null(reply.Cookie);
        }

        [Theory]
        [InlineData("username=alice&otc=9999")]
        [InlineData("username=alice&otc=")]
        [InlineData("username=nobody&otc=1234")]
        public void WrongOrEmptyCodeGivesNoCookieAndGoesBack(string form)
        {
            // A wrong code, an empty code and an unknown user each lead back to the logon page
            // with the same Source and no cookie.
            var reply = Send(Url("/logon.aspx?Source=/Default.aspx"), form: form);
            Assert.Equal(302, reply.Status);
            Assert.Equal("/logon.aspx?Source=/Default.aspx", reply.Location);
            Assert.Null(reply.Cookie);
        }

        [Fact]
        public void ForgedOrExpiredCookieRedirects()
        {
            var cookie = SiteCookie(200);
            // Changing the first character between '0' and '1' keeps the cookie's shape but must
            // fail its check; an expired cookie and one made with another secret must be refused
            // as well.
            var forged = (cookie[0] == '0' ? "1" : "0") + cookie.Substring(1);
            Assert.Equal(302, Send(Url("/Default.aspx"), forged).Status);
            Assert.Equal(302, Send(Url("/Default.aspx"), SiteCookie(-10)).Status);
            var otherSecret = new PINsafeClient(new PINsafeSettings(false) { CookieSecret = "other" }).GetCookie("alice", DateTime.Now.AddSeconds(200));
            Assert.Equal(302, Send(Url("/Default.aspx"), otherSecret).Status);
        }

        [Fact]
        public void CookieNearItsExpiryIsRenewed()
        {
            var reply = Send(Url("/Default.aspx"), SiteCookie(60));
            Assert.Equal(200, reply.Status);
            var client = new PINsafeClient(new PINsafeSettings(false) { CookieSecret = CookieSecret });
            Assert.True(client.CookieValid(reply.Cookie));
            // The renewed cookie's 10 characters at offset 32 must sort after those of a cookie
            // made to expire in 250 seconds, although the cookie that was sent expired in 60.
            Assert.True(string.CompareOrdinal(reply.Cookie.Substring(32, 10), SiteCookie(250).Substring(32, 10)) > 0);
            // It replaces the login cookie: the same domain and path, and an expiry.
            Assert.Contains("domain=127.0.0.1", reply.SetCookie);
            Assert.Contains("path=/", reply.SetCookie);
            Assert.Contains("expires=", reply.SetCookie);
        }

        [Fact]
        public void ExcludedAndLogonPagesAreServedAndTheEventLogHasTheEntries()
        {
            var reply = Send(Url("/public/info.aspx"));
            Assert.Equal(200, reply.Status);
            Assert.Contains("Public page", reply.Body);
            reply = Send(Url("/logon.aspx?Source=/Default.aspx"));
            Assert.Equal(200, reply.Status);
            Assert.Contains("name=\"otc\"", reply.Body);
            // The logoff page is served without a cookie; the last request is made so that the
            // "Authentication required" entry is in the log.
            Assert.Equal(200, Send(Url("/logoff.aspx")).Status);
            Send(Url("/Default.aspx"));

            var log = EventLogText();
            Assert.Contains("Source: PINsafeHttpFilter", log);
            Assert.Contains("Authentication not required for /public/info.aspx", log);
            Assert.Contains("Authentication required for /Default.aspx", log);
        }

        [Fact]
        public void FilterDisabledServesEverythingAndStillUsesTheEventLog()
        {
            // Copies the site's pages into a new folder, with a web.config in which the filter is
            // off and PINsafePort is changed from 18280 to 18291.
            var dir = Path.GetDirectoryName(Helpers.TempFile(null));
            foreach (var file in Directory.GetFiles(Path.Combine(Helpers.Root, "stubs", "site"), "*.aspx")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            var config = File.ReadAllText(Path.Combine(Helpers.Root, "stubs", "site", "web.config"))
                .Replace("\"PINsafeFilterEnabled\" value=\"true\"", "\"PINsafeFilterEnabled\" value=\"false\"")
                .Replace("\"PINsafePort\" value=\"18280\"", "\"PINsafePort\" value=\"18291\"");
            File.WriteAllText(Path.Combine(dir, "web.config"), config);

            // The fixture's site has made the event source already; this second start must use it.
            Send(Url("/public/info.aspx"));
            // The second site, on port 8291, writes to the same event log folder, and after it has
            // stopped that folder must contain its "Filter disabled" entry.
            using (var site = new Site(8291, dir, fixture.EventLog))
            {
                var reply = Send(site.Address + "/Default.aspx");
                Assert.Equal(200, reply.Status);
                Assert.Contains("Protected page", reply.Body);
            }
            Assert.Contains("Filter disabled", EventLogText());
        }
    }
}
