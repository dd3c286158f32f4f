/*
 * Drives each client of the com.cydalix.pinsafe library in turn and prints one aligned line per
 * call through Show. Main first exercises PINsafeClient, then SwivelClient, which shares one
 * SwivelSettings and one SwivelRequest across its calls. Later calls build on earlier results: the
 * session from StartSession feeds the image, pinpad and push calls, the cookie from Login feeds
 * CookieValid, and the OutlookSession value feeds LoginOWA. The last section stops the first
 * configured server over HTTP, then repeats a lookup and prints ServerUrl again.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;
using com.cydalix.pinsafe;

namespace LibraryExample
{
    /// <summary>
    /// Runs the library's jobs against the authentication server named in App.config, printing
    /// each result, with a right and a wrong input where it matters.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Pads the job name to 44 characters, left-aligned, so results form a column. A null
        /// result prints as "(null)", and the error suffix is added only when error is non-empty.
        /// </summary>
        private static void Show(string job, object result, string error = null)
        {
            Console.WriteLine($"{job,-44} {result ?? "(null)"}{(string.IsNullOrEmpty(error) ? "" : "   error: " + error)}");
        }

        public static void Main()
        {
            // One expiry, ten minutes from local time at start, is passed to every Login and
            // LoginByAttribute call below.
            var expiry = DateTime.Now.AddMinutes(10);
            // Shared out variable for the image calls; each Show reads it right after the call
            // that set it.
            int status;

            Console.WriteLine("-- PINsafeClient (older agent protocol)");
            var old = new PINsafeClient(new PINsafeSettings());
            Show("UserExists(alice)", old.UserExists("alice"));
            // Error is read right after this lookup so that it pairs with this call.
            Show("UserExists(nobody)", old.UserExists("nobody"), old.Error);
            var oldSession = old.StartSession("alice");
            Show("StartSession(alice)", oldSession);
            var image = old.GetImage(oldSession, null, out status);
            Show("GetImage(session)", $"{status} {image.Width}x{image.Height}");
            image = old.GetMessage(null, "alice", out status);
            Show("GetMessage(alice)", $"{status} {image.Width}x{image.Height}");
            // Login returns the cookie that the next two lines print and check with CookieValid.
            var cookie = old.Login("alice", "", "1234", expiry);
            Show("Login(alice, 1234)", cookie);
            Show("CookieValid(that cookie)", old.CookieValid(cookie));
            Show("Login(alice, 9999)", old.Login("alice", "", "9999", expiry), old.Error);
            // Interpolation runs left to right, so ChangePin runs before Warnings is read.
            Show("ChangePin(carol, 2468 -> 1111)", $"{old.ChangePin("carol", "", "", "2468", "1111")}, warnings: {string.Join(",", old.Warnings)}");
            // Repeats the old PIN 2468 after the previous line changed it to 1111.
            Show("ChangePin(carol, 2468 -> 2222) again", old.ChangePin("carol", "", "", "2468", "2222"), old.Error);
            // The request XML is built by hand, so its secret element must match the server's own
            // secret.
            Show("SendRequestXml(exists bob)", old.SendRequestXml("<SASRequest><action>exists</action><username>bob</username><secret>agent-secret</secret></SASRequest>"));

            Console.WriteLine("-- SwivelClient");
            var settings = new SwivelSettings();
            var client = new SwivelClient(settings);
            // A single request object is reused, so Error and Warnings are read straight after the
            // call they describe.
            var request = new SwivelRequest();
            Show("UserExists(alice)", client.UserExists(request, "alice"));
            Show("UserExists(nobody)", client.UserExists(request, "nobody"), request.Error);
            // A null attribute list here, compared with settings.UserAttributes on the next line.
            Show("UserExistsByAttribute(alice@example.com)", client.UserExistsByAttribute(request, "alice@example.com", null));
            Show("UserExistsByAttribute(ally, attributes)", client.UserExistsByAttribute(request, "ally", settings.UserAttributes));
            Show("GetUsernameByAttribute(altusername, ally)", client.GetUsernameByAttribute(request, "altusername", "ally"));
            // This session ID is reused by GetImage, GetMessage, the pinpad call for a session,
            // and the push calls.
            var session = client.StartSession(request, "alice");
            Show("StartSession(alice)", session);
            Show("Login(alice, alicepw, 1234)", client.Login(request, "alice", "alicepw", "1234", expiry));
            Show("Login(alice, alicepw, 4321)", client.Login(request, "alice", "alicepw", "4321", expiry), request.Error);
            Show("CheckPassword(alice, alicepw)", client.CheckPassword(request, "alice", "alicepw"));
            Show("CheckPassword(alice, wrong)", client.CheckPassword(request, "alice", "wrong"));
            Show("LoginByAttribute(alice@example.com, email)", client.LoginByAttribute(request, "alice@example.com", "email", "", "1234", expiry));
            // As with the older client, ChangePin is evaluated before request.Warnings is joined.
            Show("ChangePin(bob, 5678 -> 3333)", $"{client.ChangePin(request, "bob", "bobpw", "", "5678", "3333")}, warnings: {string.Join(",", request.Warnings)}");
            image = client.GetImage(request, session, null, out status);
            Show("GetImage(session)", $"{status} {image.Width}x{image.Height}");
            // An unknown session ID, to show the status returned for it.
            image = client.GetImage(request, "no-such-session", null, out status);
            Show("GetImage(no-such-session)", $"{status} {image.Width}x{image.Height}");
            image = client.GetMessage(request, session, null, out status);
            Show("GetMessage(session)", $"{status} {image.Width}x{image.Height}");
            image = client.GetPinpadImageForUsername("alice", "1", out status);
            Show("GetPinpadImageForUsername(alice, 1)", $"{status} {image.Width}x{image.Height}");
            image = client.GetPinpadImageForSessionId(session, "2", out status);
            Show("GetPinpadImageForSessionId(session, 2)", $"{status} {image.Width}x{image.Height}");
            // Push status is checked before and after StartPushRequest so the two lines can be
            // compared; the first out value is discarded.
            Show("CheckPushStatus(session) before push", client.CheckPushStatus(session, out _, out status));
            image = client.StartPushRequest(session, out status);
            Show("StartPushRequest(session)", $"{status} {image.Width}x{image.Height}");
            Show("CheckPushStatus(session)", client.CheckPushStatus(session, out _, out status));

            // The URL is plain string concatenation, so TargetServer and LogonPath must join into
            // a valid address.
            var outlook = client.InitialiseOutlookSession(settings.TargetServer + settings.LogonPath, "example", out var error);
            Show("InitialiseOutlookSession", outlook, error);
            // Carries the OutlookSession value from the previous call into LoginOWA.
            var cookies = new HttpCookieCollection { new HttpCookie("OutlookSession", outlook) };
            // Passed by ref: LoginOWA may replace it, and the "go to" text prints the value after
            // the call.
            var destination = settings.OwaPath;
            var owa = client.LoginOWA(settings.TargetServer + settings.AuthPath, "alice", "alicepw", cookies, "127.0.0.1", ref destination, 0, 4, "example", out error);
            Show("LoginOWA(alice, alicepw)", owa == null ? null : $"{owa.Count} cookies, go to {destination}", error);
            // Reuses destination as the first LoginOWA call left it.
            owa = client.LoginOWA(settings.TargetServer + settings.AuthPath, "alice", "wrong", cookies, "127.0.0.1", ref destination, 0, 4, "example", out error);
            Show("LoginOWA(alice, wrong)", owa, error);

            Show("CheckClientIP(10.1.2.3)", client.CheckClientIP("10.1.2.3"));
            Show("CheckClientIP(192.168.1.2)", client.CheckClientIP("192.168.1.2"));
            Show("CheckAuthenticationRequired(alice, 192.168.1.2)", client.CheckAuthenticationRequired(request, "alice", "192.168.1.2"));

            Console.WriteLine("-- Failover");
            // Servers are checked and the active URL printed before the primary is stopped.
            Show("CheckServers()", client.CheckServers());
            Show("active server", settings.ServerUrl);
            // The stand-in's own call that stops one instance, so that the primary is down.
            new WebClient().UploadString($"http://{settings.GetServer(0).Server}:{settings.GetServer(0).Port}/stop", "");
            // A fresh request keeps this ping's error off the shared request.
            Show("Ping(primary) after it stopped", client.Ping(new SwivelRequest(), settings.GetServer(0).Address));
            // The same lookup as at the start, followed by the active server URL, so it can be
            // compared with the one printed before the stop.
            Show("UserExists(alice)", client.UserExists(request, "alice"));
            Show("active server", settings.ServerUrl);
        }
    }
}
