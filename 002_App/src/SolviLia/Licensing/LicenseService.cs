using System;
using App.Licensing.Models;
using App.Licensing.Resources;
using SolviLia.Licensing.Models;

namespace SolviLia.Licensing
{
    /// <summary>
    /// Static service class that handles license state, trial runs, and hardware ID generation.
    /// </summary>
    public static class LicenseService
    {
        /// <summary>
        /// Current status of the license.
        /// </summary>
        public static LicenseStatus Status { get; private set; }

        /// <summary>
        /// Number of trial days remaining.
        /// </summary>
        public static int DaysRemainingInTrial { get; private set; }

        /// <summary>
        /// Human-readable hardware ID for activation.
        /// </summary>
        public static string HardwareId { get; private set; } = string.Empty;

        /// <summary>
        /// Raw unformatted hardware fingerprint.
        /// </summary>
        public static string RawHardwareId { get; private set; } = string.Empty;

        /// <summary>
        /// Capabilities granted by the current license/trial.
        /// </summary>
        public static LicenseCapabilities Capabilities { get; private set; } = LicenseCapabilities.CreateForLicenseType(StringTable.GetString00());

        /// <summary>
        /// Displays a friendly license type string.
        /// </summary>
        public static string LicenseTypeDisplay { get; private set; } = string.Empty;

        /// <summary>
        /// Initializes the license service, evaluating hardware signatures and trial time.
        /// </summary>
        public static void Initialize()
        {
            // The raw 16-character hash is what activation keys are bound to; the dashed form is
            // only for display.
            var profile = HardwareFingerprint.GetHardwareProfile();
            HardwareId = profile.DisplayId;
            RawHardwareId = profile.HardwareId;

            // Default capability set
            Capabilities = LicenseCapabilities.CreateForLicenseType(StringTable.GetString00());

            // Load activation license if present
            string? storedActivationLicense = LicenseStorage.LoadLicense();
            // A stored key that fails verification falls through to the trial checks instead of
            // blocking startup.
            if (storedActivationLicense != null)
            {
                var activationData = LicenseVerifier.VerifyLicense(RawHardwareId, storedActivationLicense);
                if (activationData != null)
                {
                    // Returning here skips the trial store entirely, so a licensed machine never
                    // reads or writes trial timestamps.
                    Status = LicenseStatus.Licensed;
                    Capabilities = LicenseCapabilities.CreateForLicenseType(activationData.GetProductName());
                    LicenseTypeDisplay = activationData.GetProductName() + StringTable.GetString01();
                    return;
                }
            }

            // If no valid perpetual license, evaluate trial status
            DateTime? trialStartDate = TrialTimestampStore.ReadTrustedTimestamp(out bool isTampered);
            // Tampering leaves Capabilities at the default set and DaysRemainingInTrial unchanged;
            // callers must gate on Status.
            if (isTampered)
            {
                Status = LicenseStatus.Tampered;
                return;
            }

            // No timestamp in any of the three locations counts as a first run, so the trial clock
            // starts now.
            if (!trialStartDate.HasValue)
            {
                // Fresh install!
                TrialTimestampStore.StoreTimestamp(DateTime.UtcNow);
                Status = LicenseStatus.Trial;
                DaysRemainingInTrial = 14;
                LicenseTypeDisplay = StringTable.GetString02();
            }
            else
            {
                // Elapsed time is measured in UTC against the stored UTC start, so local clock
                // zone changes do not shift it.
                var elapsedDays = (DateTime.UtcNow - trialStartDate.Value).TotalDays;

                // Bound checks
                if (elapsedDays < 0 || elapsedDays > 3650)
                {
                    // A start date in the future, or more than ten years back, is treated as a
                    // tampered or rolled-back clock.
                    Status = LicenseStatus.Tampered;
                }
                else if (elapsedDays < 14)
                {
                    Status = LicenseStatus.Trial;
                    // The truncating cast rounds remaining days up: after 2.7 elapsed days, 14 - 2
                    // = 12 days remain.
                    DaysRemainingInTrial = 14 - (int)elapsedDays;
                    LicenseTypeDisplay = StringTable.GetString02();
                }
                else
                {
                    Status = LicenseStatus.Expired;
                    DaysRemainingInTrial = 0;
                    LicenseTypeDisplay = StringTable.GetString03();
                }
            }
        }

        /// <summary>
        /// Activates a perpetual license.
        /// </summary>
        /// <param name="base64License">The activation string.</param>
        /// <returns>True if activation is successful, false otherwise.</returns>
        public static bool ActivateLicense(string base64License)
        {
            // Verification uses the raw hardware ID, so a key issued for another machine is
            // rejected here.
            var activationData = LicenseVerifier.VerifyLicense(RawHardwareId, base64License);
            if (activationData != null)
            {
                // The key is only written after it verifies, so storage never holds a key that
                // failed on this machine.
                LicenseStorage.SaveLicense(base64License);
                Status = LicenseStatus.Licensed;
                Capabilities = LicenseCapabilities.CreateForLicenseType(activationData.GetProductName());
                LicenseTypeDisplay = activationData.GetProductName() + StringTable.GetString01();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Clears all stored license and trial data from the system.
        /// Useful for dev testing and app development.
        /// </summary>
        public static void ClearAllData()
        {
            TrialTimestampStore.ClearTimestamps();
            LicenseStorage.DeleteLicense();
            // The status is reset in memory without writing a new timestamp; the next Initialize
            // starts a fresh trial.
            Status = LicenseStatus.Trial;
            DaysRemainingInTrial = 14;
            Capabilities = LicenseCapabilities.CreateForLicenseType(StringTable.GetString00());
        }
    }
}
