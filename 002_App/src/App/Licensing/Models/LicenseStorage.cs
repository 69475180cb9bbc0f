using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using App.Licensing.Resources;

namespace App.Licensing.Models
{
    /// <summary>
    /// Helper class for RSA license signing, parsing and storage.
    /// </summary>
    public static class LicenseStorage
    {
        /// <summary>
        /// Embedded public RSA key.
        /// </summary>
        public const string PublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEA15EPrN4TO5ak8/vVaQ0S\n" +
            "sZvZ7wqZ6DB1uaATNFUwGtqhC22bxD86M/POpIneVSDFVtUbGl4eqcCBGWkIYn5G\n" +
            "YgG1nqjtvqnG5GjWMCfeb3z+AUKJvAXZ7vwUasZe0IDsytDYOG+q7oQfEU00zQlO\n" +
            "dtTXSao0fTWy++Hxw1OAxkJ5wuEmtziLP0J9Lmir6RS2xGfA3oj/+M7BJ8vubs01\n" +
            "0jMm0/o4ZwZBxk52+ffeIf0aWDU3NopPNTJBY7ZxB+YFHZp3fZFsYfHMV/V7UGkt\n" +
            "K6vHidyyJKLwhMwRNUE2/MFaPk2aR+8qVPQGYX2EKwSjEzbAwDt9yiwUq69CTWrX\n" +
            "LQIDAQAB\n" +
            "-----END PUBLIC KEY-----\n";

        /// <summary>
        /// Gets the path of the stored license file.
        /// </summary>
        private static string LicenseFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         StringTable.GetString07(),
                         StringTable.GetString08());

        /// <summary>
        /// Creates a base64 license string cryptographically signed using a private key PEM.
        /// </summary>
        /// <param name="data">License data details.</param>
        /// <param name="privateKeyPem">RSA private key in PEM format.</param>
        /// <returns>Base64-encoded string format: HardwareID|Date|LicenseType|SignatureBase64</returns>
        public static string SignLicense(LicenseRecord data, string privateKeyPem)
        {
            // This text must match the verifier's byte for byte, including the date format, or
            // signatures never check.
            string plainText = $"{data.GetLicenseKey()}{StringTable.GetString09()}{data.GetIssuedAt().ToString(StringTable.GetString10())}{StringTable.GetString09()}{data.GetProductName()}";
            byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);

            using var rsa = RSA.Create();
            rsa.ImportFromPem(privateKeyPem);
            
            // The signature covers only the plain text, so it is appended after signing and not
            // included in the signed bytes.
            byte[] signature = rsa.SignData(plainBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            string signatureBase64 = Convert.ToBase64String(signature);

            string licenseString = plainText + StringTable.GetString09() + signatureBase64;
            byte[] licenseBytes = Encoding.UTF8.GetBytes(licenseString);

            // The whole string is base64-wrapped again, so the stored key is base64 containing a
            // base64 signature.
            return Convert.ToBase64String(licenseBytes);
        }

        /// <summary>
        /// Decodes and parses a base64 string to extract license data without verification.
        /// </summary>
        public static LicenseRecord? ParseLicense(string base64String)
        {
            try
            {
                byte[] licenseBytes = Convert.FromBase64String(base64String);
                string licenseDoc = Encoding.UTF8.GetString(licenseBytes);
                // Exactly four fields are required; a '|' inside any field changes the count and
                // the key is rejected.
                var parts = licenseDoc.Split('|');
                if (parts.Length != 4) return null;

                string hardwareId = parts[0];
                // The date is parsed with current-culture rules, while signing formats it with a
                // fixed format string.
                if (!DateTime.TryParse(parts[1], out DateTime expiryDate)) return null;
                string licenseType = parts[2];
                byte[] signature = Convert.FromBase64String(parts[3]);

                return new LicenseRecord(hardwareId, expiryDate, licenseType, signature);
            }
            catch
            {
                // Malformed base64 or an unparseable date gives null rather than an exception.
                return null;
            }
        }

        /// <summary>
        /// Saves an activation license into the license file.
        /// </summary>
        public static void SaveLicense(string base64License)
        {
            // The parent folder may not exist on first activation, and WriteAllText does not
            // create it.
            Directory.CreateDirectory(Path.GetDirectoryName(LicenseFilePath)!);
            File.WriteAllText(LicenseFilePath, base64License);
        }

        /// <summary>
        /// Loads and returns the base64 activation string from the storage location.
        /// </summary>
        public static string? LoadLicense()
        {
            try
            {
                // A missing or unreadable file is reported as null, which Initialize treats as "no
                // license".
                if (!File.Exists(LicenseFilePath)) return null;
                return File.ReadAllText(LicenseFilePath);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the stored activation license file from storage.
        /// </summary>
        public static void DeleteLicense()
        {
            try 
            {
                File.Delete(LicenseFilePath);
            }
            catch
            {
                // Silently ignore if file cannot be deleted
            }
        }
    }
}
