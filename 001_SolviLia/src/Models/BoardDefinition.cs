/*
 * Describes one board model as read-only data: pin sets, peripheral limits, flashing parameters
 * and UART and SCPI pins. The constructor replaces invalid or missing arguments with fallbacks and
 * builds three lookup tables, analog channel to pin and pin to timer siblings among them. The
 * query methods read these tables and arrays and never throw on unknown input: they return -1, an
 * empty array, the default PWM frequency or a generated pin name instead.
 */
namespace SolviLia.Models
{
    public class BoardDefinition
    {
        public string Id { get; }
        public string DisplayName { get; }
        public string[] DetectionKeywords { get; }
        public bool IsNativeUsb { get; }

        public int[] DigitalPins { get; }
        public int[] AnalogChannels { get; }
        public int[] PwmPins { get; }
        public int[] SpiPins { get; }
        public int[] I2cPins { get; }
        public int[] ReservedPins { get; }
        public int[] ToneTimerPins { get; }
        public string ToneTimerName { get; }

        public int SquareWaveFreqMin { get; }
        public int SquareWaveFreqMax { get; }

        public int SpiSlaveSsPin { get; }
        public int SpiSlaveCsActive { get; }

        /// <summary>
        /// Per-pin PWM frequency overrides; any pin not listed reports _defaultPwmFrequencyHz,
        /// which is 490 unless the caller passes another value.
        /// </summary>
        private readonly Dictionary<int, double> _pwmFrequencies;
        private readonly double _defaultPwmFrequencyHz;
        private readonly Dictionary<int, string> _pinAliases;
        /// <summary>
        /// Built only from aliases of the form A followed by a number, mapping that number to the
        /// aliased pin.
        /// </summary>
        private readonly Dictionary<int, int> _analogChannelPins;
        private readonly Dictionary<string, int> _namedPins;
        /// <summary>
        /// Maps each pin that belongs to a timer group to the other pins in the same group.
        /// </summary>
        private readonly Dictionary<int, int[]> _timerSiblings;

        public string FlashMcu { get; }
        public string FlashProgrammer { get; }
        public int FlashBaud { get; }
        public string FlashExtraFlags { get; private set; } = "";
        public int EepromSizeBytes { get; }
        public int EepromWipeTimeoutSeconds { get; }
        public int UartChannelCount { get; }
        public int ScpiUartNumber { get; }
        public int ScpiTxPin { get; }
        public int ScpiRxPin { get; }
        public int[] UartTxPins { get; }
        public int[] UartRxPins { get; }
        public int UartMaxWriteBytes { get; }
        public int SpiMaxSendBytes { get; }
        public int I2cMaxWriteBytes { get; }
        public int I2cMaxReadBytes { get; }
        public string I2cSlaveRxWarning { get; } = "";
        public string VrefWarning { get; } = "";
        public int[] DaqFrequencyOptions { get; }
        public int DaqFrequencyDefault { get; }
        public double VrefDefault { get; }

        /// <summary>
        /// Most numeric arguments that are zero or negative fall back to fixed defaults instead of
        /// raising an error, and null arrays or dictionaries become empty ones.
        /// </summary>
        public BoardDefinition(
            string id,
            string displayName,
            string[] detectionKeywords,
            int[] digitalPins,
            int[] analogChannels,
            int[] pwmPins,
            int[] spiPins,
            int[] i2cPins,
            int[] reservedPins,
            Dictionary<int, double>? pwmFrequencies = null,
            double defaultPwmFrequencyHz = 490,
            Dictionary<int, string>? pinAliases = null,
            Dictionary<string, int[]>? timers = null,
            int[]? toneTimerPins = null,
            string? toneTimerName = null,
            int squareWaveFreqMin = 31,
            int squareWaveFreqMax = 65535,
            int spiSlaveSsPin = -1,
            int spiSlaveCsActive = 0,
            Dictionary<string, int>? namedPins = null,
            string flashMcu = "",
            string flashProgrammer = "",
            int flashBaud = 115200,
            string flashExtraFlags = "",
            int eepromSizeBytes = 1024,
            int eepromWipeTimeoutSeconds = 20,
            int uartChannelCount = 0,
            int scpiUartNumber = 0,
            int scpiTxPin = 1,
            int scpiRxPin = 0,
            int[]? uartTxPins = null,
            int[]? uartRxPins = null,
            int uartMaxWriteBytes = 81,
            int spiMaxSendBytes = 64,
            int i2cMaxWriteBytes = 32,
            int i2cMaxReadBytes = 32,
            string i2cSlaveRxWarning = "",
            int[]? daqFrequencyOptions = null,
            int daqFrequencyDefault = 100,
            double vrefDefault = 5.0,
            string vrefWarning = "",
            bool isNativeUsb = false)
        {
            Id = id;
            DisplayName = displayName;
            DetectionKeywords = detectionKeywords;
            IsNativeUsb = isNativeUsb;
            DigitalPins = digitalPins;
            AnalogChannels = analogChannels;
            PwmPins = pwmPins;
            SpiPins = spiPins;
            I2cPins = i2cPins;
            ReservedPins = reservedPins;
            // Null dictionaries are turned into empty ones, so the lookup methods below never need
            // a null check.
            _pwmFrequencies = pwmFrequencies ?? [];
            _defaultPwmFrequencyHz = defaultPwmFrequencyHz;
            _pinAliases = pinAliases ?? [];

            _analogChannelPins = [];
            // For example, alias A3 on pin 17 stores channel 3 as pin 17. An alias of A alone
            // fails the length test, and one like AREF fails the number parse. When two pins claim
            // the same channel, the later entry overwrites the earlier one.
            foreach ((int pin, string alias) in _pinAliases)
            {
                if (alias.Length > 1 && alias[0] == 'A' && int.TryParse(alias.AsSpan(1), out int ch))
                    _analogChannelPins[ch] = pin;
            }

            ToneTimerPins = toneTimerPins ?? Array.Empty<int>();
            // The first letter is upper-cased and the rest kept, so timer2 becomes Timer2. A null
            // or empty name gives an empty string.
            ToneTimerName = toneTimerName is { Length: > 0 }
                ? char.ToUpper(toneTimerName[0]) + toneTimerName[1..]
                : string.Empty;

            // The minimum is at least 1. A maximum not above the minimum argument is raised to
            // that argument, so a minimum of 31 and a maximum of 20 give 31 and 31.
            SquareWaveFreqMin = squareWaveFreqMin > 0 ? squareWaveFreqMin : 1;
            SquareWaveFreqMax = squareWaveFreqMax > squareWaveFreqMin ? squareWaveFreqMax : squareWaveFreqMin;
            SpiSlaveSsPin   = spiSlaveSsPin;
            SpiSlaveCsActive = spiSlaveCsActive;
            _namedPins      = namedPins ?? [];
            FlashMcu        = flashMcu;
            FlashProgrammer = flashProgrammer;
            // Baud, EEPROM size and timeout, and the UART, SPI and I2C byte limits each fall back
            // to their default when given zero or less.
            FlashBaud       = flashBaud > 0 ? flashBaud : 115200;
            FlashExtraFlags = flashExtraFlags ?? "";
            EepromSizeBytes = eepromSizeBytes > 0 ? eepromSizeBytes : 1024;
            EepromWipeTimeoutSeconds = eepromWipeTimeoutSeconds > 0 ? eepromWipeTimeoutSeconds : 20;
            UartChannelCount = uartChannelCount >= 0 ? uartChannelCount : 0;
            ScpiUartNumber = scpiUartNumber;
            ScpiTxPin = scpiTxPin;
            ScpiRxPin = scpiRxPin;
            UartTxPins = uartTxPins ?? Array.Empty<int>();
            UartRxPins = uartRxPins ?? Array.Empty<int>();
            UartMaxWriteBytes = uartMaxWriteBytes > 0 ? uartMaxWriteBytes : 81;
            SpiMaxSendBytes = spiMaxSendBytes > 0 ? spiMaxSendBytes : 64;
            I2cMaxWriteBytes = i2cMaxWriteBytes > 0 ? i2cMaxWriteBytes : 32;
            I2cMaxReadBytes = i2cMaxReadBytes > 0 ? i2cMaxReadBytes : 32;
            // Warning texts are trimmed, and null becomes an empty string.
            I2cSlaveRxWarning = (i2cSlaveRxWarning ?? "").Trim();
            // A null or empty list is replaced with the options 10, 20, 50 and 100.
            DaqFrequencyOptions = daqFrequencyOptions is { Length: > 0 }
                ? daqFrequencyOptions
                : new[] { 10, 20, 50, 100 };
            DaqFrequencyDefault = daqFrequencyDefault > 0 ? daqFrequencyDefault : 100;
            VrefDefault = vrefDefault > 0 ? vrefDefault : 5.0;
            VrefWarning = (vrefWarning ?? "").Trim();

            // Group names are dropped. For a group of pins 5, 6 and 9, pin 5 maps to 6 and 9, pin
            // 6 maps to 5 and 9, and so on. A pin listed in two groups keeps the siblings of
            // whichever group is enumerated last.
            _timerSiblings = [];
            if (timers != null)
            {
                foreach ((_, int[] group) in timers)
                    foreach (int pin in group)
                        _timerSiblings[pin] = group.Where(p => p != pin).ToArray();
            }
        }

        /// <summary>
        /// Returns -1 when the name is not in the table.
        /// </summary>
        public int GetNamedPin(string name) =>
            _namedPins.TryGetValue(name, out int v) ? v : -1;

        /// <summary>
        /// Each of these checks does a linear search of its array.
        /// </summary>
        public bool IsPwmPin(int pin) => Array.IndexOf(PwmPins, pin) >= 0;
        public bool IsReservedPin(int pin) => Array.IndexOf(ReservedPins, pin) >= 0;
        public bool IsSpiPin(int pin) => Array.IndexOf(SpiPins, pin) >= 0;
        public bool IsI2cPin(int pin) => Array.IndexOf(I2cPins, pin) >= 0;

        /// <summary>
        /// Returns -1 for a channel that had no matching A-number alias.
        /// </summary>
        public int GetAnalogChannelPin(int channelNumber) =>
            _analogChannelPins.TryGetValue(channelNumber, out int pin) ? pin : -1;

        public double PwmPinFrequency(int pin) =>
            _pwmFrequencies.TryGetValue(pin, out double f) ? f : _defaultPwmFrequencyHz;

        /// <summary>
        /// Returns an empty array for a pin that is in no timer group.
        /// </summary>
        public int[] GetTimerSiblings(int pin) =>
            _timerSiblings.TryGetValue(pin, out int[]? siblings) ? siblings : Array.Empty<int>();

        /// <summary>
        /// Returns the alias when there is one, otherwise D and the number, so pin 7 gives D7.
        /// </summary>
        public string GetPinDisplayName(int pin) =>
            _pinAliases.TryGetValue(pin, out string? alias) ? alias : $"D{pin}";

        /// <summary>
        /// Converting a definition to a string yields its display name.
        /// </summary>
        public override string ToString() => DisplayName;
    }
}
