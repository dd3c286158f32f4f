/*
 * Checks how both clients build, validate and renew cookies locally, without a server. Validation
 * must fail on forged, altered, expired or malformed cookies or a different secret. Renewal must
 * happen only when a cookie is close to expiring. The SwivelClient cookie secret is static on
 * SwivelSettings and is rotated by one test through reflection. Turning off parallelization for
 * the assembly keeps such shared process state from being changed by two tests at once.
 */
using System;
using Xunit;
using com.cydalix.pinsafe;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>The cookie jobs of both clients, which need no server.</summary>
    [Collection("Library")]
    public class CookieTests
    {
        private static PINsafeClient OldClient()
        {
            // IgnoreDomainPrefix makes a backslash domain prefix drop out of the cookie, which is
            // why the cookie for DOMAIN\alice ends in "alice". IdleTimeSecs of 600 sets what
            // counts as near expiry for renewal.
            var settings = new PINsafeSettings(false) { CookieSecret = "cookie-secret", IdleTimeSecs = 600, IgnoreDomainPrefix = true };
            return new PINsafeClient(settings);
        }

        private static SwivelClient NewClient()
        {
            var settings = new SwivelSettings(false);
            // SetDefaults fills in the settings, including the static cookie secret shared by
            // every SwivelClient in the process.
            settings.SetDefaults();
            settings.IdleTimeSecs = 600;
            return new SwivelClient(settings);
        }

        /// <summary>Replaces the character at the index with another one.</summary>
        private static string ChangeChar(string cookie, int index)
        {
            var chars = cookie.ToCharArray();
            // The new character always differs from the old one: 'x' becomes 'y', and any other
            // character, such as 'a', becomes 'x'.
            chars[index] = chars[index] == 'x' ? 'y' : 'x';
            return new string(chars);
        }

        [Fact]
        public void PINsafeClientCookieIsValidUntilForgedChangedOrExpired()
        {
            var client = OldClient();
            var cookie = client.GetCookie(@"DOMAIN\alice", DateTime.Now.AddMinutes(10));
            Assert.EndsWith("alice", cookie);
            Assert.True(client.CookieValid(cookie));
            Assert.False(client.CookieValid(ChangeChar(cookie, 0)));
            // The first 32 characters are followed by a 10-digit Unix expiry, and the username
            // comes last. Changing the first character or the last username character both break
            // validation.
            Assert.False(client.CookieValid(ChangeChar(cookie, cookie.Length - 1)));
            Assert.False(client.CookieValid(client.GetCookie("alice", DateTime.Now.AddMinutes(-1))));
            Assert.False(client.CookieValid("short"));
            Assert.False(new PINsafeClient(new PINsafeSettings(false) { CookieSecret = "other" }).CookieValid(cookie));
        }

        [Fact]
        public void PINsafeClientRenewsOnlyACookieNearItsExpiry()
        {
            var client = OldClient();
            var renewed = client.UpdateCookie(client.GetCookie("alice", DateTime.Now.AddSeconds(60)));
            Assert.True(client.CookieValid(renewed));
            Assert.NotNull(renewed);
            // The renewed expiry, read from characters 32 to 41, lies in the future.
            Assert.True(long.Parse(renewed.Substring(32, 10)) > DateTimeOffset.Now.ToUnixTimeSeconds());
            // A cookie 600 seconds from expiry is not renewed, and neither is one that has already
            // expired.
            Assert.Null(client.UpdateCookie(client.GetCookie("alice", DateTime.Now.AddSeconds(600))));
            Assert.Null(client.UpdateCookie(client.GetCookie("alice", DateTime.Now.AddSeconds(-5))));
        }

        [Fact]
        public void SwivelClientCookieIsValidUntilForgedChangedOrExpired()
        {
            var client = NewClient();
            var cookie = client.GetCookie("Alice", DateTime.Now.AddMinutes(10));
            Assert.True(client.CookieValid(cookie, out var user));
            // The username is stored in lowercase, so "Alice" comes back as "alice".
            Assert.Equal("alice", user);
            Assert.False(client.CookieValid(ChangeChar(cookie, 0)));
            Assert.False(client.CookieValid(ChangeChar(cookie, cookie.Length - 14)));
            Assert.False(client.CookieValid(client.GetCookie("alice", DateTime.Now.AddMinutes(-1))));
            // This input has 13 characters, with digits where an expiry would be, but no valid
            // signature, so it is rejected.
            Assert.False(client.CookieValid("999" + "0000000001"));
            Assert.Null(client.GetCookie("", DateTime.Now));
        }

        [Fact]
        public void SwivelClientAcceptsACookieOfThePreviousSecret()
        {
            var client = NewClient();
            var cookie = client.GetCookie("alice", DateTime.Now.AddMinutes(10));
            var secret = SwivelSettings.CookieSecret;
            // Make the secret look older than its change interval; the next load rotates it.
            typeof(SwivelSettings).GetProperty("CookieLastChanged").GetSetMethod(true).Invoke(null, new object[] { DateTime.Now.AddHours(-3) });
            client.Settings.SetDefaults();
            Assert.NotEqual(secret, SwivelSettings.CookieSecret);
            // After rotation the old secret moves to LastCookieSecret. A cookie signed with it
            // still validates, but an altered one does not.
            Assert.Equal(secret, SwivelSettings.LastCookieSecret);
            Assert.True(client.CookieValid(cookie));
            Assert.False(client.CookieValid(ChangeChar(cookie, 0)));
        }

        [Fact]
        public void SwivelClientRenewsOnlyACookieNearItsExpiry()
        {
            var client = NewClient();
            var renewed = client.UpdateCookie(client.GetCookie("alice", DateTime.Now.AddSeconds(60)));
            Assert.True(client.CookieValid(renewed, out var user));
            Assert.Equal("alice", user);
            // The last 10 characters hold the expiry, so an ordinal compare ranks expiries. The
            // renewed cookie's expiry is later than one set 500 seconds ahead, although its input
            // expired after only 60.
            Assert.True(string.CompareOrdinal(renewed.Substring(renewed.Length - 10), client.GetCookie("alice", DateTime.Now.AddSeconds(500)).Substring(renewed.Length - 10)) > 0);
            Assert.Null(client.UpdateCookie(client.GetCookie("alice", DateTime.Now.AddSeconds(600))));
        }
    }
}
