/*
 * Checks the library's Debug logger through a real file: each Debug.Initialize call points logging
 * at a new location and sets whether debug lines are written, and disabling it stops all writing.
 * The test does not assume a line is in the file when the write call returns, so WaitForText polls
 * for it.
 */
using System;
using System.IO;
using System.Threading;
using Xunit;
using com.cydalix.pinsafe;

namespace Security.Tests
{
    public class DebugTests
    {
        /// <summary>
        /// Polls up to 50 times at 100 ms, about 5 seconds in all, then returns the file's text, or
        /// an empty string if the file never appeared; a timeout does not throw, so the caller's
        /// assertion reports the miss.
        /// </summary>
        private static string WaitForText(string file, string text)
        {
            for (var i = 0; i < 50; i++)
            {
                if (File.Exists(file) && File.ReadAllText(file).Contains(text)) break;
                Thread.Sleep(100);
            }
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        [Fact]
        public void EnabledLogWritesLinesAndDebugLinesOnlyWhenVerbose()
        {
            var quiet = Path.GetTempFileName();
            var verbose = Path.GetTempFileName();
            // The temp files are deleted so that whether the file exists later shows whether the
            // logger created it.
            File.Delete(quiet);
            File.Delete(verbose);
            try
            {
                Debug.Initialize(true, false, quiet);
                Debug.WriteDebug("hidden debug line");
                Debug.WriteLine("plain line");
                var text = WaitForText(quiet, "plain line");
                // The leading tab shows each logged line has a prefix before the message text.
                Assert.Contains("\tplain line", text);
                Assert.DoesNotContain("hidden debug line", text);

                Debug.Initialize(true, true, verbose);
                Assert.True(Debug.Verbose);
                Assert.Equal(verbose, Debug.Location);
                Debug.WriteDebug("verbose debug line");
                Assert.Contains("verbose debug line", WaitForText(verbose, "verbose debug line"));
                Assert.DoesNotContain("verbose debug line", File.ReadAllText(quiet));

                Debug.Initialize(false);
                Assert.False(Debug.Enabled);
                File.Delete(verbose);
                Debug.WriteLine("after disable");
                // Waits 1.5 seconds so that a late write would have had time to recreate the
                // deleted file.
                Thread.Sleep(1500);
                Assert.False(File.Exists(verbose));
            }
            finally
            {
                Debug.Initialize(false);
                File.Delete(quiet);
                File.Delete(verbose);
            }
        }
    }
}
