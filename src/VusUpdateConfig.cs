/*
 * Implements the install hooks that update the agent itself. OnDownloadAndValidate accepts only
 * two known package names and downloads each package into a folder named by component type and
 * release version. It checks each file's SHA-256 hash, signer thumbprint and certificate chain,
 * and on success records the self-update executable as the manager's UpdateFile. OnInstall starts
 * that executable, marks the run for resumption and ends the process, so the next service start
 * calls OnResume. OnResume compares installed MSI versions with the expected package versions
 * before marking the run Done. Download and validation failures are reported through the manager's
 * Error and State rather than thrown.
 */
using System;
using System.Net.Http;
using Obrotro.Install;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    using System.IO;
    using System.Linq;

    /// <summary>
    /// Holds no state besides the HTTP client factory, which is passed to each download.
    /// </summary>
    internal class VusUpdateConfig : IInstallConfig
    {
        private readonly IHttpClientFactory _httpClientFactory;

        public VusUpdateConfig(IHttpClientFactory httpClientFactory)
        {
            CustomLogger.TraceInfo(@"New Object Instantiation:VusUpdateConfig", nameof(VusUpdateConfig));
            _httpClientFactory = httpClientFactory;
        }

        /// <summary>
        /// Executed when installation starts.  Performs installation tasks.
        /// </summary>
        /// <param name="manager">Instance of the installation manager.</param>
        public void OnInstall(IInstallManager manager)
        {
            // A null manager is rejected by throwing, since there is no object on which to record
            // a state.
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.", nameof(OnInstall));
                throw new ArgumentNullException(nameof(manager));
            }

            // The returned task is not awaited: the updater is only launched, with no arguments,
            // and its outcome is not checked here.
            Utility.RunProcessAsync(manager.UpdateFile, string.Empty);
            // Resume is written before exiting so the next Start, still in InProgress, clears it
            // and calls OnResume.
            manager.Resume = true;
            // Ending the process here means Start never reaches its reboot check on this run, so
            // no reboot follows the install.
            Environment.Exit(0);
        }

        /// <summary>
        /// Executed when installation needs to be resumed.  Performs any tasks required after a system restart.
        /// </summary>
        /// <param name="manager">Instance of the installation manager.</param>
        public void OnReboot(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.", nameof(OnReboot));
                throw new ArgumentNullException(nameof(manager));
            }

            // Called after a reboot; any state other than these three failure states, e.g.
            // InProgress, becomes Done.
            if (manager.State != InstallManager.InstallManagerState.Failure
                            && manager.State != InstallManager.InstallManagerState.DownloadFailure
                            && manager.State != InstallManager.InstallManagerState.ValidationFailure)
            {
                manager.State = InstallManager.InstallManagerState.Done;
            }
        }

        /// <summary>
        /// Executed when installation needs to be resumed.  Performs any tasks required after the removal of a component.
        /// </summary>
        /// <param name="manager">Instance of the installation manager.</param>
        public void OnResume(IInstallManager manager)
        {
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.", nameof(OnResume));
                throw new ArgumentNullException(nameof(manager));
            }

            // Only installers whose PackageName contains ".msi" are checked; the self-update
            // executable is skipped.
            foreach (var installer in manager.UpgradeInfo.VDAPackageInfo.Installers)
            {
                if (installer.PackageName.Contains(".msi"))
                {
                    // Finds the single VDA entry in the component configuration (Single throws if
                    // there are none or several). It takes the first product related to that
                    // entry's upgrade code (First throws if none is installed) and compares its
                    // version text with the expected version. This is a plain case-insensitive
                    // string comparison, so "1.2" and "1.2.0" count as different and set Failure.
                    // Exceptions here are not caught and leave the state unchanged.
                    if (string.Compare(MsiSupport.EnumRelatedProducts(ComponentConfiguration.GetAll()
                        .Where(s => s.ComponentType == ComponentType.VDA).Single().UpgradeCode).First().ProductVersion,
                        installer.PackageVersion, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        manager.State = InstallManager.InstallManagerState.Failure;
                        // One mismatch is enough; later installers are not checked.
                        break;
                    }
                }
            }

            // A Failure set above, or a failure state already stored, is kept; any other state
            // becomes Done.
            if (manager.State != InstallManager.InstallManagerState.Failure
                && manager.State != InstallManager.InstallManagerState.DownloadFailure
                && manager.State != InstallManager.InstallManagerState.ValidationFailure)
            {
                manager.State = InstallManager.InstallManagerState.Done;
            }
        }

        /// <summary>
        /// Executed when installation starts.  Performs installation tasks.
        /// </summary>
        /// <param name="manager">Instance of the installation manager.</param>
        public void OnDownloadAndValidate(IInstallManager manager)
        {
            VDAPackageInfo vdaPackageInfo = null;
            if (manager == null)
            {
                CustomLogger.TraceError("Null installation manager parameter.", nameof(OnDownloadAndValidate));
                throw new ArgumentNullException(nameof(manager));
            }

            string errorString;

            try
            {
                // Reading UpgradeInfo inside the try means a missing UpgradeInfo or package list
                // becomes a ValidationFailure through the catch below, not an exception.
                vdaPackageInfo = manager.UpgradeInfo.VDAPackageInfo;

                foreach (var installer in vdaPackageInfo.Installers)
                {
                    // Names are compared case-insensitively, so "obrotroupgradeagent_x64.MSI"
                    // passes; any other name stops validation before a single download starts.
                    if (!string.Equals(installer.PackageName, Constants.SelfUpdateFileName, StringComparison.InvariantCultureIgnoreCase) &&
                        !string.Equals(installer.PackageName, Constants.UpgradeAgentMsiName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        errorString =
                                $"{nameof(VusUpdateConfig)}.{nameof(OnDownloadAndValidate)}: PackageName: {installer.PackageName} is Invalid. Setting the InstallManagerState to Validation Failure ";

                        CustomLogger.TraceError(errorString, nameof(OnDownloadAndValidate));
                        CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service",
                            EventIds.VDA_Upgrade_Package_ValidationFailed,
                            Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errorString);
                        manager.Error = errorString;
                        manager.State = InstallManager.InstallManagerState.ValidationFailure;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service",
                    EventIds.VDA_Upgrade_Package_CannotBeValidated,
                    Utility.GetMemberName(this, nameof(OnDownloadAndValidate)),
                    string.Format(DefaultConstants.ErrorMessage, ex));

                manager.Error = "Error in Validating Package Info for VUA Upgrade. " + ex.Message + " " + ex.StackTrace;
                manager.State = InstallManager.InstallManagerState.ValidationFailure;
                return;
            }

            // The elapsed minutes of each download are rounded by Convert.ToInt32 (to nearest,
            // ties to even) and summed, so downloads of 1.6 and 0.4 minutes add 2 + 0 = 2.
            var totalDownloadTimeInMinutes = 0;

            foreach (var packageInfo in vdaPackageInfo.Installers)
            {
                var downloadedPath = string.Empty;
                try
                {
                    // The URL is DownloadLink, a slash, the package's DownloadPath, a question
                    // mark and the SASToken, e.g. link L, path P and token T give "L/P?T"; the
                    // trace below leaves the token out.
                    var url = manager.UpgradeInfo.DownloadLink + "/" + packageInfo.DownloadPath + "?" +
                              manager.UpgradeInfo.SASToken;
                    CustomLogger.TraceInfo("Downloading file: " + manager.UpgradeInfo.DownloadLink + "/" + packageInfo.DownloadPath + ", file: " + packageInfo.PackageName, nameof(OnDownloadAndValidate));

                    var startDateTime = DateTime.UtcNow;
                    // The async download is waited on synchronously; the file goes into a
                    // ComponentType then ReleaseVersion subfolder under the package's own name.
                    downloadedPath = DownloadManager
                        .DownloadFileAsync(_httpClientFactory, url,
                                Path.Combine(manager.UpgradeInfo.ComponentType.ToString(),
                                    manager.UpgradeInfo.ReleaseVersion), packageInfo.PackageName)
                            .GetAwaiter().GetResult();
                    totalDownloadTimeInMinutes += Convert.ToInt32(DateTime.UtcNow.Subtract(startDateTime).TotalMinutes);

                    CustomLogger.TraceInfo("Download completed: " + downloadedPath, nameof(OnDownloadAndValidate));
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Package_Downloaded);
                    // An empty path or a file that is not on disk counts as a download failure
                    // even though the call returned normally.
                    if (downloadedPath == string.Empty || !File.Exists(downloadedPath))
                    {
                        errorString = "Update file not found or not accessible, file: " + downloadedPath;
                        CustomLogger.TraceError(errorString, nameof(OnDownloadAndValidate));
                        CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service",
                            EventIds.VDA_Upgrade_Package_CannotBeDownloaded,
                            Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errorString);
                        manager.Error = errorString;
                        manager.State = InstallManager.InstallManagerState.DownloadFailure;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception during a download stops the loop, so packages after this one
                    // are not fetched.
                    errorString = "Failed to Download file " + packageInfo.PackageName + " Message: " + ex.Message + " " + ex.StackTrace;
                    CustomLogger.TraceError(errorString, nameof(OnDownloadAndValidate));
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Package_ValidationFailed,
                        Utility.GetMemberName(this, nameof(OnDownloadAndValidate)),
                        errorString);
                    manager.Error = errorString;
                    manager.State = InstallManager.InstallManagerState.DownloadFailure;
                    return;
                }

                try
                {
                    // Three independent checks run before any result is judged: the file's SHA-256
                    // against the expected hash, the signer thumbprint against the package info,
                    // and the certificate chain.
                    var packageHash = PackageHashValidation.CalculateSHA256Hash(downloadedPath);
                    var validateHash = PackageHashValidation.CompareHash(packageHash, packageInfo.PackageHash);
                    var validateSignature = PackageSignatureValidation.VerifyThumbprint(downloadedPath, packageInfo);
                    var (isChainValid, validationFailureType) =
                        PackageSignatureValidation.CheckIfCertificateIsValid(downloadedPath);

                    CustomLogger.TraceInfo($"Package Hash Validation: {validateHash}", nameof(OnDownloadAndValidate));
                    CustomLogger.TraceInfo($"Package Certificate Thumbprint Validation: {validateSignature}",
                        nameof(OnDownloadAndValidate));
                    CustomLogger.TraceInfo($"Package Certificate Validation: {isChainValid}",
                        nameof(OnDownloadAndValidate));

                    if (!validateHash || !validateSignature || !isChainValid)
                    {
                        // Thrown into the catch just below so that validation failures and
                        // unexpected errors share one reporting path; both hashes are upper-cased
                        // so they appear in the same case in the message.
                        throw new PackageValidationException
                        {
                            HashValidationFailed = !validateHash,
                            CalculatedHash = packageHash.ToUpper(),
                            ExpectedHash = packageInfo.PackageHash.ToUpper(),
                            ThumbprintValidationFailed = !validateSignature,
                            CertificateValidationFailed = !isChainValid,
                            CertificateValidationFailureType = validationFailureType
                        };
                    }
                }
                catch (Exception ex)
                {
                    // A PackageValidationException contributes its own Message; any other
                    // exception is reported with its full text, including the stack trace.
                    var message = ex is PackageValidationException
                        ? ex.Message
                        : $"Package validation unexpected error: {ex}";
                    errorString = $"Error : {message} , ReleaseName: {manager.UpgradeInfo.ReleaseVersion} File: {packageInfo.PackageName}";
                    CustomLogger.TraceError(errorString, nameof(OnDownloadAndValidate));
                    CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Package_CannotBeValidated,
                        Utility.GetMemberName(this, nameof(OnDownloadAndValidate)), errorString);
                    manager.Error = errorString;
                    manager.State = InstallManager.InstallManagerState.ValidationFailure;
                    return;
                }
            }

            // Reached only when every package downloaded and validated; UpdateFile is pointed at
            // the self-update executable under the same ComponentType and ReleaseVersion folder
            // segments used for the downloads, and OnInstall later runs it.
            manager.UpdateFile = Path.Combine(DownloadManager.BaseDownloadPath, manager.UpgradeInfo.ComponentType.ToString(),
                manager.UpgradeInfo.ReleaseVersion, Constants.SelfUpdateFileName);
        }

        /// <summary>
        /// The only package names OnDownloadAndValidate accepts; SelfUpdateFileName is also the
        /// file recorded as UpdateFile.
        /// </summary>
        private static class Constants
        {
            public const string SelfUpdateFileName = "Obrotro.UpdateServices.SelfUpdate.exe";

            public const string UpgradeAgentMsiName = "ObrotroUpgradeAgent_x64.msi";
        }
    }
}
