/*
 * Tests the crash watcher end to end: writes a three-entry JSON profile, redirects console output
 * into a StringWriter, starts a real sleep process, then polls the captured text for expected
 * messages before and after stopping the watcher. The finally block stops the watcher again,
 * restores the console and kills the sleeper, so a failed assertion leaves nothing running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using CrashWatchManager.libs.resources.Tools;
using Xunit;

namespace CrashWatchManager.Tests
{
    public class CrashWatcherTests
    {
        [Fact]
        public void WatchesListedProcessesUntilStopped()
        {
            // LoadProfiles passes this same file, beside the executable, to the watcher.
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "crashWatcher.json");
            // Three cases: a running process, one marked inactive, and one active but absent.
            File.WriteAllText(filePath, @"{
  ""sleep"": { ""IsPActive"": true },
  ""inactiveApp"": { ""IsPActive"": false },
  ""notRunningApp"": { ""IsPActive"": true }
}");
            var output = new StringWriter();
            TextWriter original = Console.Out;
            Console.SetOut(output);
            Process sleeper = Process.Start("sleep", "30");
            try
            {
                CrashWatcher.WatchProcessesFromJson(filePath);
                // The test relies on the last entry's message arriving only after the earlier
                // entries' messages, so it marks the end of a first pass.
                Assert.True(WaitFor(output, "notRunningApp is not running"), Read(output));
                string firstPass = Read(output);
                Assert.Contains("sleep is running with PID: ", firstPass);
                Assert.Contains("inactiveApp is not active (IsPActive is false). Skipping.", firstPass);

                CrashWatcher.StopWatchProcesses();
                Assert.True(WaitFor(output, "WatchProcesses task has been canceled."), Read(output));
            }
            finally
            {
                CrashWatcher.StopWatchProcesses();
                Console.SetOut(original);
                sleeper.Kill();
            }
        }

        private static bool WaitFor(StringWriter output, string line)
        {
            // 100 polls of 100 ms give each wait about ten seconds.
            for (int i = 0; i < 100; i++)
            {
                if (Read(output).Contains(line))
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        // Console.Out is a synchronized wrapper that locks itself while it writes to the StringWriter.
        private static string Read(StringWriter output)
        {
            lock (Console.Out)
            {
                return output.ToString();
            }
        }
    }
}
