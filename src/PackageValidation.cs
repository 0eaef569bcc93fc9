using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json;
using Obrotro.UpdateServices.UpdateAgent.Model;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Checks the schedule's public key certificate and the package list that it signs.
    /// </summary>
    internal static class MetadataValidation
    {
        /// <summary>
        /// The common name of the maker's signing certificate.
        /// </summary>
        public const string SignerName = "Obrotro Systems, Inc.";

        /// <summary>
        /// The certificate must chain to a trusted root and name the maker's signer. A revocation
        /// status that cannot be fetched does not fail the chain.
        /// </summary>
        public static (bool, CertificateValidationFailureType?) VerifyCertificate(X509Certificate2 certificate)
        {
            using (var chain = new X509Chain())
            {
                const X509ChainStatusFlags revocationUnknown = X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation;
                if (!chain.Build(certificate) && chain.ChainStatus.Any(status => (status.Status & ~revocationUnknown) != 0))
                {
                    CustomLogger.TraceWarn("Certificate chain failed: " + string.Join(", ", chain.ChainStatus.Select(status => status.Status)));
                    return (false, CertificateValidationFailureType.Chain);
                }
            }

            if (certificate.GetNameInfo(X509NameType.SimpleName, false) != SignerName)
            {
                CustomLogger.TraceWarn("Certificate subject is not the signer's: " + certificate.Subject);
                return (false, CertificateValidationFailureType.Subject);
            }

            return (true, null);
        }

        /// <summary>
        /// The package list's Signature must be the certificate key's RSA SHA-256 signature of its
        /// Installers as JSON.
        /// </summary>
        public static bool ValidateResponse(VDAPackageInfo packageInfo, X509Certificate2 certificate)
        {
            if (string.IsNullOrEmpty(packageInfo.Signature))
            {
                return false;
            }

            using (RSA key = certificate.GetRSAPublicKey())
            {
                return key.VerifyData(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(packageInfo.Installers)),
                    Convert.FromBase64String(packageInfo.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }

    internal static class PackageHashValidation
    {
        /// <summary>
        /// SHA-256 of the file, as upper-case hex.
        /// </summary>
        public static string CalculateSHA256Hash(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (var file = System.IO.File.OpenRead(path))
            {
                return BitConverter.ToString(sha.ComputeHash(file)).Replace("-", string.Empty);
            }
        }

        public static bool CompareHash(string calculatedHash, string expectedHash) =>
            string.Equals(calculatedHash, expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the Authenticode signer of a downloaded installer.
    /// </summary>
    internal static class PackageSignatureValidation
    {
        public static bool VerifyThumbprint(string path, Installer installer) =>
            string.Equals(GetSigner(path).Thumbprint, installer.Thumbprint, StringComparison.OrdinalIgnoreCase);

        public static (bool, CertificateValidationFailureType?) CheckIfCertificateIsValid(string path) =>
            MetadataValidation.VerifyCertificate(GetSigner(path));

        private static X509Certificate2 GetSigner(string path) => new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
    }
}
