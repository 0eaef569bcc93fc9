/*
 * Runs UpdateAgent.exe under mono-service as a separate process and checks what it writes and
 * reports. SeedHost runs SeedMachine.exe with a controller URL, and StartHost launches the
 * service; Configure points both at the same MONO_REGISTRY_PATH folder, so the service reads the
 * registry the seeder wrote. The first test gives the service a port that nothing answers on here,
 * then checks the CSV trace and the event log for the failed report. SelfUpdateOutcome lets the
 * service exit for a self-update, waits for the new self-update log, then starts the service again
 * to collect the single status it reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    /// <summary>
    /// UpdateAgent.exe run by mono-service as its users run it, on a registry of its own seeded by
    /// the setup's SeedMachine.exe.
    /// </summary>
    public class ServiceHostTests
    {
        /// <summary>
        /// StartHost uses this as the working directory, so the relative "UpdateAgent.exe" argument
        /// resolves to the copy next to the test assembly.
        /// </summary>
        private static readonly string AgentFolder = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void Service_TracesItsFirstTickToTheCsvFile_LogsTheUnansweredControllerAndKeepsRunning()
        {
            string csv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Obrotro", "Update Services", "Logs", "VdaUpdateServiceLogs.csv");
            // Deleting the trace first means the waits and asserts below see only lines written by
            // this run.
            File.Delete(csv);
            string events = Path.Combine(Machine.Temp, "host-events");
            // MONO_EVENTLOG_TYPE=local:path makes Mono's EventLog write entries as files under
            // that folder, which the second wait below searches.
            using (Process host = StartHost(SeedHost(Machine.NextPort()), "MONO_EVENTLOG_TYPE=local:" + events))
            {
                Machine.WaitFor(() => Machine.Lines(csv).Any(line => line.Contains("OnTimerTickUpdater Checking for Updates")), "the first tick's trace");
                Machine.WaitFor(() => Directory.Exists(events) && Directory.EnumerateFiles(events, "*", SearchOption.AllDirectories)
                    .Any(file => File.ReadAllText(file).Contains("VersionReportUnknown")), "the failed version report's event");

                string[] trace = Machine.Lines(csv);
                // A CSV line is a run of quoted fields, with the level second and the module name
                // third.
                Assert.Contains(trace, line => line.StartsWith("\"") && line.Contains("\",\"Info\",\"VdaUpdateServiceTraceModuleInstaller\",\"") && line.Contains("Reporting Versions once from RunUpdater"));
                Assert.Contains(trace, line => line.Contains("\"Error\"") && line.Contains("HttpRequestException"));
                // The service must still be running after the failed report; it is killed
                // explicitly because disposing the Process object does not end the process.
                Assert.False(host.HasExited);
                host.Kill();
            }
        }

        [Fact]
        public void SelfUpdate_StartsTheSelfUpdateAndExits_ThenReportsTheOutcomeAfterTheRestart()
        {
            Assert.Equal("Succeeded: Upgrade completed successfully or is already up to date", SelfUpdateOutcome());
            // The extra variable makes the install fail, so the status carries error 1603 instead
            // of success.
            Assert.Equal("Failed: Upgrade failed: Error 1603: installation of ObrotroUpgradeAgent_x64.msi failed.", SelfUpdateOutcome("STANDIN_INSTALL_FAIL=1"));
        }

        private static string SelfUpdateOutcome(params string[] environment)
        {
            using (var controller = new Controller(seed: false))
            {
                controller.Serve("selfupdate");
                string registry = SeedHost(controller.Port);
                // Takes a baseline count of self-update logs, 0 when the folder does not exist
                // yet, so the wait below can detect the log this run adds.
                int logs = Directory.Exists(Machine.InstallLogs) ? Directory.GetFiles(Machine.InstallLogs, "SelfUpdate_*.log").Length : 0;
                using (Process host = StartHost(registry, environment))
                {
                    // The service is expected to stop by itself within 120000 ms (two minutes).
                    Assert.True(host.WaitForExit(120000), "The service did not exit for the self-update.");
                }

                // Two downloads under /files/ are expected for one self-update.
                Assert.Equal(2, controller.Calls("GET", "/files/").Length);
                string[] selfUpdateLogs() => Directory.GetFiles(Machine.InstallLogs, "SelfUpdate_*.log").OrderBy(log => log).ToArray();
                // Logs are sorted by name and the newest is taken; the wait ends once a log has
                // been added and that newest log has exactly two lines.
                Machine.WaitFor(() => selfUpdateLogs().Length > logs && Machine.Lines(selfUpdateLogs().Last()).Length == 2, "the self-update");
                // No outcome is reported before the restart.
                Assert.Empty(controller.Statuses());
                // The second start passes no extra variables.
                using (Process host = StartHost(registry))
                {
                    Machine.WaitFor(() => controller.Statuses().Any(), "the outcome");
                    host.Kill();
                }

                // Single throws if the restarted service reported more than one status.
                return controller.Statuses().Single();
            }
        }

        private static string SeedHost(int port)
        {
            string registry = Path.Combine(Machine.Temp, "host-registry-" + port);
            // The seeder gets the controller's base URL, and the method waits for it to exit so
            // the registry is complete before any host starts.
            Process seed = Process.Start(Configure(new ProcessStartInfo("mono", $"\"{Path.Combine(Machine.Run, "bin", "SeedMachine.exe")}\" http://localhost:{port}/"), registry));
            seed.WaitForExit();
            return registry;
        }

        private static Process StartHost(string registry, params string[] environment)
        {
            // The lock file name adds a new GUID in "N" format (32 hex digits, no hyphens), so two
            // starts on the same registry, as in SelfUpdateOutcome, never share a lock file.
            var start = new ProcessStartInfo("mono-service", $"--debug -l:{registry}-{Guid.NewGuid():N}.lock UpdateAgent.exe") { WorkingDirectory = AgentFolder };
            foreach (string variable in environment)
            {
                // Splits at the first '=' only: "A=b=c" sets A to "b=c". An entry with no '=' gets
                // the whole text as both name and value, because IndexOf returns -1 and
                // Substring(0) returns the entire string.
                start.EnvironmentVariables[variable.Split('=')[0]] = variable.Substring(variable.IndexOf('=') + 1);
            }

            return Process.Start(Configure(start, registry));
        }

        private static ProcessStartInfo Configure(ProcessStartInfo start, string registry)
        {
            // Process.Start throws if UseShellExecute is true while EnvironmentVariables has been
            // changed, so it is turned off here.
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            return start;
        }
    }
}
