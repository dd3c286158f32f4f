/*
 * Runs PINsafeClient and SwivelClient over the network against two AuthServer instances that share
 * one UserStore. xUnit builds a new ClientTests for each test, so the constructor starts both
 * servers and Dispose stops them around every test. A test can therefore stop a server or change a
 * PIN without affecting the next test. Most tests build a client from default settings and then
 * change those settings between calls; the assertions show each change takes effect on the next
 * call without rebuilding the client. The PINs, passwords and attribute values asserted here are
 * the ones the tests expect users.xml to hold.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Web;
using Stubs;
using Xunit;
using com.cydalix.pinsafe;

namespace Security.Tests
{
    /// <summary>
    /// Both clients against the authentication server stand-in, a primary and a standby on the
    /// ports that tests/App.config names, with fresh users from stubs/AuthServer/users.xml.
    /// </summary>
    [Collection("Library")]
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Uses the same port as the primary server, so the web-mail paths built from it are
        /// answered by the primary.
        /// </summary>
        private const string Owa = "http://127.0.0.1:18180/owa/";
        private readonly AuthServer primary, standby;

        public ClientTests()
        {
            // Both servers get the same store object, so a user known to one is known to the
            // other. The failover test relies on this when it logs in through the standby.
            var store = UserStore.Load(Path.Combine(Helpers.Root, "stubs", "AuthServer", "users.xml"));
            primary = new AuthServer(store, 18180, "pinsafe");
            standby = new AuthServer(store, 18181, "pinsafe");
            // Both servers must be listening before a test body runs, because the clients' default
            // settings name the primary first and the standby second.
            primary.Start();
            standby.Start();
        }

        /// <summary>
        /// Runs after every test, including tests that already stopped one or both servers, so
        /// those servers are stopped a second time here.
        /// </summary>
        public void Dispose()
        {
            primary.Stop();
            standby.Stop();
        }

        /// <summary>
        /// Computed again on each access, so every login gets an expiry ten minutes after that call
        /// rather than after class construction.
        /// </summary>
        private static DateTime Later => DateTime.Now.AddMinutes(10);

        [Fact]
        public void PINsafeClientUserSessionAndCustomRequest()
        {
            var client = new PINsafeClient();
            // The Error and Response text becomes the failure message, which shows why the server
            // refused a user the test expects to exist.
            Assert.True(client.UserExists("alice"), client.Error + client.Response);
            Assert.False(client.UserExists("nobody"));
            Assert.Equal("AGENT_ERROR_NO_USER", client.Error);
            // The session id is 32 lowercase hex characters even when the username carries a
            // backslash domain prefix. An unknown user gets an empty string, not null.
            Assert.Matches("^[0-9a-f]{32}$", client.StartSession(@"DOMAIN\alice"));
            Assert.Equal("", client.StartSession("nobody"));
            // SendRequestXml sends caller-built XML as it stands, so the agent secret has to be
            // written into the body by hand.
            var response = client.SendRequestXml("<SASRequest><action>exists</action><username>bob</username><secret>agent-secret</secret></SASRequest>");
            Assert.Contains("<Result>PASS</Result>", response);
        }

        [Fact]
        public void PINsafeClientLoginGivesACookieOnlyForTheRightCode()
        {
            var client = new PINsafeClient();
            // An empty password with the right code gives a cookie, but a non-empty wrong password
            // is refused even with the right code.
            var cookie = client.Login("alice", "", "1234", Later);
            Assert.True(client.CookieValid(cookie));
            Assert.Null(client.Login("alice", "", "9999", Later));
            Assert.Null(client.Login("alice", "wrong", "1234", Later));
            Assert.Null(client.Login("nobody", "", "1234", Later));
        }

        [Fact]
        public void PINsafeClientChangesThePinWithItsWarning()
        {
            var client = new PINsafeClient();
            // The wrong old PIN is tried first so that bob's PIN is still 5678 for the change that
            // must succeed.
            Assert.False(client.ChangePin("bob", "", "", "0000", "1111"));
            Assert.True(client.ChangePin("bob", "", "", "5678", "1111"));
            // After a successful change, the warning list holds exactly one entry: the
            // PIN_EXPIRES_SOON constant.
            Assert.Equal(new[] { SwivelClient.PIN_EXPIRES_SOON }, client.Warnings);
            Assert.NotNull(client.Login("bob", "", "1111", Later));
            Assert.Null(client.Login("bob", "", "5678", Later));
        }

        [Fact]
        public void PINsafeClientImages()
        {
            var client = new PINsafeClient();
            // A picture for a real session or a known user is wider than one pixel. A failure
            // gives a 1-pixel-wide image rather than null.
            var image = client.GetImage(client.StartSession("alice"), null, out var status);
            Assert.Equal(200, status);
            Assert.True(image.Width > 1);
            image = client.GetMessage(null, "alice", out status);
            Assert.Equal(200, status);
            Assert.True(image.Width > 1);
            image = client.GetImage(null, null, out status);
            Assert.Equal(1, image.Width);
            // For an unknown username, PINsafeClient reports 404 together with the blank image.
            Assert.Equal(1, client.GetImage(null, "nobody", out status).Width);
            Assert.Equal(404, status);
            var settings = new PINsafeSettings { ShowBlankImageForUnknownUser = true };
            Assert.Equal(1, new PINsafeClient(settings).GetImage(null, "nobody", out status).Width);
        }

        [Fact]
        public void PINsafeClientWrongSecretAndServerDown()
        {
            // The client keeps this settings object, so the later changes to Secret and
            // AllowNonPINsafeUsers apply to the same client.
            var settings = new PINsafeSettings { Secret = "wrong" };
            var client = new PINsafeClient(settings);
            Assert.False(client.UserExists("alice"));
            Assert.Equal("AGENT_ERROR_BAD_SECRET", client.Error);
            Assert.Null(client.Login("alice", "", "1234", Later));
            settings.AllowNonPINsafeUsers = true;
            // Even with non-PINsafe users allowed, a user the server cannot confirm is refused
            // when the code is empty.
            Assert.Null(client.Login("alice", "", "", Later));

            settings.Secret = "agent-secret";
            Assert.NotNull(client.Login("stranger", "", "", Later));
            // Only the primary is stopped while the standby keeps running. PINsafeClient still
            // fails here, so this test expects no failover from it.
            primary.Stop();
            Assert.False(client.UserExists("alice"));
            Assert.False(string.IsNullOrEmpty(client.Error));
            Assert.Null(client.Login("alice", "", "", Later));
        }

        [Fact]
        public void AcceptSelfSignedLeavesTheProcessCertificateCheckAlone()
        {
            // The callback is cleared first so the final assertion can tell whether any client
            // call installed one.
            ServicePointManager.ServerCertificateValidationCallback = null;
            var old = new PINsafeClient(new PINsafeSettings { AcceptSelfSigned = true });
            Assert.True(old.UserExists("alice"));
            old.GetImage(null, "alice", out _);
            var client = new SwivelClient(new SwivelSettings { AcceptSelfSigned = true });
            Assert.True(client.UserExists(new SwivelRequest(), "alice"));
            client.GetPinpadImageForUsername("alice", "1", out _);
            // All request paths, including images, pinpad and web-mail session, are exercised with
            // AcceptSelfSigned on. The process-wide callback must still be null afterwards.
            client.InitialiseOutlookSession(Owa + "auth/logon.aspx", "test-agent", out _);
            Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
        }

        [Fact]
        public void SwivelClientUsersAndAttributes()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            Assert.True(client.UserExists(request, "alice"));
            Assert.False(client.UserExists(request, "nobody"));
            Assert.Equal("AGENT_ERROR_NO_USER", request.Error);
            // UserExistsByAttribute returns the name of the attribute that matched. A null list
            // still finds the email attribute, and no match gives an empty string.
            Assert.Equal("email", client.UserExistsByAttribute(request, "alice@example.com", null));
            Assert.Equal("altusername", client.UserExistsByAttribute(request, "ally", new List<string> { "email", "altusername" }));
            Assert.Equal("", client.UserExistsByAttribute(request, "nobody@example.com", client.Settings.UserAttributes));
            // GetUsernameByAttribute matches only within the named attribute. "ally" is an
            // altusername value, so searching email for it gives an empty string.
            Assert.Equal("alice", client.GetUsernameByAttribute(request, "altusername", "ally"));
            Assert.Equal("", client.GetUsernameByAttribute(request, "email", "ally"));
        }

        [Fact]
        public void SwivelClientStartsSessionsByUsernameOrAttribute()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            Assert.Matches("^[0-9a-f]{32}$", client.StartSession(request, "alice"));
            // An attribute value is not accepted as a username until EnableMultipleUsernames is
            // turned on.
            Assert.Equal("", client.StartSession(request, "ally"));
            client.Settings.EnableMultipleUsernames = true;
            Assert.Matches("^[0-9a-f]{32}$", client.StartSession(request, "ally"));
            Assert.Equal("", client.StartSession(request, "nobody"));
        }

        [Fact]
        public void SwivelClientLoginsAndPasswordCheck()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            // The out parameter gives the username the cookie was issued to.
            Assert.True(client.CookieValid(client.Login(request, "alice", "alicepw", "1234", Later), out var user));
            Assert.Equal("alice", user);
            Assert.Null(client.Login(request, "alice", "", "4321", Later));
            Assert.Equal("AGENT_ERROR_BAD_OTC", request.Error);
            Assert.Null(client.Login(request, "alice", "wrong", "1234", Later));
            Assert.True(client.CheckPassword(request, "alice", "alicepw"));
            Assert.False(client.CheckPassword(request, "alice", "bobpw"));
            // LoginByAttribute succeeds only when the value belongs to the named attribute. Naming
            // altusername for an email value gives null.
            Assert.True(client.CookieValid(client.LoginByAttribute(request, "alice@example.com", "email", "", "1234", Later)));
            Assert.Null(client.LoginByAttribute(request, "alice@example.com", "altusername", "", "1234", Later));

            client.Settings.AllowNonPINsafeUsers = true;
            Assert.NotNull(client.Login(request, "stranger", "", "", Later));
            // AllowNonPINsafeUsers lets an unknown user in with no code, but a user the server
            // knows still needs the right code.
            Assert.Null(client.Login(request, "alice", "", "", Later));
        }

        [Fact]
        public void SwivelClientChangesThePinWithItsWarning()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            // This ChangePin also replaces the password: bobpw becomes newpw. Afterwards only the
            // new password and new PIN log in.
            Assert.False(client.ChangePin(request, "bob", "bobpw", "newpw", "0000", "9999"));
            Assert.True(client.ChangePin(request, "bob", "bobpw", "newpw", "5678", "9999"));
            Assert.Equal(new[] { SwivelClient.PIN_EXPIRES_SOON }, request.Warnings);
            Assert.NotNull(client.Login(request, "bob", "newpw", "9999", Later));
            // The same request object is reused, and the earlier warning is gone after the next
            // login. Warnings are therefore cleared per call, not kept.
            Assert.Empty(request.Warnings);
            Assert.Null(client.Login(request, "bob", "bobpw", "9999", Later));
        }

        [Fact]
        public void SwivelClientImagesAndPinPads()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            var session = client.StartSession(request, "alice");
            Assert.True(client.GetImage(request, session, null, out var status).Width > 1);
            Assert.Equal(200, status);
            Assert.True(client.GetMessage(request, null, "alice", out status).Width > 1);
            Assert.True(client.GetPinpadImageForSessionId(session, "1", out status).Width > 1);
            Assert.True(client.GetPinpadImageForUsername("alice", "2", out status).Width > 1);
            Assert.Equal(200, status);

            // SwivelClient answers an unknown username with a blank image and status 200.
            // PINsafeClient gives 404 for this case, while an unknown session or pinpad user here
            // gives 404.
            Assert.Equal(1, client.GetImage(request, null, "nobody", out status).Width);
            Assert.Equal(200, status);
            Assert.Equal(1, client.GetImage(request, "unknown-session", null, out status).Width);
            Assert.Equal(404, status);
            Assert.Equal(1, client.GetPinpadImageForUsername("nobody", "1", out status).Width);
            Assert.Equal(404, status);
        }

        [Fact]
        public void SwivelClientPushRequestAndStatus()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            var alice = client.StartSession(request, "alice");
            // The push status moves from NOTSTARTED to a result only after StartPushRequest. For
            // this user the result body is the code itself, sent as plain text; the other user is
            // rejected.
            Assert.Equal("NOTSTARTED", client.CheckPushStatus(alice, out _, out var status));
            Assert.True(client.StartPushRequest(alice, out status).Width > 1);
            Assert.Equal(200, status);
            Assert.Equal("1234", client.CheckPushStatus(alice, out var contentType, out status));
            Assert.StartsWith("text/plain", contentType);
            var bob = client.StartSession(request, "bob");
            client.StartPushRequest(bob, out status);
            Assert.Equal("REJECTED", client.CheckPushStatus(bob, out _, out status));
            // An unknown session makes StartPushRequest throw instead of returning a status code.
            Assert.Throws<WebException>(() => client.StartPushRequest("unknown-session", out status));
        }

        [Fact]
        public void SwivelClientOutlookSessionAndLogin()
        {
            var client = new SwivelClient(new SwivelSettings());
            var session = client.InitialiseOutlookSession(Owa + "auth/logon.aspx", "test-agent", out var error);
            Assert.Matches("^[0-9a-f]{32}$", session);
            Assert.Equal("", error);
            // A failed initialise returns null, and the out error carries the HTTP status text.
            Assert.Null(client.InitialiseOutlookSession(Owa + "missing", "test-agent", out error));
            Assert.Contains("NotFound", error);

            var cookies = new HttpCookieCollection { new HttpCookie("OutlookSession", session) };
            var destination = "/owa/inbox";
            // The session id from InitialiseOutlookSession is passed back as the OutlookSession
            // cookie. A successful login returns two cookies, one named cadata, and leaves the ref
            // destination as it was.
            var result = client.LoginOWA(Owa + "auth.owa", "alice", "alicepw", cookies, "127.0.0.1", ref destination, 0, 4, "test-agent", out error);
            Assert.Equal(2, result.Count);
            Assert.NotNull(result["cadata"]);
            Assert.Equal("/owa/inbox", destination);
            Assert.Null(client.LoginOWA(Owa + "auth.owa", "alice", "wrong", cookies, "127.0.0.1", ref destination, 0, 4, "test-agent", out error));
            Assert.Contains("Unauthorized", error);
        }

        [Fact]
        public void SwivelClientDecidesWhoMustAuthenticate()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            // CheckClientIP rejects one address and anything that does not parse as an address,
            // and accepts the other.
            Assert.False(client.CheckClientIP("10.1.2.3"));
            Assert.True(client.CheckClientIP("192.168.0.1"));
            Assert.False(client.CheckClientIP("not-an-address"));
            // With default settings an unknown user must authenticate. Allowing non-PINsafe users
            // removes that need only for unknown users.
            Assert.True(client.CheckAuthenticationRequired(request, "nobody", "192.168.0.1"));
            client.Settings.AllowNonPINsafeUsers = true;
            Assert.False(client.CheckAuthenticationRequired(request, "nobody", "192.168.0.1"));
            Assert.True(client.CheckAuthenticationRequired(request, "alice", "192.168.0.1"));
            // From the address CheckClientIP rejects, a known user needs no authentication by
            // default. Setting IncludeIPs reverses this, and EnableMultipleUsernames makes an
            // alias count as that user.
            Assert.False(client.CheckAuthenticationRequired(request, "alice", "10.1.2.3"));
            client.Settings.IncludeIPs = true;
            Assert.True(client.CheckAuthenticationRequired(request, "alice", "10.1.2.3"));
            client.Settings.EnableMultipleUsernames = true;
            Assert.True(client.CheckAuthenticationRequired(request, "ally", "10.1.2.3"));
            client.Settings.FilterEnabled = false;
            // With FilterEnabled off, the address no longer makes a known user authenticate.
            Assert.False(client.CheckAuthenticationRequired(request, "alice", "10.1.2.3"));
        }

        [Fact]
        public void SwivelClientWrongSecretFailsWithoutFailover()
        {
            var client = new SwivelClient(new SwivelSettings());
            client.Settings.Secret = "wrong";
            var request = new SwivelRequest();
            Assert.False(client.UserExists(request, "alice"));
            Assert.Equal("AGENT_ERROR_BAD_SECRET", request.Error);
            Assert.Null(client.Login(request, "alice", "", "1234", Later));
            // A bad-secret reply still came from a live server, so the client stays on server 0
            // and does not fail over.
            Assert.Equal(0, client.Settings.ActiveServerId);
            client.Settings.AllowNonPINsafeUsers = true;
            Assert.Null(client.Login(request, "alice", "", "", Later));
            // When the server cannot be used, the client still requires authentication.
            Assert.True(client.CheckAuthenticationRequired(request, "alice", "192.168.0.1"));
        }

        [Fact]
        public void SwivelClientFailsOverToTheStandby()
        {
            var client = new SwivelClient(new SwivelSettings());
            var request = new SwivelRequest();
            // Ping and CheckServers both succeed while the primary runs, and the active server
            // stays 0.
            Assert.True(client.Ping(request, client.Settings.GetServer(0).Address));
            Assert.True(client.CheckServers());
            Assert.Equal(0, client.Settings.ActiveServerId);

            primary.Stop();
            Assert.False(client.Ping(request, client.Settings.GetServer(0).Address));
            // With the primary stopped, the login moves to the standby. ActiveServerId becomes 1
            // and Address now points at the standby's AgentXML path.
            Assert.NotNull(client.Login(request, "alice", "", "1234", Later));
            Assert.Equal(1, client.Settings.ActiveServerId);
            Assert.Equal("http://127.0.0.1:18181/pinsafe/AgentXML", client.Address);

            // With both servers down, every call fails: lookups fail with an error, logins are
            // refused, authentication stays required, images are 1-pixel blanks and CheckServers
            // reports false.
            standby.Stop();
            Assert.False(client.UserExists(request, "alice"));
            Assert.False(string.IsNullOrEmpty(request.Error));
            client.Settings.AllowNonPINsafeUsers = true;
            Assert.Null(client.Login(request, "alice", "", "", Later));
            Assert.True(client.CheckAuthenticationRequired(request, "alice", "192.168.0.1"));
            Assert.Equal(1, client.GetImage(request, null, "alice", out var status).Width);
            Assert.False(client.CheckServers());
        }
    }
}
