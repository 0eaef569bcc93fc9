/*
 * Runs a background agent that reports installed component versions to a remote update controller,
 * refreshes its keys, and drives scheduled upgrades through an install manager. Three thread-pool
 * timers start in the constructor: a daily version reporter, a 15-minute updater and a daily key
 * refresher. They share two locks: the updater lock is always taken before the reporter lock, so
 * ticks never deadlock. The agent state and machine ID are kept in the registry, so a restart
 * resumes from the saved State. The pending upgrade and unsent status reports are kept only in
 * fields.
 */
namespace Obrotro.UpdateServices.UpdateAgent
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Threading;
    using Microsoft.Extensions.DependencyInjection;

    /// <summary>
    /// Single long-lived object; its timers start from the constructor and stop in Dispose. The
    /// controller client field is resolved lazily from the service provider, and every tick path
    /// assigns it before any API call.
    /// </summary>
    [ExcludeFromCodeCoverage]
    internal class UpdateAgent : IDisposable
    {
        /// <summary>
        /// Instance variables.
        /// </summary>
        private IUpdateControllerClient m_UpdateController = null;
        /// <summary>
        /// Used to resolve the controller client and, on each upgrade pass, the install manager.
        /// </summary>
        private readonly IServiceProvider m_serviceProvider = null;
        /// <summary>
        /// Overwritten on every FetchAndSetMachineId call and used only as the lookup key for the
        /// machine ID.
        /// </summary>
        private string m_MachineSid = string.Empty;
        /// <summary>
        /// Serializes ReportVersions calls, whether they come from the daily reporter tick, the
        /// first updater pass or the first key refresh.
        /// </summary>
        private readonly object m_timerLockReporter = new object();
        /// <summary>
        /// Serializes whole RunUpdater passes, so a slow 15-minute tick makes the next tick wait
        /// instead of overlapping it.
        /// </summary>
        private readonly object m_timerLockUpdater = new object();
        private Timer m_timerReporter = null;
        private Timer m_timerUpdater = null;
        private Timer m_timerKeyDataRefresher = null;
        /// <summary>
        /// Upgrade picked up while State is Idle and cleared by ResetAgentConfigs; unlike State it
        /// is not persisted, so after a restart it starts null.
        /// </summary>
        private Model.UpgradeInfo upgradeInfo = null;
        /// <summary>
        /// Status reports the server did not accept; PublishCachedStatus retries them at the start
        /// of each updater pass.
        /// </summary>
        private List<Model.StatusCacheModel> unreportedStatusCache = new List<Model.StatusCacheModel>();

        /// <summary>
        /// Construction starts the timers, so the updater's first tick, with a zero due time, can
        /// run on a pool thread before the constructor returns.
        /// </summary>
        public UpdateAgent(IServiceProvider serviceProvider)
        {
            CustomLogger.TraceVerb("Entry");
            CustomLogger.TraceInfo("New Object Instantiation:UpdateAgent");
            this.m_serviceProvider = serviceProvider;
            Start();
            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Kick off initial reporting and periodic reporting.
        /// </summary>
        private void Start()
        {
            CustomLogger.TraceVerb("Entry");

            try
            {
                // Each timer is created only if its field is still null, so calling Start again
                // would not add duplicate timers.
                if (null == m_timerReporter)
                {
                    // An unsuccessful query in the course of one day is ignored by handling the exceptions
                    // in the delegate OnTimerTick and allowing the next tick to proceed as expected a day after.
                    CustomLogger.TraceInfo("Initializing timer: Reporter");

                    // Pick a random starting time in the day to initiate the ReportVersions.
                    // TimerCallback signature: public delegate void TimerCallback(Object? state);
                    Random randomNum = new Random();
                    // Next(0, 1439) yields 0 to 1438 whole minutes, so the first report lands
                    // somewhere in the next 24 hours; for example 600 gives a first tick 10 hours
                    // after start and then one every day.
                    m_timerReporter = new Timer(OnTimerTickReporter, null, TimeSpan.FromMinutes(randomNum.Next(0, 1439)), TimeSpan.FromDays(1));
                }

                if (null == m_timerUpdater)
                {
                    CustomLogger.TraceInfo("Initializing timer: Updater");

                    /*
                     * The timer triggers every 15 minutes. When
                     * the timer triggers, the next autoupgrade check starts running. If it takes more time to
                     * finish than the interval specified, the timer triggers again while the previous autoupgrade
                     * check is still in progress.
                     */
                    m_timerUpdater = new Timer(OnTimerTickUpdater, null, TimeSpan.Zero, TimeSpan.FromMinutes(15));
                }

                // Refresh keydata to include new keys if any
                if (null == m_timerKeyDataRefresher)
                {
                    CustomLogger.TraceInfo("Initializing timer: Keydata Refresher");

                    // Pick a random starting time in the day to initiate the key data refresh.
                    // TimerCallback signature: public delegate void TimerCallback(Object? state);
                    Random randomNum = new Random();
                    // Chosen independently of the reporter's delay, so the two daily jobs usually
                    // start at different times of day.
                    m_timerKeyDataRefresher = new Timer(OnTimerTickKeydataRefresher, null, TimeSpan.FromMinutes(randomNum.Next(0, 1439)), TimeSpan.FromDays(1));
                }
            }

            catch (Exception ex)
            {
                // A failure while creating a timer is only logged; timers created before it keep
                // running, and later ones are never created.
                CustomLogger.TraceError(ex.ToString());
            }

            CustomLogger.TraceVerb("Exit");
        }

        #region Dispose

        /// <summary>
        /// To detect redundant calls.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Dispose:  Follows the current dispose pattern  from; https://msdn.microsoft.com/en-us/library/b1yfkh5e(v=vs.110).aspx
        /// </summary>
        public void Dispose()
        {
            CustomLogger.TraceVerb("Entry: Update Agent Dispose");
            // The managed timers are released only on the disposing path; the finalizer path would
            // skip them.
            Dispose(true);
            // No finalizer is defined in this class, so this only matters for derived classes that
            // add one.
            GC.SuppressFinalize(this);
            CustomLogger.TraceVerb("Exit: Update Agent Dispose");
        }

        protected virtual void Dispose(bool disposing)
        {
            CustomLogger.TraceVerb("Entry");
            // Guard so that a second Dispose call returns without touching the already-nulled
            // timers.
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // Dispose of any remaining instances of References.

                /*
                 * This does guarantee that things currently running will either finish cleanly or terminate
                 * with this callback, but you're still not preventing more from starting after you invoke
                 * it--unless of course you set m_timerCallback to null before invoking Change().
                 */
                if (m_timerReporter != null)
                {
                    // Setting an infinite due time stops further ticks before the handle is
                    // released; a callback already running finishes on its own thread.
                    m_timerReporter.Change(Timeout.Infinite, 0);
                    m_timerReporter.Dispose();
                    m_timerReporter = null;
                }

                if (m_timerUpdater != null)
                {
                    m_timerUpdater.Change(Timeout.Infinite, 0);
                    m_timerUpdater.Dispose();
                    m_timerUpdater = null;
                }

                if (m_timerKeyDataRefresher != null)
                {
                    m_timerKeyDataRefresher.Change(Timeout.Infinite, 0);
                    m_timerKeyDataRefresher.Dispose();
                    m_timerKeyDataRefresher = null;
                }
            }

            // Set even when disposing is false, so a later Dispose(true) would not release the
            // timers.
            disposed = true;
            CustomLogger.TraceVerb("Exit");
        }
        #endregion Dispose

        /// <summary>
        /// The timer delegate for timer m_timerReporter.
        /// TimerCallback signature: public delegate void TimerCallback(Object? state);
        /// </summary>
        /// <param name="state">state</param>
        private void OnTimerTickReporter(Object state)
        {
            CustomLogger.TraceVerb("OnTimerTickReporter Entry");

            //Introducing another thread lock to wait until the entire ReportVersions coroutine is complete..
            //This is done so that the API calls get done in a systematic way..
            lock (m_timerLockReporter)
            {
                CustomLogger.TraceVerb("OnTimerTickReporter Reporting Version");
                // ReportVersions catches its own exceptions, so a failed day does not stop the
                // timer from firing the next day.
                ReportVersions();
            }
        }

        /// <summary>
        /// The timer delegate for timer m_timerUpdater.
        /// </summary>
        /// <param name="state">state</param>
        private void OnTimerTickUpdater(Object state)
        {
            CustomLogger.TraceVerb("OnTimerTickUpdater Entry");
            //Introducing another thread lock...same intent mentioned above:- ReportVersion
            lock (m_timerLockUpdater)
            {
                CustomLogger.TraceVerb("OnTimerTickUpdater Checking for Updates");
                // If a pass outlasts 15 minutes, the next tick's thread blocks here until it ends,
                // and the two passes run one after the other.
                RunUpdater();
            }
        }

        private void OnTimerTickKeydataRefresher(Object state)
        {
            // Holding both locks means no version report or upgrade pass can run while the
            // controller's key data is reloaded.
            CustomLogger.TraceVerb("OnTimerTickKeydataRefresher Entry");

            //Trying to acquire both locks..
            //This is to play it safe with just one timer thread, because we cannot refresh the keys when Updater/Reporter APIs are
            // being called.. The updater lock goes first, as in RunUpdater, which takes the reporter lock inside it.
            lock (m_timerLockUpdater)
            {
                lock (m_timerLockReporter)
                {
                    CustomLogger.TraceVerb("OnTimerTickKeydataRefresher reporter and updater lock acquired. Refreshing Keydata.json");
                    // RefreshKeys calls ReportVersions directly, because calling
                    // OnTimerTickReporter here would only retake a lock this thread already holds.
                    RefreshKeys();
                }
            }
            CustomLogger.TraceVerb("Reporter and updater lock released from keydata refresher");
        }

        private void RefreshKeys()
        {
            CustomLogger.TraceVerb("RefreshKeys Entry");
            try
            {
                // Null only if no updater pass or version report has yet resolved the client; in
                // that case a version report is sent before the refresh.
                if (null == m_UpdateController)
                {
                    m_UpdateController = m_serviceProvider.GetService<IUpdateControllerClient>();
                    // Only in the RefreshKeys flow, we also trigger ReportVersions..

                    //This intentionally calls ReportVersions() instead of OnTimerReporter because,
                    // we already have a lock on the Updater and Reporter.
                    CustomLogger.TraceInfo("Reporting Versions once from RefreshKeys");

                    ReportVersions();
                }
                // Outside the null check, so the key refresh runs on every daily tick whether or
                // not a report was sent first.
                m_UpdateController.Refresh();
            }

            catch (Exception ex)
            {
                // A failed refresh, or a failed client lookup, is logged and retried on the next
                // daily tick.
                CustomLogger.TraceError(ex.ToString());
            }

            CustomLogger.TraceVerb("RefreshKeys Exit");
        }

        /// <summary>
        /// Report VDA components versions to CDS.
        /// </summary>
        private void ReportVersions()
        {
            CustomLogger.TraceVerb("Entry");

            try
            {
                // Resolved again on every report, so the field always holds the service provider's
                // current instance after this line.
                m_UpdateController = m_serviceProvider.GetService<IUpdateControllerClient>();
                // The machine ID must be fetched before posting, because both post calls send the
                // registry-backed MachineId.
                FetchAndSetMachineId();
                List<Model.ComponentConfiguration> configs = Model.ComponentConfiguration.GetAll();

                List<Model.CompVersion> compVersionList = new List<Model.CompVersion>();
                foreach (Model.ComponentConfiguration config in configs)
                {
                    // read from registry
                    string version = string.Empty;
                    // Each configuration is read in one of two ways; an unknown check type is
                    // logged and skipped so the other components are still reported.
                    switch (config.CheckType)
                    {
                        case Model.CheckType.ProductName:
                            // A false result leaves version empty, and the empty check below then
                            // skips this component.
                            if (GetVersion(config, out string versionProductName))
                            {
                                version = versionProductName;
                            }
                            break;
                        case Model.CheckType.RegistryKey:
                            version = VersionHelper.GetStringRegistryKeyValue(config.RegKey, config.ValueName);
                            break;
                        default:
                            CustomLogger.TraceError("Unrecognized CheckType in ComponentConfiguration, config: " + Newtonsoft.Json.JsonConvert.SerializeObject(config));
                            // Here continue moves to the next configuration, because a continue
                            // inside a switch applies to the loop around it.
                            continue;
                    }

                    // Components with no readable version are left out of the report rather than
                    // sent with an empty version.
                    if (string.IsNullOrEmpty(version))
                    {
                        CustomLogger.TraceWarn("Version number is null or empty, config: " + Newtonsoft.Json.JsonConvert.SerializeObject(config));
                        continue;
                    }

                    CustomLogger.TraceInfo(string.Format("\t* VersionType: {0}, ComponentId: {1}, Name: {2}, Version: {3}", config.VersionType, config.ComponentType, config.Name, version));
                    // Only the component type and version are posted; the name and version type
                    // are used just for the trace line.
                    compVersionList.Add(new Model.CompVersion(config.ComponentType, version));
                }

                // Blocks the timer thread until the call completes; GetResult rethrows the task's
                // exception directly, which the catch below logs.
                Tuple<string, System.Net.HttpStatusCode> postResponse = m_UpdateController.PostAdditionalComponentVersionsAsync(
                    MachineId, compVersionList).GetAwaiter().GetResult();
                CustomLogger.TraceInfo($"PostAdditionalComponents API returned {postResponse.Item2} ");

                // Any status other than 200 OK falls back to posting the components one at a time,
                // and each of those results is logged but not checked.
                if (postResponse.Item2 != System.Net.HttpStatusCode.OK)
                {
                    CustomLogger.TraceInfo($"PostAdditionalComponents API returned {postResponse.Item2} Try Previous API");
                    CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.OtherEvents, Utility.GetMemberName(this, nameof(ReportVersions)), $"PostAdditionalComponents API returned {postResponse.Item2} Try Previous API");
                    foreach (Model.CompVersion compVersion in compVersionList)
                    {
                        Tuple<string, System.Net.HttpStatusCode> postCompVersionResponse = m_UpdateController.PostComponentVersionsAsync(
                                            MachineId, compVersion.ComponentType, compVersion.Version).GetAwaiter().GetResult();
                        CustomLogger.TraceInfo($"PostComponentVersions Api returned {postCompVersionResponse.Item2}");
                        CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.VersionReportSuccess, $"PostComponentVersions Api returned {postCompVersionResponse.Item2}");
                    }
                }
                // Logged after either path, so this event records what was collected rather than
                // confirming that the server accepted it.
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.VersionReportSuccess, Newtonsoft.Json.JsonConvert.SerializeObject(compVersionList));

            }

            catch (Exception ex)
            {
                // One failure, such as a client lookup, machine ID call or network error, abandons
                // the whole report until the next trigger.
                CustomLogger.TraceError(ex.ToString());
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.VersionReportUnknown, Utility.GetMemberName(this, nameof(ReportVersions)), ex.ToString());
            }

            CustomLogger.TraceVerb("Exit");
        }
        public bool GetVersion(Model.ComponentConfiguration config, out string version)
        {
            // Output starts as null, so a false result always comes with a null version.
            version = null;
            // cannot use the name because Network service account doesn't have privileges to query the display name
            // The name here is not the same entry as the primary reason being - the fact that both VDA/W10_VDA are similar in name and MSI also

            List<Install.Product> productList = Install.MsiSupport.EnumRelatedProducts(config.UpgradeCode);
            try
            {
                // With several products under one upgrade code, the first one whose name contains
                // config.Name, compared by case-sensitive ordinal match, wins; with none matching,
                // the method falls through to return false.
                if (productList.Count > 1)
                {
                    CustomLogger.TraceWarn("EnumRelatedProducts did not return exactly one product, UpgradeCode: " + config.UpgradeCode);
                    foreach (Install.Product i in productList)
                    {
                        if (i.ProductName.Contains(config.Name))
                        {
                            version = i.ProductVersion;
                            return true;
                        }
                    }

                } else if (productList.Count == 1)
                {
                    // A single related product is taken without checking its name.
                    version = productList.First().ProductVersion;
                    return true;
                }
            }
            catch(Exception ex)
            {
                CustomLogger.TraceError(string.Format("Version not found for Component: {0} Because {1}", config.Name, ex));
            }
            // Reached when no product is found, when no name matches, or when reading the products
            // throws inside the try. An exception from EnumRelatedProducts itself is outside the
            // try and goes on to ReportVersions's catch.
            return false;
        }
        /// <summary>
        /// Run updater.
        /// </summary>
        private void RunUpdater()
        {
            CustomLogger.TraceVerb("Entry");

            try
            {
                // On the first pass of this instance the client is still null; resolving it here
                // also triggers one version report at startup.
                if (null == m_UpdateController)
                {

                    m_UpdateController = m_serviceProvider.GetService<IUpdateControllerClient>();

                    //Making sure that no matter what happens, we still do reportVersions once when the agent starts, db is refreshed, registry is created new etc..
                    CustomLogger.TraceInfo("Reporting Versions once from RunUpdater");

                    //Enforcing YET ANOTHER lock incase there is any overlap between an update process (OnTimerReporter)
                    //and the Reporting Process Mentioned above.
                    lock (m_timerLockReporter)
                    {
                        CustomLogger.TraceInfo("Acquired lock: Invoking ReportVersions");
                        // Lock order matches OnTimerTickKeydataRefresher: this thread already
                        // holds the updater lock and now takes the reporter lock.
                        ReportVersions();
                    }
                }

                // Refreshed on every pass, so a machine ID the server assigns later is picked up
                // within 15 minutes.
                FetchAndSetMachineId();

                // Re-publish cached status
                PublishCachedStatus();



                /* AUTO UPGRADE SECTION STARTS */

                // Continue if state is not update available or state is update in progress
                if (State == UpdateAgentState.Idle.ToString())
                {
                    // Check if there is any upgrade scheduled
                    upgradeInfo = m_UpdateController.GetScheduledUpdatesByMachineIdAsync(MachineId).GetAwaiter().GetResult().Item1;
                    // A null result means nothing is scheduled; State stays Idle and the next pass
                    // asks again.
                    if (upgradeInfo != null)
                    {
                        CustomLogger.TraceInfo("Machine is scheduled for update:\n\t" + upgradeInfo.ReleaseVersion);

                        // Check Signer & Package Metadata signature
                        var x509 = new System.Security.Cryptography.X509Certificates.X509Certificate2
                                (Convert.FromBase64String(upgradeInfo.PublicKeyCert));
                        // The certificate comes from the base64 PublicKeyCert field; a malformed
                        // value throws and ends the pass through the outer catch, with no status
                        // report.
                        var (isCertificateValid, certValidationFailureType) = MetadataValidation.VerifyCertificate(x509);
                        CustomLogger.TraceInfo($"Public Key Certificate Validation Response: {isCertificateValid}");
                        if (isCertificateValid)
                        {
                            // With a valid certificate but no package info, State stays Idle, so
                            // the install block below is skipped and the schedule is fetched again
                            // next pass.
                            if (upgradeInfo.VDAPackageInfo != null)
                            {
                                var isValidRes = MetadataValidation.ValidateResponse(upgradeInfo.VDAPackageInfo, x509);
                                CustomLogger.TraceInfo($"Package metadata valid: {isValidRes}");
                                if (isValidRes)
                                {
                                    // Persisted at once, so the install block below runs on this
                                    // same pass and a restart resumes the upgrade without fetching
                                    // the schedule again.
                                    State = UpdateAgentState.UpdateAvailable.ToString();
                                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.UpdateAvailable, upgradeInfo.ReleaseVersion);
                                } else
                                {
                                    CustomLogger.TraceError("Metadata validation failed, packageReleaseName: " + upgradeInfo.ReleaseVersion);
                                    CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.MetadataValidationFailed, Utility.GetMemberName(this, nameof(RunUpdater)), "Metadata validation failed, packageReleaseName: " + upgradeInfo.ReleaseVersion);
                                    // Returning to Idle means the schedule is fetched again on the
                                    // next pass.
                                    State = UpdateAgentState.Idle.ToString();
                                    ReportStatus(upgradeInfo.UpgradeId, Model.MachineScheduleState.ValidationError, "Metadata validation failed");
                                    return;
                                }
                            }
                        } else
                        {
                            // The failure type may be null; the null-conditional call then adds an
                            // empty string to the trace.
                            var traceString = "Public Key Certificate Validation has failed. Failure type: " + certValidationFailureType?.ToString();
                            CustomLogger.TraceError(traceString);

                            State = UpdateAgentState.Idle.ToString();
                            CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.CertValidationFailed, Utility.GetMemberName(this, nameof(RunUpdater)), traceString);

                            // Maps the failure type to the message sent to the server: Chain and
                            // Subject get their own text, and any other value, including null,
                            // gets the generic text.
                            var msg = certValidationFailureType switch
                            {
                                CertificateValidationFailureType.Chain => "Unable to perform upgrade validation checks. See https://docs.example/en-us/daas/s-0040.html. If the issue persists after you add the required URLs, contact Obrotro Technical Support.",
                                CertificateValidationFailureType.Subject => "Public key certificate validation failed (subject validation)",
                                _ => "Public key certificate validation failed (unknown failure)"
                            };
                            ReportStatus(upgradeInfo.UpgradeId, Model.MachineScheduleState.ValidationError, msg);
                            return;
                        }
                    }
                }

                // Schedule upgrade when state is UpdateAvailable or state is UpdateInProgress
                if (State == UpdateAgentState.UpdateAvailable.ToString() || State == UpdateAgentState.UpdateInProgress.ToString())
                {
                    // Resolved on each pass from the service provider; its UpgradeInfo and State
                    // are what carry an install across passes here.
                    var installManager = m_serviceProvider.GetService<IInstallManager>();

                    // Written before Start, so a pass cut short by a crash or restart resumes in
                    // the install block instead of fetching the schedule again.
                    State = UpdateAgentState.UpdateInProgress.ToString();

                    // Only one side is filled in when it is empty. If the manager has no upgrade
                    // it takes the agent's; if the agent's field is null, as after a restart, it
                    // adopts the manager's. If both are set they are left as they are.
                    if(installManager.UpgradeInfo == null)
                    {
                        // Follow executable flow
                        installManager.UpgradeInfo = upgradeInfo;
                    } else if(upgradeInfo == null)
                    {
                        // Follow new auto upgrade flow
                        upgradeInfo = installManager.UpgradeInfo;
                    }

                    // Outcomes are read from installManager.State below, and each of the three
                    // result groups resets both the manager and the agent.
                    installManager.Start();

                    // Any state not handled below leaves State at UpdateInProgress, so the next
                    // pass calls Start again on the same upgrade.
                    if (installManager.State == InstallManager.InstallManagerState.Done)
                    {
                        // Report successful upgrades.
                        ReportStatus(upgradeInfo.UpgradeId, Model.MachineScheduleState.Succeeded, "Upgrade completed successfully or is already up to date");

                        if (installManager.UpgradeInfo.ComponentType == Model.ComponentType.PluginPack)
                        {
                            CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.PluginPackUpgradeSuccess, installManager.UpgradeInfo.ReleaseVersion);
                        } else if (installManager.UpgradeInfo.ComponentType == Model.ComponentType.VDACoreProduct)
                        {
                            CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service", EventIds.VdaUpgradeSuccess, installManager.UpgradeInfo.ReleaseVersion);
                        }

                        // Clearing both sides lets the next Idle pass fetch a fresh schedule.
                        installManager.Reset();
                        ResetAgentConfigs();
                    }

                    if (installManager.State == InstallManager.InstallManagerState.CriticalError ||
                        installManager.State == InstallManager.InstallManagerState.Failure)
                    {
                        string errMsg = null;
                        // Plugin packs take their error text from the installation logs and core
                        // products from the manager's Error; any other component type leaves
                        // errMsg null and gets the default text below.
                        if (installManager.UpgradeInfo.ComponentType == Model.ComponentType.PluginPack)
                        {
                            errMsg = Utils.LogParser.GetInstallationErrorLogs();
                            CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.PluginPackUpgradeFail, Utility.GetMemberName(this, nameof(RunUpdater)), "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + errMsg);
                        } else if (installManager.UpgradeInfo.ComponentType == Model.ComponentType.VDACoreProduct)
                        {
                            errMsg = installManager.Error.ToString();
                            CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service", EventIds.VdaUpgradeFail, Utility.GetMemberName(this, nameof(RunUpdater)), "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + errMsg);
                        }

                        // Keeps the reported status from ending in an empty string after the
                        // "Upgrade failed: " prefix.
                        if (string.IsNullOrEmpty(errMsg))
                        {
                            errMsg = "No error details";
                        }

                        CustomLogger.TraceInfo("Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + errMsg);
                        ReportStatus(upgradeInfo.UpgradeId, Model.MachineScheduleState.Failed, "Upgrade failed: " + errMsg);

                        installManager.Reset();
                        ResetAgentConfigs();
                    }

                    // Download and validation failures are logged as warnings rather than errors,
                    // but they still reset the agent and report Failed like the branch above.
                    if (installManager.State == InstallManager.InstallManagerState.DownloadFailure ||
                        installManager.State == InstallManager.InstallManagerState.ValidationFailure)
                    {
                        // Unlike the branch above, the message always comes from
                        // installManager.Error, whatever the component type.
                        string errMsg = installManager.Error.ToString();

                        CustomLogger.TraceInfo("Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + errMsg);

                        if (installManager.UpgradeInfo.ComponentType == Model.ComponentType.PluginPack)
                        {
                            CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.PluginPackDownloadOrValidationFail, Utility.GetMemberName(this, nameof(RunUpdater)), "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + errMsg);
                        } else if (installManager.UpgradeInfo.ComponentType == Model.ComponentType.VDACoreProduct)
                        {
                            CustomLogger.EventLogManager.DetectedWarning("Obrotro VDA Upgrade Agent Service", EventIds.VdaDownloadOrValidationFail, Utility.GetMemberName(this, nameof(RunUpdater)), "Machine ID: " + MachineId + " Upgrade ID: " + upgradeInfo.UpgradeId + " Error Log: " + errMsg);
                        }

                        if (string.IsNullOrEmpty(errMsg))
                        {
                            errMsg = "No error details";
                        }

                        // If the server rejects this, ReportStatus caches the status, and
                        // PublishCachedStatus sends it again on the next pass.
                        ReportStatus(upgradeInfo.UpgradeId, Model.MachineScheduleState.Failed, "Upgrade failed: " + errMsg);

                        installManager.Reset();
                        ResetAgentConfigs();
                    }
                }
            }

            catch (Exception ex)
            {
                CustomLogger.TraceError(ex.ToString());
            }

            CustomLogger.TraceVerb("Exit");
        }

        /// <summary>
        /// Reset agent configs.
        /// </summary>
        private void ResetAgentConfigs()
        {
            // Both values are cleared together, so an Idle state never carries a stale upgrade
            // into the next schedule check.
            upgradeInfo = null;
            State = UpdateAgentState.Idle.ToString();
        }

        #region AutoUpgrade rearch

        /// <summary>
        /// Registry location, value names and the retry limit shared by the static settings and the
        /// status cache.
        /// </summary>
        public static class Constants
        {
            public const string ConfigRegistry = @"SOFTWARE\Obrotro\UpdateServices\UpdateAgent";
            public const string State = "State";
            public const string NetworkSharePath = "NetworkSharePath";
            public const string MachineId = "MachineId";
            /// <summary>
            /// A cached status is dropped once its RetryCount exceeds this value, that is, after
            /// its ninth republish attempt.
            /// </summary>
            public const int MaxStatusCacheRetries = 8;
        }

        /// <summary>
        /// Read from and written to the registry on every access, so the value outlives the process
        /// and is not cached in memory.
        /// </summary>
        public static string State
        {
            // A missing value reads as Idle, so a new install starts by checking for scheduled
            // upgrades.
            get => RegistryConfiguration.GetSetting<string>(Constants.ConfigRegistry,
                                                            Constants.State,
                                                            UpdateAgentState.Idle.ToString());
            set => RegistryConfiguration.SetSetting<string>(Constants.ConfigRegistry,
                                                            Constants.State,
                                                            value);
        }

        /// <summary>
        /// Empty until FetchAndSetMachineId gets an OK or NoContent response; a failed lookup keeps
        /// the last stored value.
        /// </summary>
        public static string MachineId
        {
            get => RegistryConfiguration.GetSetting<string>(Constants.ConfigRegistry,
                                                            Constants.MachineId,
                                                            string.Empty);
            set => RegistryConfiguration.SetSetting<string>(Constants.ConfigRegistry,
                                                            Constants.MachineId,
                                                            value);
        }

        public static string NetworkSharePath
        {
            get => RegistryConfiguration.GetSetting<string>(Constants.ConfigRegistry,
                                                            Constants.NetworkSharePath,
                                                            @"\\fileserver.example\Users\someuser\Desktop\Packages\C1FF9F3B-6CBA-4990-B029-108F463FB3BD");
            set => RegistryConfiguration.SetSetting<string>(Constants.ConfigRegistry,
                                                            Constants.NetworkSharePath,
                                                            value);
        }

        /// <summary>
        /// Compared through the registry as the names from ToString, so renaming a member would
        /// leave previously stored values unmatched.
        /// </summary>
        public enum UpdateAgentState
        {
            Idle,
            UpdateAvailable,
            UpdateInProgress
        };

        /// <summary>
        /// Fetch MachineID from CDS, create if not exists.
        /// Cache MachineID in RegistryConfiguration.
        /// </summary>
        public void FetchAndSetMachineId()
        {
            // The machine SID is the key the server uses to look up or create this machine's ID.
            m_MachineSid = Utility.GetMachineSid();
            CustomLogger.TraceInfo("Machine SID: " + m_MachineSid);
            Tuple<Guid, System.Net.HttpStatusCode> machineIdResp = m_UpdateController.GetMachineIdAsync(m_MachineSid).GetAwaiter().GetResult();
            // NoContent is treated like OK, so the returned Guid is stored even without a response
            // body, possibly as all zeros.
            if (machineIdResp.Item2 == System.Net.HttpStatusCode.OK || machineIdResp.Item2 == System.Net.HttpStatusCode.NoContent)
            {
                MachineId = machineIdResp.Item1.ToString();
                // The controller client also receives the ID, keeping it in step with the registry
                // value.
                m_UpdateController.MachineId = MachineId;
                CustomLogger.TraceInfo("Machine ID: " + MachineId);
            }
        }

        /// <summary>
        /// Report update status back to CDS.
        /// </summary>
        /// <param name="upgradeId">ID of the upgrade</param>
        /// <param name="machineScheduleState">success state</param>
        /// <param name="statusMessage">basic error description</param>
        public void ReportStatus(
            string upgradeId,
            Model.MachineScheduleState machineScheduleState,
            string statusMessage)
        {
            // Failures are not thrown to the caller; only a response other than OK or NoContent
            // causes caching, and a thrown exception goes to the caller's catch uncached.
            Tuple<string, System.Net.HttpStatusCode> updateStateResp = m_UpdateController.PutScheduledUpdatesStateAsync(MachineId, upgradeId, machineScheduleState, statusMessage).GetAwaiter().GetResult();
            // Cached entries keep no machine ID, so a retry sends whatever MachineId is stored
            // when it runs.
            if (updateStateResp.Item2 != System.Net.HttpStatusCode.OK && updateStateResp.Item2 != System.Net.HttpStatusCode.NoContent)
            {
                unreportedStatusCache.Add(new Model.StatusCacheModel
                {
                    UpgradeId = upgradeId,
                    MachineScheduleState = machineScheduleState,
                    StatusMessage = statusMessage,
                    RetryCount = 0
                });
            }
        }

        /// <summary>
        /// Republish unreported status to CDS.
        /// Iterates over all unreported status values and tries to republish it to CDS via API.
        /// </summary>
        public void PublishCachedStatus()
        {
            // Entries to drop are collected first, because removing from a list during its own
            // foreach throws an InvalidOperationException.
            List<Model.StatusCacheModel> statusToRemove = new List<Model.StatusCacheModel>();
            foreach (var cachedStatus in unreportedStatusCache)
            {
                // Incremented before the attempt: an entry cached with 0 reaches 9 on its ninth
                // attempt and is then removed whatever the server answers.
                cachedStatus.RetryCount += 1;
                Tuple<string, System.Net.HttpStatusCode> updateStateResp = m_UpdateController.PutScheduledUpdatesStateAsync(MachineId, cachedStatus.UpgradeId, cachedStatus.MachineScheduleState, cachedStatus.StatusMessage).GetAwaiter().GetResult();
                // An exception from the call ends this loop early, so the entries after it keep
                // their counts until the next pass.
                if (updateStateResp.Item2 == System.Net.HttpStatusCode.OK || updateStateResp.Item2 == System.Net.HttpStatusCode.NoContent || cachedStatus.RetryCount > Constants.MaxStatusCacheRetries)
                {
                    statusToRemove.Add(cachedStatus);
                }
            }

            // Removal runs only after every entry has been tried once in this pass.
            foreach (Model.StatusCacheModel status in statusToRemove)
            {
                unreportedStatusCache.Remove(status);
            }
        }
            
        #endregion
    }
}
