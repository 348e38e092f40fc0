// Job 1: the service starts under Mono's service host, ticks, and stops; the mail sender's error path.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BELVANO.WISHCommonFunction;
using Xunit;

namespace PelneLin.Tests
{
    public class ServiceTests
    {
        static readonly string FsBinDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Polls every 200 ms for up to LiSeconds * 5 tries, so 30 gives 150 tries, about 30
        /// seconds; the extra check after the loop still counts a condition that turns true during
        /// the last sleep, and 0 seconds skips the loop and checks just once.
        /// </summary>
        static bool WaitFor(Func<bool> LoCheck, int LiSeconds)
        {
            for (int LiTry = 0; LiTry < LiSeconds * 5; LiTry++)
            {
                if (LoCheck()) return true;
                Thread.Sleep(200);
            }
            return LoCheck();
        }

        [Fact]
        public void ServiceStartsUnderMonoServiceTicksAndStops()
        {
            // The service's own config, as the README's start writes it, with a tick every second.
            string LsConfig = File.ReadAllText(Path.Combine(FsBinDir, "PelneLin.Tests.dll.config"))
                .Replace("key=\"Interval\" value=\"600\"", "key=\"Interval\" value=\"0\"");
            // Saved under the service's exe name so the mono-service process reads it as its own
            // app config; the source is the test assembly's config with the interval set to 0.
            File.WriteAllText(Path.Combine(FsBinDir, "PelneLin.exe.config"), LsConfig);
            // Clearing Logs means LogText sees only this run, so an older "Service Stopped" line
            // cannot pass the last assertion.
            if (Directory.Exists(Path.Combine(FsBinDir, "Logs")))
                Directory.Delete(Path.Combine(FsBinDir, "Logs"), true);
            // A fresh lock path per run; mono-service writes the service's process id into the
            // file given by -l:, which the finally block reads to stop it.
            string LsLock = Path.Combine(Path.GetTempPath(), "pelnelin-test-" + Guid.NewGuid().ToString("N") + ".lock");

            ProcessStartInfo LoStart = new ProcessStartInfo("mono-service", "-d:" + FsBinDir + " -l:" + LsLock + " PelneLin.exe R") { UseShellExecute = false };
            // MONO_IOMAP=all lets Mono resolve paths regardless of case and backslashes.
            LoStart.EnvironmentVariables["MONO_IOMAP"] = "all";
            // Only the launcher is awaited here; the test then polls the log rather than the
            // process to see the service running.
            Process.Start(LoStart).WaitForExit();
            try
            {
                Assert.True(WaitFor(() => TestSchedule.LogText().Contains("Step 2 : Service Interval Started"), 30), TestSchedule.LogText());
            }
            finally
            {
                // Runs even when the start assertion fails, so no service process is left behind;
                // kill sends the default terminate signal to the process id read from the lock
                // file, and the log must then show "Service Stopped".
                WaitFor(() => File.Exists(LsLock), 10);
                Process.Start("kill", File.ReadAllText(LsLock).Trim()).WaitForExit();
            }
            Assert.True(WaitFor(() => TestSchedule.LogText().Contains("Service Stopped"), 30), TestSchedule.LogText());
        }

        [Fact]
        public void MailToAnUnreachableServerGivesFalseWithTheReason()
        {
            // The tests mail to a pickup folder; this one runs where the config names a closed SMTP port.
            string LsConfig = Path.Combine(FsBinDir, "unreachable-smtp.config");
            File.WriteAllText(LsConfig, "<configuration><system.net><mailSettings><smtp deliveryMethod=\"Network\"><network host=\"127.0.0.1\" port=\"9\" /></smtp></mailSettings></system.net></configuration>");
            // A separate AppDomain gets its own ConfigurationFile, so the unreachable SMTP
            // settings apply only to this call and the other tests keep the pickup folder.
            AppDomain LoDomain = AppDomain.CreateDomain("smtp", null, new AppDomainSetup { ApplicationBase = FsBinDir, ConfigurationFile = LsConfig });
            try
            {
                // DoCallBack takes a static method with no arguments, so the result and the reason
                // come back through the domain's SetData and GetData.
                LoDomain.DoCallBack(SendToUnreachable);
                Assert.False((bool)LoDomain.GetData("sent"));
                Assert.Contains("refused", (string)LoDomain.GetData("message"));
            }
            finally
            {
                AppDomain.Unload(LoDomain);
            }
        }

        static void SendToUnreachable()
        {
            string LsMessage = null;
            // SendMail_SMTP reports the outcome as its return value and puts the reason into
            // LsMessage through the ref parameter.
            bool LbSent = new clsWishMailSender(new object[16]).SendMail_SMTP("to@pelnelin.local", "", "from@pelnelin.local", "subject", "<b>body</b>", "127.0.0.1", "PDF", DateTime.Now.ToString(), "", "PROL", "AGL", "", ref LsMessage);
            AppDomain.CurrentDomain.SetData("sent", LbSent);
            AppDomain.CurrentDomain.SetData("message", LsMessage);
        }
    }
}
