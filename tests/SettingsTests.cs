/*
 * Exercises PINsafeSettings and SwivelSettings against temporary web.config files and against the
 * test App.config. Both classes load, save, update and remove a block of appSettings between
 * marker comments, and they keep the rest of the file. A .bak file holds the file as it was before
 * each change. SwivelSettings also registers its module where the web server version set by
 * stubs/iis/inetstp says, and it keeps a shared cookie secret. The Library collection runs these
 * tests with the fixture that keeps App.config readable and clears the data folder at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Xunit;
using com.cydalix.pinsafe;

namespace Security.Tests
{
    /// <summary>
    /// The settings jobs of both parts on a temporary web.config, as an installer or configuration
    /// tool runs them, and the running application's appSettings (tests/App.config).
    /// </summary>
    [Collection("Library")]
    public class SettingsTests
    {
        /// <summary>
        /// A site file with one unrelated app setting and one unrelated module, used to check that
        /// saving and removing leave both in place.
        /// </summary>
        private const string SiteConfig = @"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <appSettings>
    <add key=""Other"" value=""kept"" />
  </appSettings>
  <system.web>
    <httpModules>
      <add name=""OtherModule"" type=""Other.Module, Other"" />
    </httpModules>
  </system.web>
</configuration>
";

        /// <summary>
        /// Counts literal occurrences of part; Regex.Escape stops characters such as '.' or '-'
        /// from being read as pattern syntax.
        /// </summary>
        private static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>
        /// Runs the script that sets the web server version, or clears it when given "remove";
        /// SwivelSettings.SaveSettings changes how it registers the module with this version. It
        /// changes machine state, so each test that sets a version clears it in a finally block.
        /// </summary>
        private static void Iis(string version)
        {
            Helpers.Run("bash", "stubs/iis/inetstp " + version);
        }

        /// <summary>
        /// Sets every field the round-trip test reads back to a value other than the default;
        /// ExcludedPaths mixes a folder with a "./" page entry.
        /// </summary>
        private static PINsafeSettings OldSettings()
        {
            var settings = new PINsafeSettings(false);
            settings.SetDefaults();
            settings.Server = "auth.example";
            settings.Port = 9443;
            settings.Ssl = true;
            settings.Secret = "agent";
            settings.CookieSecret = "cookie";
            settings.ExcludedPaths = new[] { "/a/", "./b.aspx" };
            settings.IdleTimeSecs = 900;
            settings.UsernameField = "user";
            settings.UseridField = "userid";
            settings.OTCField = "code";
            return settings;
        }

        /// <summary>
        /// A primary server and a standby with its own context and secret and no SSL, plus excluded
        /// paths and IPs, a header, push, a user agent and a test user, so each can be checked
        /// after a save and a load.
        /// </summary>
        private static SwivelSettings NewSettings()
        {
            var settings = new SwivelSettings(false);
            settings.SetDefaults();
            settings.Server = "primary.example";
            settings.Port = 8443;
            settings.Secret = "agent";
            settings.Servers.Add(new ServerSettings(settings) { Server = "standby.example", Port = 9443, Context = "standby", Secret = "agent2", Ssl = false });
            settings.TargetServer = "https://mail.example";
            settings.ExcludedPaths = new[] { "/owa/auth/", "/public/" };
            settings.ExcludedIPs = new[] { new IPAddressRange("10.0.0.0/8") };
            settings.IdleTimeSecs = 900;
            settings.UsePush = true;
            settings.WebHeaders["X-Test"] = "1";
            settings.UserAgent = "agent/1";
            settings.TestUser = "tester";
            return settings;
        }

        [Fact]
        public void PINsafeLoadSettingsReadsTheApplicationsAppSettings()
        {
            // The parameterless constructor loads from the running application's configuration,
            // which is tests/App.config here.
            var settings = new PINsafeSettings();
            Assert.Equal("127.0.0.1", settings.Server);
            Assert.Equal(18180, settings.Port);
            Assert.Equal("pinsafe", settings.Context);
            Assert.Equal("agent-secret", settings.Secret);
            Assert.False(settings.Ssl);
            Assert.Equal("/logon.aspx", settings.LogonUrl);
            Assert.Equal("/adfs/ls/Logoff.aspx", settings.LogoffUrl);
            Assert.Equal(new[] { "/public/", "./image.aspx" }, settings.ExcludedPaths);
            Assert.Equal(600, settings.IdleTimeSecs);
            Assert.True(settings.FilterEnabled);
            Assert.Equal("otc", settings.OTCField);
        }

        [Fact]
        public void PINsafeSaveThenLoadRoundTripsAndKeepsTheRestOfTheFile()
        {
            var file = Helpers.TempFile(SiteConfig);
            var settings = OldSettings();
            Assert.True(settings.SaveSettings(file));
            // The second save must replace the block rather than add another, so each marker and
            // each key appears once.
            Assert.True(settings.SaveSettings(file));
            var text = File.ReadAllText(file);
            Assert.Equal(1, Count(text, "<!--PINsafe settings-->"));
            Assert.Equal(1, Count(text, "<!--End of PINsafe settings-->"));
            Assert.Equal(1, Count(text, "key=\"PINsafeServer\""));
            Assert.Contains("<add key=\"Other\" value=\"kept\" />", text);
            Assert.Contains("OtherModule", text);
            // The .bak holds the file as it was before the second save.
            Assert.Contains("PINsafeServer", File.ReadAllText(file + ".bak"));

            var loaded = new PINsafeSettings(false);
            Assert.True(loaded.LoadSettings(file));
            Assert.Equal("auth.example", loaded.Server);
            Assert.Equal(9443, loaded.Port);
            Assert.True(loaded.Ssl);
            Assert.Equal("agent", loaded.Secret);
            Assert.Equal("cookie", loaded.CookieSecret);
            Assert.Equal(new[] { "/a/", "./b.aspx" }, loaded.ExcludedPaths);
            Assert.Equal(900, loaded.IdleTimeSecs);
            Assert.Equal("code", loaded.OTCField);
            // Loading a file that already has a cookie secret must not rewrite it.
            Assert.Equal(text, File.ReadAllText(file));
        }

        [Fact]
        public void PINsafeLoadingAFileWithoutCookieSecretMakesOneAndKeepsIt()
        {
            // Only PINsafeServer is present, so Context and LogonUrl show the defaults that a load
            // fills in.
            var file = Helpers.TempFile("<configuration><appSettings><add key=\"PINsafeServer\" value=\"auth.example\" /></appSettings></configuration>");
            var first = new PINsafeSettings(false);
            Assert.True(first.LoadSettings(file));
            // A missing cookie secret is generated and written into the file; the .bak lacks it,
            // so the load added it.
            Assert.False(string.IsNullOrEmpty(first.CookieSecret));
            Assert.Equal("pinsafe", first.Context);
            Assert.Equal("/adfs/ls", first.LogonUrl);
            Assert.DoesNotContain("PINsafeCookieSecret", File.ReadAllText(file + ".bak"));

            var second = new PINsafeSettings(false);
            Assert.True(second.LoadSettings(file));
            // The second load reads the stored secret back rather than making a new one.
            Assert.Equal(first.CookieSecret, second.CookieSecret);
        }

        [Fact]
        public void PINsafeMissingOrBrokenFiles()
        {
            var missing = Helpers.TempFile(null);
            var settings = new PINsafeSettings(false);
            // A missing file loads successfully with defaults, localhost and 8080; saving to it
            // succeeds, and after RemoveSettings no file exists.
            Assert.True(settings.LoadSettings(missing));
            Assert.Equal("localhost", settings.Server);
            Assert.Equal(8080, settings.Port);
            Assert.True(settings.SaveSettings(missing));
            settings.RemoveSettings(missing);
            Assert.False(File.Exists(missing));

            var noAppSettings = new PINsafeSettings(false);
            // A file without appSettings still loads, with the defaults.
            Assert.True(noAppSettings.LoadSettings(Helpers.TempFile("<configuration />")));
            Assert.Equal("pinsafe", noAppSettings.Context);

            // Unclosed XML makes both load and save return false rather than throw.
            var broken = Helpers.TempFile("<configuration><appSettings>");
            Assert.False(new PINsafeSettings(false).LoadSettings(broken));
            Assert.False(OldSettings().SaveSettings(broken));
        }

        [Fact]
        public void PINsafeRemoveSettingsLeavesTheRestOfTheFile()
        {
            var file = Helpers.TempFile(SiteConfig);
            Assert.True(OldSettings().SaveSettings(file));
            // An entry placed after the end marker must survive removal, showing that removal
            // stops at that marker.
            File.WriteAllText(file, File.ReadAllText(file).Replace("<!--End of PINsafe settings-->", "<!--End of PINsafe settings--><add key=\"Later\" value=\"kept\" />"));
            new PINsafeSettings(false).RemoveSettings(file);
            var text = File.ReadAllText(file);
            Assert.DoesNotContain("PINsafe", text);
            Assert.Contains("<add key=\"Other\" value=\"kept\" />", text);
            Assert.Contains("<add key=\"Later\" value=\"kept\" />", text);
            Assert.Contains("OtherModule", text);
            Assert.Contains("PINsafeServer", File.ReadAllText(file + ".bak"));
        }

        [Fact]
        public void SwivelLoadSettingsLaysTheAppSettingsOverTheDataFolderFile()
        {
            // Writes the data folder file that SwivelSettings reads under the application's
            // appSettings; the Library fixture clears the data folder afterwards.
            File.WriteAllText(SwivelSettings.DefaultConfigLocation, @"<configuration><appSettings>
<add key=""PINsafeTargetServer"" value=""https://mail.example"" />
<add key=""PINsafeServer"" value=""file.example"" />
<add key=""PINsafeLogonPath"" value=""/file/logon.aspx"" />
<add key=""PINsafeLogoffPath"" value=""/file/logoff.aspx"" />
<add key=""PINsafeIdleTimeSecs"" value=""60"" />
<add key=""PINsafeCookieSecretChangeInterval"" value=""26"" />
</appSettings></configuration>");
            try
            {
                var settings = new SwivelSettings();
                // TargetServer and LogoffPath come from the file. LogonPath, IdleTimeSecs and
                // Server come out as App.config's values instead of the file's, so settings
                // present in both take the appSettings value.
                Assert.Equal("https://mail.example", settings.TargetServer);
                Assert.Equal("/file/logoff.aspx", settings.LogoffPath);
                Assert.Equal("/logon.aspx", settings.LogonPath);
                Assert.Equal(600, settings.IdleTimeSecs);
                Assert.Equal("127.0.0.1", settings.Server);
                Assert.Equal("http://127.0.0.1:18180/pinsafe/", settings.ServerUrl);
                // Two servers are configured, the second on port 18181; GetServer returns null for
                // an index past the last server.
                Assert.Equal(2, settings.ServerCount);
                Assert.Equal(18181, settings.GetServer(1).Port);
                Assert.Null(settings.GetServer(2));
                Assert.Single(settings.ExcludedIPs);
                Assert.Equal(TimeSpan.FromSeconds(5), settings.ConnectionTimeout);
                // The interval is given in hours, so 26 gives TimeSpan.FromHours(26).
                Assert.Equal(TimeSpan.FromHours(26), settings.CookieSecretChangeInterval);
                Assert.Equal(SecurityProtocolType.Tls12, settings.ClientTlsVersion);
            }
            finally
            {
                File.Delete(SwivelSettings.DefaultConfigLocation);
            }
            // Once the file is gone, TargetServer falls back to its default.
            Assert.Equal("https://localhost", new SwivelSettings().TargetServer);
        }

        [Fact]
        public void SwivelSaveThenLoadRoundTripsAndRegistersTheModuleOnce()
        {
            var file = Helpers.TempFile(SiteConfig);
            // With version 10, the module is registered under system.web/httpModules, beside
            // SiteConfig's other module.
            Iis("10");
            try
            {
                var settings = NewSettings();
                Assert.True(settings.SaveSettings(file));
                var doc = new XmlDocument();
                doc.Load(file);
                var modules = doc.SelectNodes("/configuration/system.web/httpModules/add[@name='PINsafeOWAFilter']");
                Assert.Equal(1, modules.Count);
                ((XmlElement)modules[0]).SetAttribute("type", "Old.Type, Old");
                doc.Save(file);
                Assert.True(settings.SaveSettings(file));
                var text = File.ReadAllText(file);
                Assert.Equal(1, Count(text, "name=\"PINsafeOWAFilter\""));
                Assert.DoesNotContain("Old.Type", text);
                Assert.Contains("OtherModule", text);
                Assert.Contains("<add key=\"Other\" value=\"kept\" />", text);
                Assert.Contains("Old.Type", File.ReadAllText(file + ".bak"));

                var loaded = new SwivelSettings(false);
                Assert.True(loaded.LoadSettings(file));
                Assert.Equal("primary.example", loaded.Server);
                Assert.Equal(8443, loaded.Port);
                Assert.True(loaded.Ssl);
                Assert.Equal("agent", loaded.Secret);
                Assert.Equal(2, loaded.ServerCount);
                // ActiveServerId 1 switches Server, ServerUrl and Secret to the standby. ServerUrl
                // is built from scheme, host, port and context, and uses http here because the
                // standby's Ssl is false.
                loaded.ActiveServerId = 1;
                Assert.Equal("standby.example", loaded.Server);
                Assert.Equal("http://standby.example:9443/standby/", loaded.ServerUrl);
                Assert.Equal("agent2", loaded.Secret);
                Assert.Equal("https://mail.example", loaded.TargetServer);
                Assert.Equal(new[] { "/owa/auth/", "/public/" }, loaded.ExcludedPaths);
                Assert.Equal(new IPAddressRange("10.0.0.0/8"), loaded.ExcludedIPs.Single());
                Assert.Equal(900, loaded.IdleTimeSecs);
                Assert.True(loaded.UsePush);
                Assert.Equal("1", loaded.WebHeaders["X-Test"]);
                Assert.Equal("agent/1", loaded.UserAgent);
                Assert.Equal("tester", loaded.TestUser);
                // NewSettings left these unset, so they keep their defaults after the round trip:
                // TLS 1.2 and a two-hour cookie secret interval.
                Assert.Equal(SecurityProtocolType.Tls12, loaded.ClientTlsVersion);
                Assert.Equal(TimeSpan.FromHours(2), loaded.CookieSecretChangeInterval);
            }
            finally
            {
                Iis("remove");
            }
        }

        [Fact]
        public void SwivelSaveSettingsFollowsTheIisVersion()
        {
            var file = Helpers.TempFile("<configuration><system.webServer><modules /></system.webServer></configuration>");
            var created = Path.Combine(Path.GetDirectoryName(file), "new", "web.config");
            var settings = NewSettings();
            // With no version set, the save fails and leaves the file untouched.
            Iis("remove");
            Assert.False(settings.SaveSettings(file));
            Assert.DoesNotContain("PINsafe", File.ReadAllText(file));
            // Version 7 registers the module under system.webServer/modules and adds no system.web
            // section.
            Iis("7");
            try
            {
                Assert.True(settings.SaveSettings(file));
                var doc = new XmlDocument();
                doc.Load(file);
                Assert.NotNull(doc.SelectSingleNode("/configuration/system.webServer/modules/add[@name='PINsafeOWAFilter']"));
                Assert.Null(doc.SelectSingleNode("/configuration/system.web"));

                // Saving to a missing file reports success but creates nothing; with true as the
                // second argument, the save creates the folder and a file holding both the module
                // entry and the app settings.
                Assert.True(settings.SaveSettings(created + ".missing"));
                Assert.False(File.Exists(created + ".missing"));
                Assert.True(settings.SaveSettings(created, true));
                doc.Load(created);
                Assert.NotNull(doc.SelectSingleNode("/configuration/system.webServer/modules/add[@name='PINsafeOWAFilter']"));
                Assert.NotNull(doc.SelectSingleNode("/configuration/appSettings/add[@key='PINsafeServer'][@value='primary.example']"));
            }
            finally
            {
                Iis("remove");
            }
        }

        [Fact]
        public void SwivelRemoveConfigTakesTheModuleAndRemoveSettingsTheBlockToo()
        {
            var file = Helpers.TempFile(SiteConfig);
            Iis("10");
            try
            {
                Assert.True(NewSettings().SaveSettings(file));
                var settings = new SwivelSettings(false);
                // RemoveConfig with false removes the module registration but keeps the settings
                // block; RemoveSettings then removes the block as well.
                settings.RemoveConfig(file, false);
                var text = File.ReadAllText(file);
                Assert.DoesNotContain("name=\"PINsafeOWAFilter\"", text);
                Assert.Contains("key=\"PINsafeServer\"", text);
                Assert.Contains("OtherModule", text);

                File.WriteAllText(file, text.Replace("<!--End of PINsafe settings-->", "<!--End of PINsafe settings--><add key=\"Later\" value=\"kept\" />"));
                settings.RemoveSettings(file);
                text = File.ReadAllText(file);
                Assert.DoesNotContain("PINsafe", text);
                Assert.Contains("<add key=\"Other\" value=\"kept\" />", text);
                Assert.Contains("<add key=\"Later\" value=\"kept\" />", text);
                Assert.Contains("OtherModule", text);
                Assert.Contains("key=\"PINsafeServer\"", File.ReadAllText(file + ".bak"));
            }
            finally
            {
                Iis("remove");
            }
            // RemoveSettings on a missing file neither throws nor creates the file.
            var missing = Helpers.TempFile(null);
            new SwivelSettings(false).RemoveSettings(missing);
            Assert.False(File.Exists(missing));
        }

        [Fact]
        public void SwivelUpdateSettingsKeepsWhatTheFileLacks()
        {
            // LogonPath and IdleTimeSecs are set on the object first, so the test can see which of
            // them the update overwrites.
            var settings = new SwivelSettings(false);
            settings.SetDefaults();
            settings.LogonPath = "/mine/logon.aspx";
            settings.IdleTimeSecs = 100;
            var file = Helpers.TempFile(@"<configuration><appSettings>
<add key=""PINsafeTargetServer"" value=""https://mail.example"" />
<add key=""PINsafeServer"" value=""updated.example"" />
<add key=""PINsafeIdleTimeSecs"" value=""300"" />
</appSettings></configuration>");
            // The update takes Server and IdleTimeSecs from the file and keeps LogonPath, which
            // the file lacks.
            Assert.True(settings.UpdateSettings(file));
            Assert.Equal("updated.example", settings.Server);
            Assert.Equal(300, settings.IdleTimeSecs);
            Assert.Equal("/mine/logon.aspx", settings.LogonPath);

            // A file without PINsafeTargetServer, or a missing file, makes UpdateSettings return
            // false; a load that has a TargetServer but no Server returns false and leaves Server
            // empty.
            Assert.False(settings.UpdateSettings(Helpers.TempFile("<configuration><appSettings><add key=\"PINsafeServer\" value=\"x\" /></appSettings></configuration>")));
            Assert.False(settings.UpdateSettings(Helpers.TempFile(null)));
            Assert.False(settings.LoadSettings(Helpers.TempFile("<configuration><appSettings><add key=\"PINsafeTargetServer\" value=\"t\" /></appSettings></configuration>")));
            Assert.Equal("", settings.Server);
        }

        [Fact]
        public void SwivelCookieSecretIsMadeOnceAndReadBackFromItsCache()
        {
            // CookieSecret is static: the first SetDefaults makes a 48-character secret, and later
            // calls keep it.
            new SwivelSettings(false).SetDefaults();
            var secret = SwivelSettings.CookieSecret;
            Assert.Equal(48, secret.Length);
            new SwivelSettings(false).SetDefaults();
            Assert.Equal(secret, SwivelSettings.CookieSecret);

            // A new process starts without a secret in memory and reads the cached one.
            typeof(SwivelSettings).GetProperty("CookieSecret").GetSetMethod(true).Invoke(null, new object[] { null });
            // After the reflection call clears the private setter's value, SetDefaults must
            // restore the same secret from its cache.
            new SwivelSettings(false).SetDefaults();
            Assert.Equal(secret, SwivelSettings.CookieSecret);
        }

        [Fact]
        public void CheckCurrentOWABuildTakesTheNewestBuildFolder()
        {
            var root = Path.GetDirectoryName(Helpers.TempFile(null));
            // Three build folders; by version number, the newest is 15.2.1118.
            foreach (var build in new[] { "14.3.123", "15.0.1497", "15.2.1118" }) Directory.CreateDirectory(Path.Combine(root, build));
            var settings = new SwivelSettings(false);
            settings.SetDefaults();
            Assert.True(settings.CheckCurrentOWABuild(root));
            // A second call must give the same result and must not add the build's path twice.
            Assert.True(settings.CheckCurrentOWABuild(root));
            Assert.Equal("15.2.1118", settings.CurrentVersion);
            // ExcludedPaths becomes two fixed paths followed by the newest build's folder.
            Assert.Equal(new[] { "/owa/auth.owa", "/owa/auth/", "/owa/15.2.1118/" }, settings.ExcludedPaths);
            // A root folder that does not exist gives false.
            Assert.False(settings.CheckCurrentOWABuild(Path.Combine(root, "missing")));
        }
    }
}
