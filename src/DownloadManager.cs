/*
 * Copies an update package into a folder under the machine-wide application data path, either over
 * HTTP or from a network share, and retries failed attempts with growing waits. Both download
 * methods call PrepareDestinationFile before the first attempt. It creates the target folder,
 * resets the folder's access rules and deletes any old file of the same name. RestrictAccess needs
 * the folder's DACL in canonical order first; CanonicalizeDacl reorders it in memory and reports
 * failure as false, which RestrictAccess turns into an exception. The download methods log any
 * exception and rethrow it unchanged.
 */
namespace Obrotro.UpdateServices.UpdateAgent
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Http;
    using System.Security.AccessControl;
    using System.Security.Principal;
    using System.Threading.Tasks;
    using Obrotro.Diagnostics.Tracing;
    using Polly;
    using Polly.Extensions.Http;

    internal static class DownloadManager
    {
        /// <summary>
        /// Number of retries after the first try, so each download makes at most five attempts.
        /// </summary>
        private const int DownloadRetryCount = 4;

        /// <summary>
        /// Grows the wait fivefold per retry: attempts 1 to 4 wait 5^n/5 seconds, that is 1, 5, 25
        /// and 125 seconds, about 2.6 minutes in all.
        /// </summary>
        private static TimeSpan DownloadRetryDelay(int retryAttempt)
        {
            return TimeSpan.FromSeconds(Math.Pow(5, retryAttempt) / 5);
        }

        /// <summary>
        /// Recomputed on each read; every destination folder is created beneath this path.
        /// </summary>
        public static string BaseDownloadPath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Obrotro",
            "UpgradeServices",
            "Downloads");

        /// <summary>
        /// Streams the body of source to destFolder/fileName under BaseDownloadPath and returns the
        /// full file path; throws when the last response is unsuccessful or an error outlasts all
        /// retries.
        /// </summary>
        public static async Task<string> DownloadFileAsync(
            IHttpClientFactory httpClientFactory,
            string source,
            string destFolder,
            string fileName)
        {
            // Assigned inside the try; the method only returns it after a successful response.
            var destinationFile = string.Empty;

            // Retries on any thrown exception and on transient HTTP results (5xx and 408). Other
            // unsuccessful responses, such as 404, end the retries at once and are handled after
            // the policy returns.
            var httpRetryPolicy = Policy
                .Handle<Exception>()
                .OrTransientHttpError()
                .WaitAndRetryAsync(DownloadRetryCount, DownloadRetryDelay, (response, delay, retryCount, context) =>
                {
                    // When an exception caused the retry, response.Result is null, so its message
                    // is logged in place of a status code.
                    TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation(
                            "Making request to CDN to download package, Retry Attempt {0} , Response Code:{1} , WaitTime : {2}",
                            retryCount,
                            response.Result != null ? (object)response.Result.StatusCode : response.Exception.Message,
                            delay.ToString()
                        );
                });

            try
            {
                // One client serves every retry attempt of this call.
                using var httpClient = httpClientFactory.CreateClient("ProxyForCDN");
                // Runs outside the retry policy, so a folder or ACL failure aborts the download at
                // once without retries.
                destinationFile = PrepareDestinationFile(destFolder, fileName);
                using var downloadResponse = await httpRetryPolicy
                    .ExecuteAsync(
                        async () =>
                        {
                            CustomLogger.TraceInfo("DownloadFileAsync: Calling GetAsync with HttpCompletionOption.ResponseHeadersRead");
                            // Reading large files into memory can cause memory issues
                            // https://github.com/dotnet/aspnetcore/issues/28116#issue-760074349
                            // The correct thing to do is to use HttpCompletionOption.ResponseHeadersRead and stream to a file

                            var response = await httpClient.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
                            // An unsuccessful response is returned rather than thrown, so the
                            // policy can decide whether its status code is worth retrying.
                            if (!response.IsSuccessStatusCode)
                            {
                                CustomLogger.TraceError($"DownloadFileAsync: GetAsync failed. Status Code: {response.StatusCode}");
                                return response;
                            }

                            CustomLogger.TraceInfo($"DownloadFileAsync: GetAsync returned {response.StatusCode}");
                            // Only headers have been read at this point; the body is pulled from
                            // the network while it is copied.
                            using (Stream streamToReadFrom = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                            using (var streamToWriteTo = File.Open(destinationFile, FileMode.Create))
                            {
                                CustomLogger.TraceInfo("DownloadFileAsync: Begin Copy to File Stream");
                                // FileMode.Create truncates the file, so a retry after a partial
                                // copy starts again from an empty file.
                                await streamToReadFrom.CopyToAsync(streamToWriteTo).ConfigureAwait(false);
                                CustomLogger.TraceInfo("DownloadFileAsync: Copy to File stream Completed");
                            }

                            return response;
                        })
                    .ConfigureAwait(false);

                // Reached with a non-transient status, or with the last transient status once all
                // retries are used. For example, a 404 throws with NotFound and 404 in the
                // message.
                if (!downloadResponse.IsSuccessStatusCode)
                {
                    throw new Exception($"Download Failed with Status: {downloadResponse.StatusCode} , Status Code : {Convert.ToInt32(downloadResponse.StatusCode)}");
                }
            }
            catch (Exception ex)
            {
                // Rethrowing with throw keeps the original stack trace for the caller.
                CustomLogger.TraceError($"Failed to download file, source: {source}, destination: {destFolder}, file: {fileName}, exception: {ex}");
                throw;
            }
            return destinationFile;
        }

        /// <summary>
        /// Copies a file from a network path into the download folder with the same retry timing as
        /// the HTTP path and returns the local path.
        /// </summary>
        public static async Task<string> DownloadFileFromUncPathAsync(
            string sourceUncPath,
            string destFolder,
            string fileName)
        {
            // With no HTTP results to inspect, only thrown exceptions trigger a retry.
            var retryPolicy = Policy
                .Handle<Exception>()
                .WaitAndRetryAsync(DownloadRetryCount, DownloadRetryDelay, (exception, delay, retryCount, context) =>
                {
                    TraceModule<VdaUpdateServiceTraceModuleInstaller>.TraceInformation(
                            "Making request to network share to download package, Retry Attempt {0}, Exception Message:{1} , WaitTime : {2}",
                            retryCount,
                            exception.Message,
                            delay.ToString()
                        );
                });

            try
            {
                // Checked once, before the retry policy, so a missing or unreachable path fails at
                // once. File.Exists also returns false when the path cannot be read.
                if (!File.Exists(sourceUncPath))
                {
                    throw new Exception("Network share does not exist. Path: " + sourceUncPath);
                }

                // The folder is prepared and any old copy deleted before the first attempt;
                // retries reuse this path.
                string destinationFile = PrepareDestinationFile(destFolder, fileName);

                CustomLogger.TraceInfo("DownloadFileFromUncPathAsync: Downloading from a network share. source: " + sourceUncPath);
                await retryPolicy.ExecuteAsync(async () =>
                {
                    // FileShare.ReadWrite lets the source be opened even while another process
                    // holds it open for writing.
                    using (var inStream = File.Open(sourceUncPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var streamToWriteTo = File.Open(destinationFile, FileMode.Create))
                    {
                        CustomLogger.TraceInfo("DownloadFileFromUncPathAsync: Begin Copy to File Stream");
                        await inStream.CopyToAsync(streamToWriteTo);
                        CustomLogger.TraceInfo("DownloadFileFromUncPathAsync: Copy to File stream Completed");
                    }
                }).ConfigureAwait(false);

                CustomLogger.TraceInfo("DownloadFileFromUncPathAsync: Download from a network share completed");
                return destinationFile;
            }
            catch (Exception ex)
            {
                CustomLogger.TraceError($"Failed to download file, source: {sourceUncPath}, destination: {destFolder}, file: {fileName}, exception: {ex}");
                throw;
            }
        }

        /// <summary>
        /// Example: destFolder "pkg" and fileName "a.msi" give BaseDownloadPath\pkg\a.msi. Any
        /// existing file there is removed, so a failed download leaves no stale package behind.
        /// </summary>
        private static string PrepareDestinationFile(string destFolder, string fileName)
        {
            string destinationPath = Path.Combine(CreateDestinationFolder(destFolder), fileName);
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }

            return destinationPath;
        }

        /// <summary>
        /// Directory.CreateDirectory creates any missing parent folders and returns the existing
        /// folder without error. RestrictAccess therefore runs on every call, even when the folder
        /// already existed.
        /// </summary>
        private static string CreateDestinationFolder(string folder)
        {
            string baseDownloadPathFolder = Path.Combine(BaseDownloadPath, folder);
            
            DirectoryInfo directoryInfo = Directory.CreateDirectory(baseDownloadPathFolder);
            if (directoryInfo != null)
            {
                try
                {
                    // Only PlatformNotSupportedException is swallowed here; any other failure,
                    // including a DACL that cannot be canonicalized, reaches the download method
                    // and aborts it.
                    RestrictAccess(directoryInfo);
                }
                catch (PlatformNotSupportedException ex)
                {
                    // A platform without Windows ACLs has nothing to restrict; the download goes on.
                    CustomLogger.TraceWarn("RestrictAccess: " + ex.Message);
                }
            }

            return baseDownloadPathFolder;
        }

        /// <summary>
        /// Using Canonicalize since the ACL's are overwritten or discarded
        /// </summary>
        private static void RestrictAccess(DirectoryInfo directoryInfo)
        {
            CustomLogger.TraceInfo("RestrictAccess: Entry");
            DirectorySecurity directorySecurity = directoryInfo.GetAccessControl();
            bool isCanonicalized = false;

            if (directorySecurity != null)
            {
                isCanonicalized = directorySecurity.AreAccessRulesCanonical || CanonicalizeDacl(directorySecurity);
            }
            else
            {
                //Okay this rare but just in case we get  folder security as null
                throw new ArgumentNullException("Directory Security is Null. Error in RestrictAccess");
            }
            

            // Adding rules to a DACL that is not canonical would place them wrongly, so a false
            // result stops the change with an exception.
            if (isCanonicalized)
            {
                CustomLogger.TraceInfo("DACL are in Canonical Order. Granting Permissions to LocalSystem/NT Authroity System and Administrator");
                //allow system all access
                SecurityIdentifier systemSID = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                FileSystemAccessRule systemFileSystemAccessRule = new FileSystemAccessRule(systemSID, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.InheritOnly, AccessControlType.Allow);
                directorySecurity.AddAccessRule(systemFileSystemAccessRule);

                //full permission for administrators
                SecurityIdentifier administratorsSID = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                FileSystemAccessRule administratorsFileSystemAccessRule = new FileSystemAccessRule(administratorsSID, FileSystemRights.FullControl, InheritanceFlags.None, PropagationFlags.InheritOnly, AccessControlType.Allow);
                directorySecurity.AddAccessRule(administratorsFileSystemAccessRule);

                // Blocks inheritance from the parent folder and drops the inherited entries (false
                // means they are not copied as explicit ones). Only the explicit entries and the
                // two rules added above remain.
                directorySecurity.SetAccessRuleProtection(true, false);
                // Nothing changes on disk until this call writes the modified descriptor,
                // including any reordering done by CanonicalizeDacl.
                directoryInfo.SetAccessControl(directorySecurity);
            }
            else
            {
                throw new Exception("ACLs on Download Folder could not be Canonicalized. Unable to Restrict Access on Download Folder.");
            }
            CustomLogger.TraceInfo("Exit: RestrictAccess");
        }

        // To Canonicalize the Security Descriptor using SDDL (Security Descriptor Definition Language)
        // Inspired from
        // https://stackoverflow.com/questions/21751119/canonicalizing-directory-dacls-for-windows-programmatically
        private static bool CanonicalizeDacl(DirectorySecurity directorySecurity)
        {
            CustomLogger.TraceInfo("CanonicalizeDacl: Entry");
            //Check if SDDL Canonicalized
            try
            {
                if (directorySecurity.AreAccessRulesCanonical)
                {
                    CustomLogger.TraceInfo("Access rules are Canonical " + directorySecurity.AreAccessRulesCanonical);
                    return true;
                }

                //If the security descriptor is not in its canonical form, canonicalize it
                CustomLogger.TraceInfo("Access rules are not Canonical " + directorySecurity.AreAccessRulesCanonical);

                // Only the Access section is exported, so the rebuilt descriptor carries just the
                // DACL back into directorySecurity.
                RawSecurityDescriptor rawSecurityDescriptor = new RawSecurityDescriptor(directorySecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));

                List<CommonAce> denyAces = new List<CommonAce>();
                List<CommonAce> deniedObjectAces = new List<CommonAce>();
                List<CommonAce> inheritedAces = new List<CommonAce>();
                List<CommonAce> allowAces = new List<CommonAce>();
                List<CommonAce> allowedObjectAces = new List<CommonAce>();

                foreach (CommonAce ace in rawSecurityDescriptor.DiscretionaryAcl)
                {
                    // Group ACEs by type
                    if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                    {
                        inheritedAces.Add(ace);
                        CustomLogger.TraceInfo("CanonicalizeDacl: Inherited Add");
                        continue;
                    }

                    // Entries of any other type join no list; the count check below then fails,
                    // and the method returns false rather than drop them.
                    switch (ace.AceType)
                    {
                        case AceType.AccessAllowed:
                            allowAces.Add(ace);
                            CustomLogger.TraceInfo("CanonicalizeDacl: Allow add");
                            continue;
                        case AceType.AccessDenied:
                            denyAces.Add(ace);
                            CustomLogger.TraceInfo("CanonicalizeDacl: Deny Add");
                            continue;
                        case AceType.AccessAllowedObject:
                            allowedObjectAces.Add(ace);
                            CustomLogger.TraceInfo("CanonicalizeDacl: AllowedObject Add");
                            continue;
                        case AceType.AccessDeniedObject:
                            deniedObjectAces.Add(ace);
                            CustomLogger.TraceInfo("CanonicalizeDacl: DeniedObject Add");
                            continue;
                    }
                }

                // One counter is captured by all five lambdas, so each group is appended after the
                // one before it. The result reads deny, deny-object, allow, allow-object,
                // inherited. Example: [Allow A, Deny B, inherited Allow C] becomes [Deny B, Allow
                // A, inherited Allow C].
                int aceIndex = 0;
                RawAcl newDacl = new RawAcl(rawSecurityDescriptor.DiscretionaryAcl.Revision, rawSecurityDescriptor.DiscretionaryAcl.Count);

                denyAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));

                deniedObjectAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));

                allowAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));

                allowedObjectAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));

                inheritedAces.ForEach(x => newDacl.InsertAce(aceIndex++, x));

                // Ensure that nothing was lost
                if (aceIndex != rawSecurityDescriptor.DiscretionaryAcl.Count) { throw new Exception("The DACL cannot be canonicalized since it would potentially result in loss of DACL information"); }

                rawSecurityDescriptor.DiscretionaryAcl = newDacl;

                // Updates only the in-memory security object; RestrictAccess persists it through
                // SetAccessControl.
                directorySecurity.SetSecurityDescriptorSddlForm(rawSecurityDescriptor.GetSddlForm(AccessControlSections.Access));
                CustomLogger.TraceInfo("CanonicalizeDacl: ACLs are Canonicalized");
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is logged and turned into false, and RestrictAccess reports that
                // false as its own exception.
                CustomLogger.TraceError("Error in CanonicalizeDacl: " + ex.Message + " " + ex.StackTrace);
                CustomLogger.TraceError("CanonicalizeDacl returning False");
                return false;
            }
        }
    }
}
