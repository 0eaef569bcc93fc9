/*
 * Runs one update of the VDA component through download, validation, install, resume and reboot
 * hooks that read and write a shared install manager. OnDownloadAndValidate compares the
 * registry's installed version with the release version, picks the server or workstation installer
 * from the registry product type, and fetches it over HTTPS or a UNC path into manager.UpdateFile.
 * It then checks that file's SHA-256 hash, certificate thumbprint and certificate validity.
 * OnInstall runs that file with silent switches plus any configured command, so it relies on
 * UpdateFile being set first; OnResume reruns a setup executable under common application data.
 * Both map the exit code through SetManagerState, and OnReboot marks the manager Done unless a
 * failure state is already recorded.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.ServiceProcess;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Each hook checks for a null manager and reports outcomes through manager.State and
    /// manager.Error rather than return values.
    /// </summary>
    internal class CvadUpdateConfig : IInstallConfig
    {
        /// <summary>
        /// Used only for HTTPS downloads; UNC downloads do not need it.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        public CvadUpdateConfig(IHttpClientFactory httpClientFactory)
        {
            CustomLogger.TraceInfo("New Object Instantiation:CvadUpdateConfig");
            _httpClientFactory = httpClientFactory;
        }

        public void OnInstall(IInstallManager manager)
        {
            // The leading and trailing spaces keep appended switches apart, e.g. with ServerVDI
            // set to 1 and a configured command "/x" the result is " /noreboot /noresume /quiet
            // /no_mediafoundation_ack /servervdi /x".
            string command = " /noreboot /noresume /quiet /no_mediafoundation_ack ";
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }
            // A missing value reads as the default 0, so /servervdi is added only when the value
            // is exactly 1.
            if (VersionHelper.GetRegistryKeyValue<int>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Obrotro Virtual Desktop Agent", "ServerVDI", 0) == 1)
            {
                command += "/servervdi ";
            }

            string commandFromConfig = manager.UpgradeInfo.Command;
            CustomLogger.TraceInfo("default command is {0}", command);
            CustomLogger.TraceInfo("Additional Components Installation command is {0}", commandFromConfig);

            if (!string.IsNullOrEmpty(commandFromConfig))
            {
                command += commandFromConfig;
            }
            CustomLogger.TraceInfo("Concatenated command is {0}", command);
            // The exit code is cast straight to InstallerResult, so a code with no named member
            // still reaches SetManagerState and falls into its default branch, giving Failure.
            var result = (InstallerResult)Utility.RunProcessSync(manager.UpdateFile, command, true);
            SetManagerState(manager, result);
        }

        /// <inheritdoc />
        public void OnReboot(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }
            // Only the three failure states survive; any other state, including one left by
            // OnInstall, is replaced with Done.
            if (manager.State != InstallManager.InstallManagerState.Failure
                && manager.State != InstallManager.InstallManagerState.DownloadFailure
                && manager.State != InstallManager.InstallManagerState.ValidationFailure)
            {
                manager.State = InstallManager.InstallManagerState.Done;
            }
        }

        public void OnResume(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }
            // This path is fixed and does not use manager.UpdateFile.
            var update = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "Obrotro\\XenDesktopSetup",
                    "XenDesktopVDASetup.exe");
            // A missing executable is treated as a finished install, so the manager is set to Done
            // instead of Failure.
            if (!System.IO.File.Exists(update))
            {
                CustomLogger.TraceError("Temporary files are cleared after successful installation.");
                manager.State = InstallManager.InstallManagerState.Done;
                return;
            }
            // The resume run passes only the base switches, without /no_mediafoundation_ack,
            // /servervdi or the configured command that OnInstall adds.
            var result = (InstallerResult)Utility.RunProcessSync(
                    update, " /noreboot /noresume /quiet ", true);
            SetManagerState(manager, result);
        }

        public void OnDownloadAndValidate(IInstallManager manager)
        {
            String errLog;

            // These are declared outside both try blocks so the second block and both catch
            // handlers can read them. installerDetails is non-null whenever the second block runs,
            // because the first block returns on every path that leaves it null.
            Installer installerDetails = null;
            string downloadLink = null, downloadFile = null, downloadFileName = null;
            bool customerSpecifiedDownloadLocationUsed = false;

            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }

            try
            {
                // Find returns null when no VDA component is configured; reading comp.RegKey then
                // throws, and the catch below turns that into DownloadFailure.
                var comp = ComponentConfiguration.GetAll().Find(component => component.ComponentType == ComponentType.VDA);
                CustomLogger.TraceInfo("Installed Version on VDA using VersionHelper " + VersionHelper.GetStringRegistryKeyValue(comp.RegKey, comp.ValueName));
                // If the registry string is not a valid version, the Version constructor throws
                // and the download stage ends with DownloadFailure.
                Version installedVersion = new Version(VersionHelper.GetStringRegistryKeyValue(comp.RegKey, comp.ValueName));
                Version releasedVersion = new Version(manager.UpgradeInfo.ReleaseVersion);
                CustomLogger.TraceInfo("Installed Version on VDA " + installedVersion.ToString() + " Released Version " + releasedVersion.ToString());
                //   Compare with current component version. Return if version is same or greater than release version
                if (releasedVersion.CompareTo(installedVersion) <= 0)
                {
                    // Reached when CompareTo is zero or negative, e.g. released 7.1 against
                    // installed 7.2 gives -1, and equal versions end here too.
                    CustomLogger.TraceError("Already at the most recent version.");
                    manager.State = InstallManager.InstallManagerState.Done;
                    return;
                }
                CustomLogger.TraceInfo("Download the Installers for version " + releasedVersion.ToString());

                var vdaPackageInfo = manager.UpgradeInfo.VDAPackageInfo;
                // Prefix matching takes the first installer whose name starts with each prefix;
                // either variable is null when no name matches.
                var vdaWorkstationSetup = vdaPackageInfo.Installers.FirstOrDefault(i => i.PackageName.StartsWith("VDAWorkstationSetup", StringComparison.InvariantCulture));
                var vdaServerSetup = vdaPackageInfo.Installers.FirstOrDefault(i => i.PackageName.StartsWith("VDAServerSetup", StringComparison.InvariantCulture));

                // Only "TS" selects the server package and only "WS" the workstation package,
                // compared case-sensitively. An empty or any other value leaves installerDetails
                // null and ends with Failure, not DownloadFailure.
                string productType = VersionHelper.GetRegistryKeyValue<string>(@"HKEY_LOCAL_MACHINE\SOFTWARE\Obrotro\Install\HDX", "ProductType", string.Empty);
                if (!string.IsNullOrEmpty(productType))
                {
                    if (productType.Equals("TS", StringComparison.InvariantCulture))
                    {
                        installerDetails = vdaServerSetup;
                    }
                    else if (productType.Equals("WS", StringComparison.InvariantCulture))
                    {
                        installerDetails = vdaWorkstationSetup;
                    }
                }
                if (installerDetails == null)
                {
                    errLog = "No update package found matching this machine type.";
                    CustomLogger.TraceError(errLog);
                    manager.Error = errLog;
                    manager.State = InstallManager.InstallManagerState.Failure;
                    return;
                }

                // For CVAD specify the customer download location if provided
                (downloadLink, downloadFile, downloadFileName, customerSpecifiedDownloadLocationUsed) = GetDownloadInfo(manager.UpgradeInfo, installerDetails, productType);
                // downloadFile is logged here, not downloadLink, so in the default case the query
                // part added by GetDownloadInfo stays out of this trace.
                CustomLogger.TraceInfo("Downloading file: " + downloadFile + ", file: " + downloadFileName);
                DateTime startTime = DateTime.UtcNow;

                // A relative or malformed string makes the Uri constructor throw, which the catch
                // turns into DownloadFailure.
                Uri link = new Uri(downloadLink);

                // Only https and UNC paths are accepted; plain http or a local file URI reaches
                // the ArgumentException below.
                if (link.Scheme == Uri.UriSchemeHttps)
                {
                    // The asynchronous download is awaited synchronously, so this hook blocks
                    // until the file is fetched or the download throws.
                    manager.UpdateFile = DownloadManager.DownloadFileAsync(_httpClientFactory, downloadLink, manager.UpgradeInfo.ComponentType.ToString(), downloadFileName).GetAwaiter().GetResult();
                }
                else if (link.IsUnc)
                {
                    manager.UpdateFile = DownloadManager.DownloadFileFromUncPathAsync(downloadLink, manager.UpgradeInfo.ComponentType.ToString(), downloadFileName).GetAwaiter().GetResult();
                }
                else
                {
                    throw new ArgumentException($"Invalid or unsupported download URI scheme. URI: {link}");
                }

                // Convert.ToInt32 rounds the double to the nearest integer, so a 20-second
                // download logs 0 minutes and a 90-second one (1.5) logs 2.
                int downloadTime = Convert.ToInt32(DateTime.UtcNow.Subtract(startTime).TotalMinutes);
                CustomLogger.TraceInfo($"Download completed in {downloadTime} minutes: {manager.UpdateFile}");

                // The success event is logged before the file's existence is checked, so it can be
                // followed by an UpdateFileNotFound warning.
                if (customerSpecifiedDownloadLocationUsed)
                {
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadCustomerLocationSuccessful, downloadLink);
                }
                else
                {
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadUpdatedFileSuccessful);
                }

                // A missing file gives DownloadFailure without throwing, so the catch below and
                // its error event are skipped.
                if (string.IsNullOrEmpty(manager.UpdateFile) || !System.IO.File.Exists(manager.UpdateFile))
                {
                    errLog = "Update file not found or not accessible, file: " + manager.UpdateFile;
                    CustomLogger.TraceError(errLog);
                    CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.UpdateFileNotFound, Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errLog);
                    manager.Error = errLog;
                    manager.State = InstallManager.InstallManagerState.DownloadFailure;
                    return;
                }
            }
            catch (Exception e)
            {
                errLog = "Download Failed: " + e.Message + " " + e.StackTrace;
                CustomLogger.TraceError(errLog);
                // The flag is still false if the failure happened before GetDownloadInfo returned,
                // so early failures log the default DownloadFailed event.
                if (customerSpecifiedDownloadLocationUsed)
                {
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.DownloadCustomerLocationSpecifiedFailed, downloadLink, Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errLog);
                }
                else
                {
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.DownloadFailed, Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errLog);
                }
                manager.Error = errLog;
                manager.State = InstallManager.InstallManagerState.DownloadFailure;
                return;
            }

            try
            {
                // All three checks run even when an earlier one fails, so the exception can report
                // every failed check at once.
                string calculatedHash = PackageHashValidation.CalculateSHA256Hash(manager.UpdateFile);

                bool hashValidationSuccess = PackageHashValidation.CompareHash(calculatedHash, installerDetails.PackageHash);

                bool thumbprintValidationSuccess = PackageSignatureValidation.VerifyThumbprint(manager.UpdateFile, installerDetails);

                (bool certValidationSuccess, CertificateValidationFailureType? certValidationFailureType) = PackageSignatureValidation.CheckIfCertificateIsValid(manager.UpdateFile);

                CustomLogger.TraceInfo($"Package Hash Validation: {hashValidationSuccess}");
                CustomLogger.TraceInfo($"Package Certificate Thumbprint Validation: {thumbprintValidationSuccess}");
                CustomLogger.TraceInfo($"Package Certificate Validation: {certValidationSuccess}");

                // Any one false result fails validation; the flags recorded are the inverse of
                // each result.
                if (!hashValidationSuccess || !thumbprintValidationSuccess || !certValidationSuccess)
                {
                    // Both hashes are upper-cased so the message shows them in the same case
                    // whatever case each source used.
                    throw new PackageValidationException
                    {
                        HashValidationFailed = !hashValidationSuccess,
                        CalculatedHash = calculatedHash.ToUpper(),
                        ExpectedHash = installerDetails.PackageHash.ToUpper(),
                        ThumbprintValidationFailed = !thumbprintValidationSuccess,
                        CertificateValidationFailed = !certValidationSuccess,
                        CertificateValidationFailureType = certValidationFailureType
                    };
                }
            }
            catch (Exception e)
            {
                // The log names the customer path when that location was used, otherwise the
                // package name from the upgrade info.
                var packageName = customerSpecifiedDownloadLocationUsed ? downloadFile : installerDetails.PackageName;
                // A validation exception contributes its built message, e.g. failed hash and
                // thumbprint give "Package validation failed. Hash validation failed (...).
                // Certificate thumbprint validation failed."; any other exception contributes its
                // full text including stack trace.
                string errMessage = e is PackageValidationException ? e.Message : $"Package validation unexpected error: {e}";
                errLog = "Error : " + errMessage + " , ReleaseName: " + manager.UpgradeInfo.ReleaseVersion
                           + " File: " + packageName;

                CustomLogger.TraceError(errLog);
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.PackageValidationFailed, Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errLog);
                manager.Error = errLog;
                // Unlike the download stage, this catch does not return early, but it is the last
                // step so the method ends here either way.
                manager.State = InstallManager.InstallManagerState.ValidationFailure;
            }
        }

        /// <summary>
        /// Maps the setup exit result onto the manager; the first three success cases set a flag
        /// and leave State unchanged.
        /// </summary>
        private bool SetManagerState(
            IInstallManager manager,
            InstallerResult result)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.");
                throw new ArgumentNullException(nameof(manager));
            }
            switch (result)
            {
                // A partial success that needs a reboot asks for a resume, which leads to OnResume
                // rerunning the setup executable.
                case InstallerResult.PartialSuccessAndRebootNeeded:
                    manager.Resume = true;
                    return true;
                case InstallerResult.SuccessRebootNeeded:
                    manager.Reboot = true;
                    return true;
                // Plain Success also requests a reboot, the same as SuccessRebootNeeded.
                case InstallerResult.Success:
                    manager.Reboot = true;
                    return true;
                // A newer published version ends this run as Done rather than as a failure.
                case InstallerResult.NewerVersionFound:
                    manager.State = InstallManager.InstallManagerState.Done;
                    return true;
                // Every other result, including PartialSuccess, FailureAndRebootNeeded,
                // FileLockReboot and Exit, sets Failure and returns false.
                default:
                    manager.State = InstallManager.InstallManagerState.Failure;
                    return false;
            }
        }

        /// <summary>
        /// For CVAD determine where to download the VDA installer from
        /// </summary>
        /// <param name="upgradeInfo"></param>
        /// <param name="installer"></param>
        /// <param name="productType"></param>
        /// <returns>downloadLink from which to retrieve the VDA package</returns>
        /// <returns>downloadFile full path to the downloaded VDA package file</returns>
        /// <returns>downloadFileName the name of the downloaded VDA package file</returns>
        /// <returns>customerSpecifiedDownloadLocationUsed true if the customer specified a download location and it contained the appropriate installer</returns>
        private static (string downloadLink, string downloadFile, string downloadFileName, bool customerSpecifiedDownloadLocationUsed) GetDownloadInfo(UpgradeInfo upgradeInfo, Installer installer, string productType)
        {
            // Stays null when the matching customer URI is absent or empty, so an empty string
            // falls back to the default location.
            string customerSpecifiedLocation = null;
            // A server URI is used only for "TS", and a workstation URI only for the other types.
            // "TS" without a server URI downloads the server package from the default location.
            if (productType.Equals("TS", StringComparison.InvariantCulture))
            {
                if (!string.IsNullOrEmpty(upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaServerUri))
                {
                    customerSpecifiedLocation = upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaServerUri;
                }
            }
            else if (!string.IsNullOrEmpty(upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaWorkstationUri))
            {
                customerSpecifiedLocation = upgradeInfo.VDAPackageInfo.InstallerCustomerLocations?.VdaWorkstationUri;
            }

            if (customerSpecifiedLocation == null)
            {
                // Built by joining parts with "/" and appending the token after "?", e.g.
                // DownloadLink "A", DownloadPath "B/p.exe" and SASToken "T" give "A/B/p.exe?T",
                // while downloadFile is "A/B/p.exe".
                string defaultDownloadLink = upgradeInfo.DownloadLink + "/" + installer.DownloadPath + "?" + upgradeInfo.SASToken;
                string downloadFile = upgradeInfo.DownloadLink + "/" + installer.DownloadPath;
                string downloadFileName = installer.PackageName;

                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadDefaultLocationSpecified);
                return (defaultDownloadLink, downloadFile, downloadFileName, false);
            }
            else
            {
                // The customer location serves as both link and file, so it must itself be an
                // https URI or UNC path to pass the scheme check in OnDownloadAndValidate.
                string downloadLink = customerSpecifiedLocation;
                string downloadFile = customerSpecifiedLocation;
                // Takes the text after the last separator, e.g. a path ending in "\pkg\Setup.exe"
                // gives "Setup.exe".
                string downloadFileName = System.IO.Path.GetFileName(customerSpecifiedLocation);

                CustomLogger.TraceInfo("Customer specified download location will be used. Download URI: " + customerSpecifiedLocation);
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.DownloadCustomerLocationSpecified, customerSpecifiedLocation);
                return (downloadLink, downloadFile, downloadFileName, true);
            }
        }

        /// <summary>
        /// Values come from the setup process exit code; PartialSuccess has no explicit value and
        /// so is 2, following Failed.
        /// </summary>
        private enum InstallerResult
        {
            /// <summary>
            /// The installation succeeded
            /// </summary>
            Success = 0,

            /// <summary>
            /// The installation failed.
            /// </summary>
            Failed = 1,

            /// <summary>
            /// Some of the installation action failed.
            /// </summary>
            PartialSuccess,

            /// <summary>
            /// Some of the installation action failed and a system reboot is required.
            /// </summary>
            PartialSuccessAndRebootNeeded = 3,

            /// <summary>
            /// The installation failed and a system reboot is required.
            /// </summary>
            FailureAndRebootNeeded = 4,

            /// <summary>
            /// The user has cancelled the installation.
            /// </summary>
            UserCanceled = 5,

            /// <summary>
            /// The setup did not receive / or receive wrong command line argument.
            /// </summary>
            MissingCommandLineArgument = 6,

            /// <summary>
            /// Published a newer version, hence need to restart the upgrade process.
            /// </summary>
            NewerVersionFound = 7,

            /// <summary>
            /// The installation succeeded and a system reboot is required.
            /// </summary>
            SuccessRebootNeeded = 8,

            /// <summary>
            /// Has no branch of its own in SetManagerState and so ends as Failure.
            /// </summary>
            FileLockReboot = 9,

            /// <summary>
            /// The installation is aborted.
            /// </summary>
            Aborted = 10,

            /// <summary>
            /// Media Validation error
            /// </summary>
            FailedMedia = 11,

            /// <summary>
            /// License validation error
            /// </summary>
            FailedLicense = 12,

            /// <summary>
            /// Precheck execution or preconfigured blocker failure
            /// </summary>
            FailedPrecheck = 13,

            /// <summary>
            /// cvad install exe exit with -1
            /// </summary>
            Exit = -1
        }
    }
}
