/*
 * Holds the license type, a board limit and a set of feature switches for a license or trial, and
 * builds them through CreateForLicenseType. Each property is backed by a readonly field with an
 * init accessor, so its values are fixed once the object initializer finishes. LicenseService
 * calls the factory at startup, on activation and on reset, passing either a StringTable value or
 * the product name from a verified license. All three factory branches give the same grants
 * (MaxBoards 3 and every flag true) and differ only in the LicenseType they record.
 */
using App.Licensing.Resources;

namespace SolviLia.Licensing.Models
{
    public class LicenseCapabilities
    {
        /// <summary>
        /// Defaults to an empty string, so LicenseType reads as empty rather than null when an
        /// initializer leaves it out.
        /// </summary>
        private readonly string licenseType = string.Empty;
        public string LicenseType
        {
            get => licenseType;
            init => licenseType = value;
        }

        /// <summary>
        /// If an initializer skips MaxBoards it stays at 0, but every branch of the factory sets it
        /// to 3.
        /// </summary>
        private readonly int maxBoards;
        public int MaxBoards 
        { 
            get => maxBoards;
            init => maxBoards = value;
        }

        /// <summary>
        /// This flag and the ones below default to false if an initializer leaves them out, and
        /// every factory branch sets them all to true.
        /// </summary>
        private readonly bool daqEnabled;
        public bool DaqEnabled 
        { 
            get => daqEnabled;
            init => daqEnabled = value;
        }

        private readonly bool spiEnabled;
        public bool SpiEnabled 
        { 
            get => spiEnabled;
            init => spiEnabled = value;
        }

        private readonly bool i2cEnabled;
        public bool I2cEnabled 
        { 
            get => i2cEnabled;
            init => i2cEnabled = value;
        }

        private readonly bool squareWaveEnabled;
        public bool SquareWaveEnabled 
        { 
            get => squareWaveEnabled;
            init => squareWaveEnabled = value;
        }

        private readonly bool pwmEnabled;
        public bool PwmEnabled 
        { 
            get => pwmEnabled;
            init => pwmEnabled = value;
        }

        private readonly bool analogEnabled;
        public bool AnalogEnabled 
        { 
            get => analogEnabled;
            init => analogEnabled = value;
        }

        private readonly bool dioEnabled;
        public bool DioEnabled 
        { 
            get => dioEnabled;
            init => dioEnabled = value;
        }

        private readonly bool csvExportEnabled;
        public bool CsvExportEnabled 
        { 
            get => csvExportEnabled;
            init => csvExportEnabled = value;
        }

        private readonly bool pdfExportEnabled;
        public bool PdfExportEnabled 
        { 
            get => pdfExportEnabled;
            init => pdfExportEnabled = value;
        }

        /// <summary>
        /// Allocates permissions and features encapsulated by the given license type.
        /// </summary>
        public static LicenseCapabilities CreateForLicenseType(string type)
        {
            // The string == here is ordinal and case-sensitive, so a name that differs only in
            // casing skips this branch and the next one and reaches the else branch.
            if (type == StringTable.GetString00())
            {
                // Trial grants unbounded access so all sample projects load successfully.
                return new LicenseCapabilities
                {
                    LicenseType = StringTable.GetString00(),
                    MaxBoards = 3,
                    DaqEnabled = true,
                    SpiEnabled = true,
                    I2cEnabled = true,
                    SquareWaveEnabled = true,
                    PwmEnabled = true,
                    AnalogEnabled = true,
                    DioEnabled = true,
                    CsvExportEnabled = true,
                    PdfExportEnabled = true
                };
            }
            else if (type == StringTable.GetString22())
            {
                // LicenseType comes from StringTable rather than from the argument, and the ==
                // match means both hold the same text.
                return new LicenseCapabilities
                {
                    LicenseType = StringTable.GetString22(),
                    MaxBoards = 3,
                    DaqEnabled = true,
                    SpiEnabled = true,
                    I2cEnabled = true,
                    SquareWaveEnabled = true,
                    PwmEnabled = true,
                    AnalogEnabled = true,
                    DioEnabled = true,
                    CsvExportEnabled = true,
                    PdfExportEnabled = true
                };
            }
            else
            {
                // The caller's string is kept as LicenseType, so a verified product name that
                // matches neither table entry passes through unchanged.
                return new LicenseCapabilities
                {
                    LicenseType = type,
                    MaxBoards = 3,
                    DaqEnabled = true,
                    SpiEnabled = true,
                    I2cEnabled = true,
                    SquareWaveEnabled = true,
                    PwmEnabled = true,
                    AnalogEnabled = true,
                    DioEnabled = true,
                    CsvExportEnabled = true,
                    PdfExportEnabled = true
                };
            }
        }
    }
}
