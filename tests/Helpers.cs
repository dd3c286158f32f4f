using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;
using com.cydalix.pinsafe;

namespace Security.Tests
{
    internal static class Helpers
    {
        /// <summary>The checkout's root, found from the test assembly's folder.</summary>
        public static string Root
        {
            get
            {
                var dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Security.sln"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        /// <summary>Runs a command from the root and returns its output; a failure fails the test.</summary>
        public static string Run(string file, string args)
        {
            var info = new ProcessStartInfo(file, args) { WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            {
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, file + " " + args + " failed: " + output);
                return output;
            }
        }

        public static string TempFile(string text)
        {
            var dir = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "web.config");
            if (text != null) File.WriteAllText(file, text);
            return file;
        }
    }

    /// <summary>
    /// Shared by the tests of the library: keeps tests/App.config in use, and at the end removes
    /// what the library writes in its fixed data folder (beneath /usr under Mono).
    /// </summary>
    public class LibraryState : IDisposable
    {
        /// <summary>
        /// Under Mono, System.Web's first use (HttpUtility in the clients) makes ConfigurationManager
        /// read the web configuration, which in the test runner's AppDomain (no entry assembly, no
        /// web site) is machine.config alone, so the App.config's appSettings would vanish. A
        /// console program or a web site does not have this.
        /// </summary>
        public LibraryState()
        {
            var field = typeof(System.Configuration.ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static);
            var appConfig = field.GetValue(null);
            System.Web.HttpUtility.UrlEncode("a b");
            field.SetValue(null, appConfig);
        }

        public void Dispose()
        {
            com.cydalix.pinsafe.Debug.Initialize(false);
            var parent = Path.GetDirectoryName(SwivelSettings.DataFolder);
            var name = Path.GetFileName(SwivelSettings.DataFolder);
            foreach (var entry in Directory.GetFileSystemEntries(parent, name + "*"))
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, true);
                else File.Delete(entry);
            }
        }
    }

    [CollectionDefinition("Library")]
    public class LibraryCollection : ICollectionFixture<LibraryState>
    {
    }
}
