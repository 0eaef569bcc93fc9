/*
 * Tests the update agent in process. Each test has a Controller serve a named schedule, runs the
 * agent with ServiceRun.Start or Tick, and then checks the controller's recorded requests and
 * statuses and the lines added to the setup and shutdown logs. A successful upgrade reports
 * nothing on the run that installs; a second Start, standing for the service after the restart,
 * reports the outcome. The logs persist across tests, so tests count lines before acting and
 * assert only on the lines added afterwards. Failure cases change the served upgrade through a
 * callback, so each tick reaches a different validation or download error.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Xunit;

namespace Obrotro.UpdateServices.UpdateAgent.Tests
{
    public class UpgradeTests
    {
        /// <summary>
        /// Each setup run adds a line to this log, and the asserts read that line's end: the setup
        /// command line followed by "exit code N".
        /// </summary>
        private static readonly string SetupLog = Path.Combine(Machine.InstallLogs, "VdaSetup.log");
        /// <summary>
        /// Each restart request adds a line to this log.
        /// </summary>
        private static readonly string ShutdownLog = Path.Combine(Machine.Run, "bin", "shutdown-requests.log");
        /// <summary>
        /// The leading and trailing spaces let the switches join the setup file name on one side
        /// and any extra switches on the other, matching the logged command line exactly.
        /// </summary>
        private const string Switches = " /noreboot /noresume /quiet /no_mediafoundation_ack ";

        [Fact]
        public void VdaUpgrade_DownloadsChecksAndRunsTheSetup_ThenReportsSucceededAfterTheRestart()
        {
            using (var controller = new Controller())
            {
                controller.Serve("vda");
                int restarts = Machine.Lines(ShutdownLog).Length;
                ServiceRun.Start();

                // The setup is downloaded exactly once, with the query string of the package's
                // download URL.
                Assert.Single(controller.Calls("GET", "/files/VDAWorkstationSetup_2212.exe?sv=2026-12-01&sig=standin-token"));
                Assert.EndsWith("VDAWorkstationSetup_2212.exe" + Switches + "/components VDA exit code 0", Machine.Lines(SetupLog).Last());
                // Only the lines added by this run are taken, and exactly one forced, immediate
                // restart is expected.
                Assert.EndsWith("shutdown.exe /r /f /t 0", Assert.Single(Machine.Lines(ShutdownLog).Skip(restarts)));
                Assert.Empty(controller.Statuses());

                // Starting the run again stands for the service coming back after the restart;
                // only now is the outcome reported.
                ServiceRun.Start();

                Assert.Equal(new[] { "Succeeded: Upgrade completed successfully or is already up to date" }, controller.Statuses());
                Assert.Equal("Idle", UpdateAgent.State);
                Assert.Equal(InstallManager.InstallManagerState.Idle, new InstallManager(null, null).State);
            }
        }

        [Fact]
        public void VdaUpgrade_FromACustomerUncPath_RunsTheSetupAsServerVdi_WhileAServerDownloadsItsOwnSetup()
        {
            using (var controller = new Controller(serverVdi: "1"))
            {
                controller.Serve("vda-unc");
                ServiceRun.Start();

                // Nothing is requested under /files/, so the setup comes from the customer
                // location and not from a download.
                Assert.Empty(controller.Calls("GET", "/files/"));
                Assert.EndsWith("VDAWorkstationSetup_2212.exe" + Switches + "/servervdi /components VDA exit code 0", Machine.Lines(SetupLog).Last());

                ServiceRun.Start();

                Assert.Equal(new[] { "Succeeded: Upgrade completed successfully or is already up to date" }, controller.Statuses());
            }

            // The customer location names a workstation setup only: a server takes the server setup from the default location.
            using (var controller = new Controller(productType: "TS"))
            {
                controller.Serve("vda-unc");
                ServiceRun.Start();

                // With product type TS, the server setup is fetched from the controller's /files/
                // location.
                Assert.Single(controller.Calls("GET", "/files/VDAServerSetup_2212.exe?sv="));
                Assert.EndsWith("VDAServerSetup_2212.exe" + Switches + "/components VDA exit code 0", Machine.Lines(SetupLog).Last());
            }
        }

        [Fact]
        public void VdaUpgrade_ExitCode3_ResumesTheSetupAfterTheRestart_ThenRestartsAgain()
        {
            using (var controller = new Controller())
            {
                controller.Serve("vda");
                int restarts = Machine.Lines(ShutdownLog).Length;
                // The variable makes the setup exit with code 3; it is cleared in a finally block
                // so that later runs see exit code 0 even if Start throws.
                Environment.SetEnvironmentVariable("STANDIN_SETUP_EXIT_CODE", "3");
                try
                {
                    ServiceRun.Start();
                }
                finally
                {
                    Environment.SetEnvironmentVariable("STANDIN_SETUP_EXIT_CODE", null);
                }

                Assert.EndsWith("exit code 3", Machine.Lines(SetupLog).Last());
                ServiceRun.Start();

                // After the restart the agent runs XenDesktopVDASetup.exe with only the base
                // switches, that is, no /components, and this run ends with exit code 0.
                Assert.EndsWith("XenDesktopVDASetup.exe /noreboot /noresume /quiet exit code 0", Machine.Lines(SetupLog).Last());
                // One restart follows the exit code 3 run and one follows the resumed run, so two
                // requests are added.
                Assert.Equal(2, Machine.Lines(ShutdownLog).Length - restarts);
                Assert.Empty(controller.Statuses());

                ServiceRun.Start();

                Assert.Equal(new[] { "Succeeded: Upgrade completed successfully or is already up to date" }, controller.Statuses());
            }
        }

        [Fact]
        public void VdaUpgrade_NotNewerThanTheInstalledVersion_IsSucceededWithoutDownload()
        {
            using (var controller = new Controller())
            {
                controller.Serve("vda-current");
                ServiceRun.Start();

                // The served version is not newer than the installed one, so success is reported
                // without any download.
                Assert.Empty(controller.Calls("GET", "/files/"));
                Assert.Equal(new[] { "Succeeded: Upgrade completed successfully or is already up to date" }, controller.Statuses());
            }
        }

        [Fact]
        public void Schedule_WithAnUntrustedOrForeignCertificateOrAnAlteredPackageList_IsAValidationError()
        {
            using (var controller = new Controller())
            {
                // A single run is ticked once for each schedule, so the statuses arrive in the
                // order the schedules are served.
                var run = ServiceRun.Start();
                foreach (string schedule in new[] { "cert-untrusted", "cert-subject", "tampered" })
                {
                    controller.Serve(schedule);
                    run.Tick();
                }

                // All three schedules fail validation before any package is downloaded.
                Assert.Empty(controller.Calls("GET", "/files/"));
                Assert.Equal(3, controller.Statuses().Length);
                Assert.StartsWith("ValidationError: Unable to perform upgrade validation checks.", controller.Statuses()[0]);
                Assert.Equal("ValidationError: Public key certificate validation failed (subject validation)", controller.Statuses()[1]);
                Assert.Equal("ValidationError: Metadata validation failed", controller.Statuses()[2]);
                Assert.Equal("Idle", UpdateAgent.State);
            }
        }

        [Fact]
        public void Package_WithAWrongHashThumbprintChainOrSubject_FailsWithoutRunningTheSetup()
        {
            using (var controller = new Controller())
            {
                var run = ServiceRun.Start();
                // This baseline lets the last assert prove that no setup ran for any of the four
                // packages.
                int setups = Machine.Lines(SetupLog).Length;
                controller.Serve("bad-hash");
                run.Tick();
                // The file is signed by other-signer while the listed thumbprint is signer's, so
                // both the thumbprint check and the subject check fail.
                ServeWorkstationSetup(controller, "foreign-signer", "other-signer", "signer");
                run.Tick();
                // The file signer and the listed signer match, so only the chain check fails.
                ServeWorkstationSetup(controller, "untrusted-root", "untrusted-signer", "untrusted-signer");
                run.Tick();
                // The thumbprint matches, but the subject check still fails.
                ServeWorkstationSetup(controller, "other-subject", "other-signer", "other-signer");
                run.Tick();

                string[] statuses = controller.Statuses();
                Assert.True(statuses.Length == 4, string.Join("\n", statuses));
                Assert.All(statuses, status => Assert.StartsWith("Failed: Upgrade failed: Error : Package validation failed.", status));
                // The bad-hash schedule lists the hash of a different file as the expected value.
                Assert.Contains($"Hash validation failed (package hash: {Machine.Hash("VDAWorkstationSetup_2212.exe")}, expected: {Machine.Hash("Obrotro.UpdateServices.SelfUpdate.exe")})", statuses[0]);
                Assert.DoesNotContain("thumbprint", statuses[0]);
                Assert.Contains("Certificate thumbprint validation failed. Certificate validation failed (failure type: Subject)", statuses[1]);
                Assert.EndsWith("Certificate validation failed (failure type: Chain). , ReleaseName: 2212.0.0.0 File: VDAWorkstationSetup_2212.exe", statuses[2]);
                Assert.DoesNotContain("thumbprint", statuses[3]);
                Assert.Contains("(failure type: Subject)", statuses[3]);
                Assert.Equal(setups, Machine.Lines(SetupLog).Length);
            }
        }

        [Fact]
        public void Upgrade_WithNoPackageForTheMachineTypeAFailedDownloadOrAForeignPackageName_Fails()
        {
            using (var controller = new Controller())
            {
                var run = ServiceRun.Start();
                // Baseline count of the trace line, because the first failure's details appear
                // only in the trace.
                int noPackage = Machine.Trace.Count("No update package found matching this machine type.");
                // Removing installer 1 and switching the product type to TS leaves no package that
                // matches this machine type.
                controller.Serve("vda", upgrade => upgrade.VDAPackageInfo.Installers.RemoveAt(1));
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Install\HDX", "ProductType", "TS");
                run.Tick();
                // The product type is set back to WS so that the next ticks match the workstation
                // package again.
                Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Install\HDX", "ProductType", "WS");
                // A new upgrade ID with a download path the controller answers with NotFound.
                controller.Serve("vda", upgrade => { upgrade.UpgradeId = "missing"; upgrade.VDAPackageInfo.Installers[0].DownloadPath = "missing.exe"; });
                run.Tick();
                // Renaming installer 1 makes its package name invalid when the download is
                // validated.
                controller.Serve("selfupdate", upgrade => upgrade.VDAPackageInfo.Installers[1].PackageName = "Other.msi");
                run.Tick();

                string[] statuses = controller.Statuses();
                Assert.Equal(3, statuses.Length);
                // A failure of the VDA setup's configuration reports no details; the trace has them.
                Assert.Equal("Failed: Upgrade failed: No error details", statuses[0]);
                Assert.Equal(noPackage + 1, Machine.Trace.Count("No update package found matching this machine type."));
                Assert.StartsWith("Failed: Upgrade failed: Download Failed: Download Failed with Status: NotFound", statuses[1]);
                Assert.StartsWith("Failed: Upgrade failed: VusUpdateConfig.OnDownloadAndValidate: PackageName: Other.msi is Invalid.", statuses[2]);
                // Across all three ticks, only one request is made under /files/.
                Assert.Single(controller.Calls("GET", "/files/"));
            }
        }

        /// <summary>
        /// Serves the workstation setup signed by fileSigner, with its true hash and the thumbprint of
        /// listedSigner, under a new upgrade ID.
        /// </summary>
        private static void ServeWorkstationSetup(Controller controller, string upgradeId, string fileSigner, string listedSigner)
        {
            // Sets each installer field in turn. The hash is computed from the file actually
            // served, so the hash check passes and only the thumbprint, chain or subject checks
            // can fail.
            controller.Serve("vda", upgrade =>
            {
                upgrade.UpgradeId = upgradeId;
                Installer setup = upgrade.VDAPackageInfo.Installers[0];
                setup.DownloadPath = fileSigner + "/" + setup.PackageName;
                setup.PackageHash = Machine.Hash(setup.DownloadPath);
                setup.Thumbprint = Machine.Thumbprint(listedSigner);
            });
        }
    }
}
