using System;
using System.Security.Cryptography;
using System.Text;
using App.Licensing.Resources;

namespace App.Licensing.Models
{
    /// <summary>
    /// Verifies signed activation licenses against the public key and the machine's hardware ID.
    /// </summary>
    public static class LicenseVerifier
    {
        /// <summary>
        /// Parses and verifies a base64 license string.
        /// </summary>
        /// <param name="hardwareId">The raw hardware ID of this machine.</param>
        /// <param name="base64License">The activation string.</param>
        /// <returns>The license data if signature and hardware ID match, otherwise null.</returns>
        public static LicenseRecord? VerifyLicense(string hardwareId, string base64License)
        {
            try
            {
                var data = LicenseStorage.ParseLicense(base64License);
                if (data == null) return null;

                // A blank embedded key makes every license invalid rather than letting
                // ImportFromPem throw.
                if (string.IsNullOrWhiteSpace(StringTable.GetString11())) return null;

                // The date is re-formatted from the parsed value, so verification only passes if
                // it round-trips exactly.
                string plainText = $"{data.GetLicenseKey()}{StringTable.GetString09()}{data.GetIssuedAt().ToString(StringTable.GetString10())}{StringTable.GetString09()}{data.GetProductName()}";
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

                using var rsa = RSA.Create();
                rsa.ImportFromPem(StringTable.GetString11());

                // The signature is checked before the machine binding, so an ID match alone never
                // accepts a key.
                if (!rsa.VerifyData(plainBytes, data.GetSignature(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) return null;

                // License must be bound to this machine
                if (!string.Equals(data.GetLicenseKey(), hardwareId, StringComparison.OrdinalIgnoreCase)) return null;

                return data;
            }
            catch
            {
                // Any parse or crypto exception counts as an invalid license.
                return null;
            }
        }
    }
}
