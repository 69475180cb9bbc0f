using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using App.Licensing.Resources;

namespace App.Licensing.Models
{
    /// <summary>
    /// Helper for managing trial expiration using multi-location encrypted timestamps and time-tampering protection.
    /// </summary>
    public static class TrialTimestampStore
    {
        /// <summary>
        /// Gets the file path within Roaming AppData folder to store the telemetry index.
        /// </summary>
        private static string TelemetryFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         StringTable.GetString12());

        /// <summary>
        /// Gets the file path within Local AppData folder to store the telemetry cache.
        /// </summary>
        private static string RedundantFilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                         StringTable.GetString13());

        /// <summary>
        /// Derives a 32-byte encryption key and a 16-byte Initialization Vector (IV) from the machine hardware ID.
        /// </summary>
        private static (byte[] Key, byte[] IV) GetCryptographyBytes()
        {
            // The key comes from the machine fingerprint, so timestamps copied from another
            // machine fail to decrypt and read as tampered.
            string machineGuid = HardwareFingerprint.GetHardwareProfile().HardwareId;
            // 32 bytes key for AES-256, IV taken from the first 16 bytes of the key
            byte[] key = SHA256.HashData(Encoding.UTF8.GetBytes(machineGuid));
            // The IV is fixed per machine, so the same date always encrypts to the same text.
            byte[] iv = key[..16];
            return (key, iv);
        }

        /// <summary>
        /// Encrypts a text string using AES CBC mode with the provided key and IV.
        /// </summary>
        private static string EncryptString(string clearText, byte[] key, byte[] iv)
        {
            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            byte[] clearBytes = Encoding.UTF8.GetBytes(clearText);
            byte[] encryptedBytes = encryptor.TransformFinalBlock(clearBytes, 0, clearBytes.Length);
            return Convert.ToBase64String(encryptedBytes);
        }

        /// <summary>
        /// Decrypts an encrypted base64 string using AES CBC mode with the provided key and IV.
        /// </summary>
        private static string? DecryptString(string encryptedBase64, byte[] key, byte[] iv)
        {
            try
            {
                using var aes = Aes.Create();
                aes.Key = key;
                aes.IV = iv;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;

                using var decryptor = aes.CreateDecryptor();
                byte[] encryptedBytes = Convert.FromBase64String(encryptedBase64);
                byte[] clearBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                return Encoding.UTF8.GetString(clearBytes);
            }
            catch
            {
                // A wrong key, bad padding or bad base64 all give null, which callers treat as
                // "present but invalid".
                return null;
            }
        }

        /// <summary>
        /// Encrypts and saves the trial start date across all 3 locations (Registry and 2 files).
        /// </summary>
        public static void StoreTimestamp(DateTime date)
        {
            // One ciphertext is written to all three places so the reader can cross-check them.
            var (key, iv) = GetCryptographyBytes();
            string encryptedDate = EncryptString(date.ToString(StringTable.GetString14()), key, iv);

            // 1. Save to Registry
            try
            {
                // Each location is written in its own try, so one failed write still leaves the
                // others; the reader then sees a missing copy and reports tampering.
                using var regKey = Registry.CurrentUser.CreateSubKey(StringTable.GetString15());
                regKey?.SetValue(StringTable.GetString16(), encryptedDate, RegistryValueKind.String);
            }
            catch { }

            // 2. Save to Telemetry File
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(TelemetryFilePath)!);
                File.WriteAllText(TelemetryFilePath, encryptedDate);
            }
            catch { }

            // 3. Save to Redundant File
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(RedundantFilePath)!);
                File.WriteAllText(RedundantFilePath, encryptedDate);
            }
            catch { }
        }

        /// <summary>
        /// Retrieves the decrypted trial start date from all locations.
        /// Implements multi-source redundancy and tamper verification checks.
        /// </summary>
        /// <param name="isTampered">Set to true if any location shows signs of tampering (deletion or modification).</param>
        /// <returns>The earliest verified trial start date, or null if fresh install or tampered.</returns>
        public static DateTime? ReadTrustedTimestamp(out bool isTampered)
        {
            isTampered = false;

            var (key, iv) = GetCryptographyBytes();
            var (regExists, regDecrypted, regDate) = GetDateFromRegistry(key, iv);
            var (telemetryExists, telemetryDecrypted, telemetryDate) = GetDateFromFile(TelemetryFilePath, key, iv);
            var (redundantExists, redundantDecrypted, redundantDate) = GetDateFromFile(RedundantFilePath, key, iv);

            // Check for full fresh installation (no entries in any location)
            bool allMissing = !regExists && !telemetryExists && !redundantExists;
            // Only when all three are absent is it a fresh install; any partial set is handled
            // below.
            if (allMissing)
            {
                return null;
            }

            // Check for entries that exist but cannot be decrypted (Tampering detected)
            bool regFoundButInvalid = regExists && !regDecrypted;
            bool fileFoundButInvalid = telemetryExists && !telemetryDecrypted;
            bool redundantFoundButInvalid = redundantExists && !redundantDecrypted;

            // Undecryptable content is checked before missing entries, but either case sets
            // isTampered.
            if (regFoundButInvalid || fileFoundButInvalid || redundantFoundButInvalid)
            {
                isTampered = true;
                return null;
            }

            // If some locations are missing, file modified or manually deleted by user
            if (!regExists || !telemetryExists || !redundantExists)
            {
                isTampered = true;
                return null;
            }

            // Cross-verification: Check if timestamp escalation / manual modification
            var d1 = regDate;
            var d2 = telemetryDate;
            var d3 = redundantDate;

            // All three are known to decrypt here, so no default dates enter the comparison.
            var minDate = new[] { d1, d2, d3 }.Min();
            var maxDate = new[] { d1, d2, d3 }.Max();

            // Allow a tiny delta (e.g. 1 second) to account for write execution times
            if ((maxDate - minDate).TotalSeconds > 1)
            {
                isTampered = true;
                return null;
            }

            // The earliest copy is returned so any drift favours a shorter trial.
            return minDate;
        }

        /// <summary>
        /// Deletes all trial files and registry entries from the system.
        /// Useful for dev testing and app development.
        /// </summary>
        public static void ClearTimestamps()
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(StringTable.GetString15(), true);
                // Passing false makes deleting an absent value a no-op instead of an exception.
                regKey?.DeleteValue(StringTable.GetString16(), false);
            }
            catch { }

            try { File.Delete(TelemetryFilePath); } catch { }
            try { File.Delete(RedundantFilePath); } catch { }
        }

        private static (bool Exists, bool DecryptedSuccess, DateTime Date) GetDateFromRegistry(byte[] key, byte[] iv)
        {
            try
            {
                using var regKey = Registry.CurrentUser.OpenSubKey(StringTable.GetString15());
                string? encryptedDate = regKey?.GetValue(StringTable.GetString16())?.ToString();
                // An empty value counts as absent, not tampered.
                if (string.IsNullOrEmpty(encryptedDate))
                {
                    return (false, false, default);
                }

                string? clearDate = DecryptString(encryptedDate, key, iv);
                if (clearDate == null)
                {
                    return (true, false, default);
                }

                // RoundtripKind keeps the UTC kind from the stored format, so elapsed-time maths
                // stays in UTC.
                var parsedDate = DateTime.Parse(clearDate, null, System.Globalization.DateTimeStyles.RoundtripKind);
                return (true, true, parsedDate);
            }
            catch
            {
                // A read or parse exception reports the entry as missing, which the reader treats
                // as tampering unless all are missing.
                return (false, false, default);
            }
        }

        private static (bool Exists, bool DecryptedSuccess, DateTime Date) GetDateFromFile(string path, byte[] key, byte[] iv)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return (false, false, default);
                }

                string encryptedDate = File.ReadAllText(path);
                // An empty file counts as absent, the same as a missing file.
                if (string.IsNullOrEmpty(encryptedDate))
                {
                    return (false, false, default);
                }

                string? clearDate = DecryptString(encryptedDate, key, iv);
                if (clearDate == null)
                {
                    return (true, false, default);
                }

                var parsedDate = DateTime.Parse(clearDate, null, System.Globalization.DateTimeStyles.RoundtripKind);
                return (true, true, parsedDate);
            }
            catch
            {
                // As with the registry, an exception here reads as a missing entry.
                return (false, false, default);
            }
        }
    }
}
