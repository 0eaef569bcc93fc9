using System.Collections.Generic;

namespace Obrotro.UpdateServices.UpdateAgent.Model
{
    /// <summary>
    /// An upgrade that the update controller scheduled for this machine.
    /// </summary>
    public class UpgradeInfo
    {
        public string UpgradeId { get; set; }

        public string ReleaseVersion { get; set; }

        /// <summary>
        /// The signer's certificate, DER as base64. Its key signs VDAPackageInfo.
        /// </summary>
        public string PublicKeyCert { get; set; }

        public VDAPackageInfo VDAPackageInfo { get; set; }

        public ComponentType ComponentType { get; set; }

        /// <summary>
        /// Switches appended to the setup's own.
        /// </summary>
        public string Command { get; set; }

        /// <summary>
        /// The base address of the packages; each installer's DownloadPath follows it.
        /// </summary>
        public string DownloadLink { get; set; }

        public string SASToken { get; set; }
    }

    /// <summary>
    /// The package list. Signature is the base64 RSA SHA-256 signature of Installers as JSON.
    /// </summary>
    public class VDAPackageInfo
    {
        public List<Installer> Installers { get; set; }

        public InstallerCustomerLocations InstallerCustomerLocations { get; set; }

        public string Signature { get; set; }
    }

    /// <summary>
    /// Where the customer keeps the setups, an https address or a UNC path, used instead of the
    /// default download.
    /// </summary>
    public class InstallerCustomerLocations
    {
        public string VdaServerUri { get; set; }

        public string VdaWorkstationUri { get; set; }
    }

    public class Installer
    {
        public string PackageName { get; set; }

        public string PackageVersion { get; set; }

        /// <summary>
        /// SHA-256 of the file, as hex.
        /// </summary>
        public string PackageHash { get; set; }

        public string DownloadPath { get; set; }

        /// <summary>
        /// Thumbprint of the certificate that signed the file.
        /// </summary>
        public string Thumbprint { get; set; }
    }
}
