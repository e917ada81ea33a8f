using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LorlaZa.Tests
{
    public class ServiceTests
    {
        static bool Logged(string dir, string text)
        {
            // Polls every 200 ms for up to 150 tries, about 30 seconds, before reporting the text
            // as never logged.
            for (int i = 0; i < 150; i++, Thread.Sleep(200))
                if (Directory.Exists(dir) && Directory.GetFiles(dir, "*.log", SearchOption.AllDirectories).Any(f => File.ReadAllText(f).Contains(text)))
                    return true;
            return false;
        }

        /// <summary>
        /// The lock file written by mono-service holds the service's process id, which is what kill
        /// is sent to.
        /// </summary>
        static void Signal(string signal, string lockFile) => Process.Start("kill", $"-{signal} {File.ReadAllText(lockFile).Trim()}").WaitForExit();

        // Starts a copy of LorlaZa.exe under mono-service with the timer setting given; returns its lock file.
        static string Start(string minutes, out string eventLog)
        {
            // The service runs from its own temporary copy so each test gets its own config, lock
            // file and event log.
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var dir = Path.Combine(Path.GetTempPath(), "LorlaZa-" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            foreach (var file in Directory.GetFiles(bin, "*.dll").Append(Path.Combine(bin, "LorlaZa.exe")))
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // Only an exact value of "1" in the shipped config is replaced, so any other default
            // leaves the timer unchanged.
            File.WriteAllText(Path.Combine(dir, "LorlaZa.exe.config"),
                File.ReadAllText(Path.Combine(bin, "LorlaZa.exe.config")).Replace("\"SMSTimerByMinute\" value=\"1\"", $"\"SMSTimerByMinute\" value=\"{minutes}\""));
            var lockFile = Path.Combine(dir, "LorlaZa.lock");
            eventLog = Path.Combine(dir, "eventlog");
            // Without --no-daemon, mono-service detaches, so the wait below returns while the
            // service keeps running.
            var start = new ProcessStartInfo("mono-service", $"-l:{lockFile} -d:{dir} LorlaZa.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            Process.Start(start).WaitForExit();
            return lockFile;
        }

        [Fact]
        public void RunsUnderMonoServiceSendingOnEachTick()
        {
            SendingTests.UseArmanKavosh(StandIns.Serial);
            SendingTests.Queue("09120000010", "سلام", false);
            // 0.05 minutes is a 3-second timer, so the queued message goes out within the first
            // ticks.
            var lockFile = Start("0.05", out var eventLog);
            try
            {
                SendingTests.WaitUntilSent(1);
                // The gateway reports the number with its leading 0 replaced by 98: 09120000010
                // becomes 989120000010.
                Assert.Equal("به شماره 989120000010 پیامک ارسال شد  StatusCode=0", SendingTests.ReturnCode("09120000010"));
                Assert.True(Logged(eventLog, "Successful start."));
                Assert.True(Logged(eventLog, "SendSMS has Started! Refresh any 0.05 minute"));
                Signal("USR1", lockFile);
                Assert.True(Logged(eventLog, "WelvevikSMSService has Paused!"));
                Signal("USR2", lockFile);
                Assert.True(Logged(eventLog, "WelvevikSMSService has Continued!"));
            }
            finally
            {
                // Stopping in finally keeps a failed assertion from leaving the service running
                // after the test.
                Signal("TERM", lockFile);
            }
            Assert.True(Logged(eventLog, "WelvevikSMSService has Stopped!"));
        }

        [Fact]
        public void LogsATimerSettingThatIsNoNumberAndKeepsRunning()
        {
            var lockFile = Start("abc", out var eventLog);
            try
            {
                // The stop message and the parse error arrive joined, with no separator between
                // them.
                Assert.True(Logged(eventLog, "WelvevikSMSService has Stopped!Input string was not in a correct format."));
                Assert.False(Process.GetProcessById(int.Parse(File.ReadAllText(lockFile).Trim())).HasExited);
            }
            finally
            {
                Signal("TERM", lockFile);
            }
        }

        [Fact]
        public void InstallsWithInstallUtil()
        {
            var install = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe LorlaZa.exe")
            {
                UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            using (var process = Process.Start(install))
            {
                // Standard output is read to the end before waiting, so a full pipe cannot block
                // the installer.
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                Assert.Contains("OnCommitted", output);
            }
        }
    }
}
