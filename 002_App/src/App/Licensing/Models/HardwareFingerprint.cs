using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using App.Licensing.Resources;
using SolviLia.Licensing.Models;

namespace App.Licensing.Models
{
    /// <summary>
    /// Helper for retrieving a unique hardware fingerprint from the Windows machine.
    /// </summary>
    public static class HardwareFingerprint
    {
        /// <summary>
        /// Generates a unique hardware profile from the MachineGuid in the Windows Registry, or from a fallback source.
        /// </summary>
        /// <returns>A HardwareProfile instance containing the raw and formatted unique ID.</returns>
        public static HardwareProfile GetHardwareProfile()
        {
            // The fallback source is used when the registry key is missing, blank, or cannot be
            // read.
            string rawSource = StringTable.GetString04();
            try
            {
                // The 64-bit registry view is opened explicitly so a 32-bit process reads the same
                // value as a 64-bit one.
                using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                           .OpenSubKey(StringTable.GetString05());
                var machineGuid = key?.GetValue(StringTable.GetString06())?.ToString();
                if (!string.IsNullOrWhiteSpace(machineGuid))
                {
                    rawSource = machineGuid;
                }
            }
            catch
            {
                // Keep the fallback source if registry access fails
            }

            var hashData = SHA256.HashData(Encoding.UTF8.GetBytes(rawSource));
            // Only the first 16 hex characters, or 8 of the 32 hash bytes, are kept as the machine
            // ID.
            string hardwareHash = Convert.ToHexString(hashData).Substring(0, 16);
            return new HardwareProfile(hardwareHash);
        }
    }
}
