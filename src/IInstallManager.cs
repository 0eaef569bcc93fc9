using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Runs one upgrade through its install configuration and keeps its state across restarts.
    /// </summary>
    public interface IInstallManager
    {
        bool Reboot { get; set; }

        bool Resume { get; set; }

        InstallManager.InstallManagerState State { get; set; }

        string UpdateFile { get; set; }

        UpgradeInfo UpgradeInfo { get; set; }

        string Error { get; set; }

        void Start();

        void Reset();
    }

    /// <summary>
    /// The steps of one kind of upgrade; each sets the manager's state and flags.
    /// </summary>
    public interface IInstallConfig
    {
        void OnDownloadAndValidate(IInstallManager manager);

        void OnInstall(IInstallManager manager);

        void OnReboot(IInstallManager manager);

        void OnResume(IInstallManager manager);
    }

    public enum CertificateValidationFailureType
    {
        /// <summary>
        /// The certificate does not chain to a trusted root.
        /// </summary>
        Chain,

        /// <summary>
        /// The certificate is not the maker's signer.
        /// </summary>
        Subject
    }
}
