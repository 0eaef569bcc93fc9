using System;
using System.Linq;
using System.Text;

namespace Obrotro.UpdateServices.UpdateAgent
{
    /// <summary>
    /// Exception thrown when package validation fails.
    /// </summary>
    public class PackageValidationException : Exception
    {
        /// <summary>
        /// Gets or sets a value indicating whether the hash validation failed.
        /// </summary>
        public bool HashValidationFailed { get; set; }

        /// <summary>
        /// Gets or sets the calculated hash the installer package.
        /// </summary>
        public string CalculatedHash { get; set; }

        /// <summary>
        /// Gets or sets the expected hash of the installer package.
        /// </summary>
        public string ExpectedHash { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the thumbprint validation failed.
        /// </summary>
        public bool ThumbprintValidationFailed { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the certificate validation failed.
        /// </summary>
        public bool CertificateValidationFailed { get; set; }

        /// <summary>
        /// Gets or sets the certificate validation failure type.
        /// </summary>
        public CertificateValidationFailureType? CertificateValidationFailureType { get; set; }

        /// <summary>
        /// Gets the exception message.
        /// </summary>
        public override string Message
        {
            // The message is built again on every read from the current flags. With no flags set,
            // it is only the first sentence.
            get
            {
                StringBuilder messageBuilder = new StringBuilder("Package validation failed.");

                if (HashValidationFailed)
                {
                    // Both hashes are upper-cased by the thrower, so case differences do not make
                    // them look unequal here.
                    messageBuilder.Append($" Hash validation failed (package hash: {CalculatedHash}, expected: {ExpectedHash}).");
                }

                if (ThumbprintValidationFailed)
                {
                    messageBuilder.Append($" Certificate thumbprint validation failed.");
                }

                if (CertificateValidationFailed)
                {
                    // A null failure type is printed as empty text inside the parentheses.
                    messageBuilder.Append($" Certificate validation failed (failure type: {CertificateValidationFailureType}).");
                }
                
                return messageBuilder.ToString();
            }
        }
    }
}
