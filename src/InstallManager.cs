/*
 * Drives a component upgrade as a state machine whose state is kept in the registry, so it
 * survives service restarts and reboots. Start reads the stored State and loads an IInstallConfig
 * for the stored UpgradeInfo's component type. On a fresh run it calls that config's
 * OnDownloadAndValidate and then OnInstall; on a continuing run it calls OnReboot or OnResume,
 * chosen by the Reboot or Resume flag an earlier run left set. The hooks report back only by
 * writing State, Error, UpdateFile and the flags on this object. After the hooks return, Start
 * reboots the machine if either flag is still set, and Reset returns every stored value to its
 * idle default.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using Obrotro.UpdateServices.UpdateAgent.Model;
using Newtonsoft.Json;
using Obrotro.Install;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Manages installing, updating and removing components
    /// </summary>
    public class InstallManager : IDisposable, IInstallManager
    {
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// Maps a component type to the config whose hooks Start drives; it is invoked only through
        /// LoadConfiguration.
        /// </summary>
        private readonly Func<ComponentType, IInstallConfig> _configLoader;

        /// <summary>
        /// Config chosen by the most recent Start; Dispose drops the reference.
        /// </summary>
        private IInstallConfig m_Config;

        /// <summary>
        /// Creates the installation manager
        /// </summary>
        /// <param name="httpClientFactory"></param>
        /// <param name="configLoader"></param>
        public InstallManager(IHttpClientFactory httpClientFactory, Func<ComponentType, IInstallConfig> configLoader)
        {
            CustomLogger.TraceInfo(@"New Object Instantiation:InstallManager", nameof(InstallManager));
            _httpClientFactory = httpClientFactory;
            _configLoader = configLoader;
        }

        #region IInstallManager Members

        /// <summary>
        /// Whether a reboot is pending
        /// </summary>
        public bool Reboot
        {
            // The value is read as text and defaults to "False" when absent; any text
            // bool.TryParse rejects, such as "yes", also reads as false, so only a stored "True"
            // (in any casing) means a reboot is pending.
            get
            {
                if (!bool.TryParse(RegistryConfiguration.GetSetting(Constants.RegKey, Constants.Reboot, false.ToString(CultureInfo.InvariantCulture)),
                    out var result))
                {
                    return false;
                }

                return result;
            }
            // Written as "True" or "False" with the invariant culture so the getter can always
            // parse it back.
            set => RegistryConfiguration.SetSetting(Constants.RegKey, Constants.Reboot, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Whether the installation needs to be resumed
        /// </summary>
        public bool Resume
        {
            // Same parsing rules as Reboot: missing or unparseable text reads as false.
            get
            {
                if (!bool.TryParse(RegistryConfiguration.GetSetting(Constants.RegKey, Constants.Resume, false.ToString(CultureInfo.InvariantCulture)),
                    out var result))
                {
                    return false;
                }

                return result;
            }
            set => RegistryConfiguration.SetSetting(Constants.RegKey, Constants.Resume, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// State of the installation manager
        /// </summary>
        public InstallManagerState State
        {
            // A missing value defaults to the text "Idle". Enum.TryParse is case-sensitive here,
            // so a stored "done" fails and reads as Idle, which sends the next Start down the
            // fresh-run path. A numeric string such as "4" parses to the member with that value,
            // Done.
            get
            {
                if (!Enum.TryParse(RegistryConfiguration.GetSetting(Constants.RegKey, Constants.State, InstallManagerState.Idle.ToString()),
                    out InstallManagerState result))
                {
                    return InstallManagerState.Idle;
                }

                return result;
            }
            // Stored by member name, e.g. InProgress is written as "InProgress".
            set => RegistryConfiguration.SetSetting(Constants.RegKey, Constants.State, value.ToString());
        }


        /// <summary>
        /// File containing the update
        /// </summary>
        public string UpdateFile
        {
            // Path of the executable OnInstall runs; an empty string when nothing has been stored.
            get => RegistryConfiguration.GetSetting(Constants.RegKey, Constants.UpdateFile, string.Empty);
            set => RegistryConfiguration.SetSetting(Constants.RegKey, Constants.UpdateFile, value);
        }

        /// <summary>
        /// storing and resume the upgrade info. 
        /// </summary>    
        public UpgradeInfo UpgradeInfo
        {
            get
            {
                // UpgradeInfo is kept as a JSON string; a missing value yields null rather than an
                // exception.
                var value = RegistryConfiguration.GetSetting<string>(Constants.RegKey, Constants.UpgradeInfo, null);
                if (value != null)
                {
                    return JsonConvert.DeserializeObject<UpgradeInfo>(value);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // Serializing null writes the JSON text "null", which the getter deserializes back
                // to null, so Reset's UpgradeInfo = null still reads as null.
                RegistryConfiguration.SetSetting(Constants.RegKey, Constants.UpgradeInfo, JsonConvert.SerializeObject(value));
            }
        }
        /// <summary>
        /// Failure text set by the config hooks; unlike the other properties it is held only in
        /// memory and is lost when the service restarts.
        /// </summary>
        public string Error { get; set; }

        #endregion

        #region Implementation of IDisposable

        /// <summary>
        /// Guards Dispose(bool) so repeated calls act and log only once.
        /// </summary>
        private bool disposed;

        /// <summary>
        /// Dispose all managed and unmanaged resources
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            // Only the config reference is released; nothing else is disposed here.
            if (disposing && m_Config != null)
            {
                m_Config = null;
                CustomLogger.TraceInfo($"Object Disposed:{m_Config == null}", nameof(Dispose));
            }

            CustomLogger.TraceInfo("Object Disposed:InstallManager", nameof(Dispose));

            disposed = true;
        }

        #endregion

        /// <summary>
        /// Service Start up logic
        /// </summary>
        public void Start()
        {
            // CriticalError stops Start before any config is loaded; nothing runs until the stored
            // state is changed, e.g. by Reset.
            if (State == InstallManagerState.CriticalError)
            {
                // Trace & Event Error
                CustomLogger.TraceWarn($"Cannot start the InstallationManager, state = {State}", nameof(Start));
                CustomLogger.EventLogManager.DetectedError("Obrotro VDA Upgrade Agent Service",
                    EventIds.VDA_Upgrade_State_CriticalError, Utility.GetMemberName(this, nameof(Start)), $"Cannot start the InstallationManager, state = {State}");
                return;
            }

            CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                $"LoadConfiguration :  state =  {State}");
            // The config is loaded for both the fresh and the continuing path, so UpgradeInfo must
            // be stored before Start runs, since its ComponentType selects the config.
            m_Config = LoadConfiguration(UpgradeInfo.ComponentType);

            CustomLogger.TraceInfo($"Config Loaded : {m_Config != null} Component Type = {UpgradeInfo.ComponentType} State = {State}", nameof(Start));
            if (State == InstallManagerState.Idle)
            {
                // InProgress is stored before any download starts, so if the process ends mid-run
                // the next Start takes the InProgress branch instead of starting over.
                State = InstallManagerState.InProgress;
                CustomLogger.TraceInfo($"Starting the InstallationManager, state = {State}", nameof(Start));
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                    EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                    $"OnDownloadAndValidate :  state =  {State}");
                m_Config.OnDownloadAndValidate(this);

                // OnInstall runs only if download and validation left no failure or completed
                // state; e.g. a hash mismatch sets ValidationFailure and the install is skipped.
                if (State != InstallManagerState.Failure
                    && State != InstallManagerState.Done
                    && State != InstallManagerState.DownloadFailure
                    && State != InstallManagerState.ValidationFailure)
                {
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                        $"OnInstall :  state =  {State}");
                    m_Config.OnInstall(this);
                }
            }
            else if (State == InstallManagerState.InProgress)//VDA will reach here
            {

                // Reboot is checked before Resume. Each flag is cleared before its hook runs, so
                // unless the hook sets a flag again there is no reboot below and the hook is not
                // repeated on the next Start.
                if (Reboot)
                {
                    Reboot = false;
                    CustomLogger.TraceInfo($"Rebooted the InstallationManager, state = {State}", nameof(Start));
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                    $"Rebooted the InstallationManager, state = {State}");
                    m_Config.OnReboot(this);
                }
                else if (Resume)
                {
                    Resume = false;
                    CustomLogger.TraceInfo($"Resuming the InstallationManager, state = {State}", nameof(Start));
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                        $"Resuming the InstallationManager, state = {State}");
                    m_Config.OnResume(this);
                }
                else
                {
                    // This is just to take care of the weird condition that the service reboots without resuming.
                    State = InstallManagerState.Done;
                    CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                        EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                        $"InstallationManager completed, state = {State}");
                }
            }

            // Reached on every path except CriticalError; a hook that leaves either flag set
            // triggers a machine reboot, and that flag then tells the next Start which hook to
            // call.
            if (Reboot || Resume)
            {
                CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                    EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Start)),
                    "About to Reboot");
                Utility.Reboot();
            }
        }

        /// <summary>
        /// Reset the install manager state
        /// </summary>
        public void Reset()
        {
            // Clears every stored value so the next Start begins a fresh run from Idle; this also
            // leaves CriticalError.
            CustomLogger.EventLogManager.DetectedInfo("Obrotro VDA Upgrade Agent Service",
                EventIds.VDA_Upgrade_Info, Utility.GetMemberName(this, nameof(Reset)),
                "Resetting the state");
            Reboot = false;
            Resume = false;
            UpdateFile = "";
            UpgradeInfo = null;
            State = InstallManagerState.Idle;
        }

        #region Private Methods

        /// <summary>
        /// Determines and returns the IUpdateConfig derivative to be used for the update
        /// </summary>
        /// <param name="componentType"></param>
        /// <returns>IInstallConfig derivative</returns>
        public IInstallConfig LoadConfiguration(ComponentType componentType)
        {
            // The loader's result is logged and returned unchanged, including null.
            var config = _configLoader(componentType);
            CustomLogger.TraceInfo(
                $"LoadConfiguration Complete : {config != null} Component Type = {componentType}",
                nameof(LoadConfiguration));
            return config;
        }

        #endregion

        #region Constants

        /// <summary>
        /// Registry key and value names under which the properties above are stored.
        /// </summary>
        private static class Constants
        {
            /// <summary>
            /// Registry Constant for "SOFTWARE\Obrotro\UpdateServices\UpdateAgent\InstallManager"
            /// </summary>
            public const string RegKey = @"SOFTWARE\Obrotro\UpdateServices\UpdateAgent\InstallManager";

            /// <summary>
            /// Registry Constant for "Reboot""
            /// </summary>
            public const string Reboot = "Reboot";

            /// <summary>
            /// Registry Constant for "Resume"
            /// </summary>
            public const string Resume = "Resume";

            /// <summary>
            /// Registry constant for "State"
            /// </summary>
            public const string State = "State";

            /// <summary>
            /// Registry Constant for "UpdateFile"
            /// </summary>
            public const string UpdateFile = "UpdateFile";

            /// <summary>
            /// Registry Constant for "ScheduledUpdateId"
            /// </summary>
            public const string ScheduledUpdateId = "ScheduledUpdateId";

            /// <summary>
            /// Registry Constant for "UpgradeInfo"
            /// </summary>
            public const string UpgradeInfo = "UpgradeInfo";

            /// <summary>
            /// UUID for Cvad VDA Upgrade Persistence
            /// </summary>
            public const string UpdateFamilyCvadVda = "C1FF9F3B-6CBA-4990-B029-108F463FB3BE";

            public const string UpdateFamilyVusAgent = "C1FF9F3B-6CBA-4990-B029-108F463FB3BB";
        }

        #endregion

        /// <summary>
        /// Update Manager States
        /// </summary>
        public enum InstallManagerState
        {
            /// <summary>
            /// Idle, no operations in progress
            /// </summary>
            Idle,

            /// <summary>
            /// Operation in progress: Downloading, installing, removing
            /// </summary>
            InProgress,

            /// <summary>
            /// Rollback in progress
            /// </summary>
            Rollback,

            /// <summary>
            /// Operation failed
            /// </summary>
            Failure,

            /// <summary>
            /// Operation completed
            /// </summary>
            Done,

            /// <summary>
            /// Unrecoverable error has occurred
            /// </summary>
            CriticalError,

            /// <summary>
            /// Validation Failure
            /// </summary>
            ValidationFailure,

            /// <summary>
            /// Download Failure
            /// </summary>
            DownloadFailure
        }
    }
}
