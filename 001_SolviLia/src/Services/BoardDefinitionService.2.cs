using SolviLia.Models;

namespace SolviLia.Services;

/// <summary>
/// Parses board definition .ini files from the Boards/ folder.
/// New boards: drop a .ini file into Boards/ — no recompilation needed.
/// </summary>
public class BoardDefinitionService
{
    private static BoardDefinitionService? _instance;
    /// <summary>
    /// Boards/ is read once, on first access. Files added or edited afterwards are not seen.
    /// </summary>
    public static BoardDefinitionService Instance => _instance ??= new();

    public IReadOnlyList<BoardDefinition> Boards => _boards;

    /// <summary>
    /// Default is the first board in sorted file-path order. It throws when no file produced a
    /// board.
    /// </summary>
    public BoardDefinition Default => _boards.Count > 0
        ? _boards[0]
        : throw new InvalidOperationException("No board definitions found in Boards/ folder.");

    private readonly List<BoardDefinition> _boards = new();

    private BoardDefinitionService()
    {
        LoadFromFolder();
    }

    private void LoadFromFolder()
    {
        var boardsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Boards");
        // A missing folder leaves the list empty, so Default throws on first use.
        if (!Directory.Exists(boardsDir)) return;

        // Sorting fixes the Boards order. That order decides Default, which board GetById returns
        // when two files share an id, and which board DetectFromDescription picks when keywords
        // overlap.
        foreach (var file in Directory.GetFiles(boardsDir, "*.ini").OrderBy(f => f))
        {
            // A file is dropped when ParseIni throws or returns null (no [board] section, or no id
            // or displayName).
            try
            {
                var board = ParseIni(file);
                if (board != null)
                    _boards.Add(board);
            }
            catch
            {
                // Skip malformed files silently
            }
        }
    }

    /// <summary>
    /// Returns the board with the given ID, or null if not found.
    /// The legacy IDs "ArduinoUno" and "ArduinoMega" resolve to the boards
    /// with the IDs "uno" and "mega".
    /// </summary>
    public BoardDefinition? GetById(string id)
    {
        // Null or empty returns null, so GetByIdOrDefault falls back to Default.
        if (string.IsNullOrEmpty(id)) return null;
        var board = _boards.FirstOrDefault(b =>
            string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
        // An exact id match wins over the legacy mapping below.
        if (board != null) return board;

        // Legacy identifiers mapped to their current ids.
        return string.Equals(id, "ArduinoUno", StringComparison.OrdinalIgnoreCase) ? _boards.FirstOrDefault(b => string.Equals(b.Id, "uno", StringComparison.OrdinalIgnoreCase))
             : string.Equals(id, "ArduinoMega", StringComparison.OrdinalIgnoreCase)   ? _boards.FirstOrDefault(b => string.Equals(b.Id, "mega", StringComparison.OrdinalIgnoreCase))
             : null;
    }

    public BoardDefinition GetByIdOrDefault(string? id) =>
        GetById(id) ?? Default;

    /// <summary>
    /// Tries to match a USB device description to a known board.
    /// Returns null if no match found.
    /// </summary>
    public BoardDefinition? DetectFromDescription(string description)
    {
        foreach (var board in _boards)
        {
            foreach (var keyword in board.DetectionKeywords)
            {
                // Matching is a substring test. The first board in load order with any matching
                // keyword wins.
                if (description.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    return board;
            }
        }
        return null;
    }

    // ── INI PARSING ───────────────────────────────────────────────────────────

    private static BoardDefinition? ParseIni(string path)
    {
        // Section name → (key → value), both compared case-insensitively.
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        string currentSection = "";

        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            // Only whole-line comments start with ';' or '#'. Inline ';' comments are stripped
            // from values further down.
            if (string.IsNullOrEmpty(line) || line.StartsWith(';') || line.StartsWith('#')) continue;

            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                // A repeated section header reuses the existing dictionary, so repeated sections
                // merge. A repeated key keeps its last value.
                currentSection = line[1..^1].Trim();
                sections.TryAdd(currentSection, new(StringComparer.OrdinalIgnoreCase));
                continue;
            }

            var sep = line.IndexOf('=');
            // Lines without '=' and key/value lines before the first section header are ignored.
            if (sep < 0 || string.IsNullOrEmpty(currentSection)) continue;

            // The split is at the first '=', so a value may itself contain '='.
            var key = line[..sep].Trim();
            var value = line[(sep + 1)..].Trim();
            // Everything after the first ';' is cut, so a value can never contain ';'.
            var commentIdx = value.IndexOf(';');
            if (commentIdx >= 0) value = value[..commentIdx].Trim();

            sections[currentSection][key] = value;
        }

        if (!sections.TryGetValue("board", out var meta)) return null;

        meta.TryGetValue("id", out var id);
        meta.TryGetValue("displayName", out var displayName);
        meta.TryGetValue("detectionKeywords", out var keywordsRaw);

        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(displayName))
            return null;

        // Empty entries are dropped. An empty keyword would match every description in
        // DetectFromDescription.
        var keywords = string.IsNullOrWhiteSpace(keywordsRaw)
            ? Array.Empty<string>()
            : keywordsRaw.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToArray();

        // native_usb (optional, default false): the board's USB connection is native USB
        // rather than a USB-UART bridge chip. Absent or unparsable values stay false.
        bool nativeUsb = meta.TryGetValue("native_usb", out var nativeUsbRaw) && bool.TryParse(nativeUsbRaw, out var nativeUsbParsed) && nativeUsbParsed;

        sections.TryGetValue("pins", out var po);
        po ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        po.TryGetValue("digital", out var digRaw);
        po.TryGetValue("analog", out var anRaw);
        po.TryGetValue("pwm", out var pwmRaw);
        po.TryGetValue("spi", out var spiRaw);
        po.TryGetValue("i2c", out var i2cRaw);
        po.TryGetValue("reserved", out var resRaw);

        // Optional logical_number → physical pin override ([pin_aliases]). Must be parsed BEFORE
        // the pin-role lists below — their tokens may be physical pin names.
        var aliases = new Dictionary<int, string>();
        // Non-integer keys are skipped.
        if (sections.TryGetValue("pin_aliases", out var pa))
            foreach (var (k, v) in pa)
                if (int.TryParse(k, out var logical)) aliases[logical] = v;
        // Two logical numbers mapping to the same physical name (case-insensitive) make
        // ToDictionary throw. LoadFromFolder then skips the whole file.
        var aliasValueToIndex = aliases.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

        // Optional per-pin PWM base frequency override ([pwm_frequencies]).
        var pwmFreq = new Dictionary<int, double>();
        // In [pwm_frequencies], keys are frequencies and values are pin lists. "980 = 5,6" sets
        // pins 5 and 6 to 980. The "default" key replaces this fallback.
        double pwmFreqDefault = 490;
        if (sections.TryGetValue("pwm_frequencies", out var pwmFreqSec))
        {
            foreach (var (k, v) in pwmFreqSec)
            {
                if (string.Equals(k, "default", StringComparison.OrdinalIgnoreCase))
                {
                    if (double.TryParse(v, out var def)) pwmFreqDefault = def;
                    continue;
                }
                if (!double.TryParse(k, out var hz)) continue;
                foreach (var p in ParsePinList(v, aliasValueToIndex)) pwmFreq[p] = hz;
            }
        }

        var timerPins = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        int[]? toneTimerPins = null;
        string? toneTimerName = null;
        if (sections.TryGetValue("timers", out var timers))
        {
            foreach (var (timerName, pinRaw) in timers)
            {
                // tone_timer names another timer rather than listing pins, so it is not parsed as
                // a pin list.
                if (string.Equals(timerName, "tone_timer", StringComparison.OrdinalIgnoreCase))
                    continue;
                var pins = ParsePinList(pinRaw, aliasValueToIndex);
                // Timers whose pin list resolves to nothing are left out.
                if (pins.Length > 0) timerPins[timerName] = pins;
            }
            {
                // The tone timer is set only when it names a timer kept above. Otherwise both tone
                // fields stay null.
                if (timers.TryGetValue("tone_timer", out var toneName) && timerPins.TryGetValue(toneName, out var toneTimer))
                {
                    toneTimerPins = toneTimer;
                    toneTimerName = toneName;
                }
            }
        }

        // freq_min is applied first because freq_max must exceed the effective minimum.
        // freq_min=100 with freq_max=50 keeps the maximum at 65535.
        var squareWaveMin = 31;
        var squareWaveMax = 65535;
        if (sections.TryGetValue("square_wave", out var sq))
        {
            if (sq.TryGetValue("freq_min", out var minRaw) && int.TryParse(minRaw, out var min) && min > 0)
                squareWaveMin = min;
            if (sq.TryGetValue("freq_max", out var maxRaw) && int.TryParse(maxRaw, out var max) && max > squareWaveMin)
                squareWaveMax = max;
        }

        var pinLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (sections.TryGetValue("pin_labels", out var pl))
        {
            foreach (var (label, pinRaw) in pl)
            {
                // A plain number is tried first, then a physical pin name. Labels resolving to
                // neither are dropped.
                if (int.TryParse(pinRaw, out var pin) || aliasValueToIndex.TryGetValue(pinRaw, out pin))
                    pinLabels[label] = pin;
            }
        }

        int spiSlaveSsPin = -1, spiSlaveCsActive = 0, scpiBridgedMaxSendBytes = 64;
        if (sections.TryGetValue("spi", out var spiSec))
        {
            if (spiSec.TryGetValue("spi_slave_ss_pin", out var ssRaw) && int.TryParse(ssRaw, out var ss))
                spiSlaveSsPin = ss;
            if (spiSec.TryGetValue("spi_slave_cs_active", out var csRaw) && int.TryParse(csRaw, out var cs))
                spiSlaveCsActive = cs;
            if (spiSec.TryGetValue("max_send_bytes", out var passthroughRaw) && int.TryParse(passthroughRaw, out var pt) && pt > 0)
                scpiBridgedMaxSendBytes = pt;
        }

        // Optional per-board I2C transfer limits and slave receive warning.
        int i2cMaxWriteBytes = 32, i2cMaxReadBytes = 32;
        string i2cSlaveRxWarning = "";
        if (sections.TryGetValue("i2c", out var i2cSec))
        {
            if (i2cSec.TryGetValue("max_write_bytes", out var wRaw) && int.TryParse(wRaw, out var wMax) && wMax > 0)
                i2cMaxWriteBytes = wMax;
            if (i2cSec.TryGetValue("max_read_bytes", out var rRaw) && int.TryParse(rRaw, out var rMax) && rMax > 0)
                i2cMaxReadBytes = rMax;
            if (i2cSec.TryGetValue("i2c_slave_rx_warning", out var warnRaw))
                i2cSlaveRxWarning = (warnRaw ?? "").Trim();
        }

        // Optional flashing-tool parameters.
        string flashingMcu = "", flashingProgrammer = "";
        int flashingBaud = 115200;
        string flashingExtraFlags = "";
        if (sections.TryGetValue("flashing", out var flashingSec))
        {
            // TryGetValue leaves null for an absent key, which the next line turns back into "".
            flashingSec.TryGetValue("mcu", out flashingMcu);
            flashingSec.TryGetValue("programmer", out flashingProgrammer);
            flashingMcu ??= ""; flashingProgrammer ??= "";
            if (flashingSec.TryGetValue("baud", out var baudRaw) && int.TryParse(baudRaw, out var baud) && baud > 0)
                flashingBaud = baud;
            if (flashingSec.TryGetValue("extra_flags", out var flagsRaw))
                flashingExtraFlags = flagsRaw ?? "";
        }

        // Optional EEPROM-wipe parameters.
        int eepromSizeBytes = 1024, eepromWipeTimeoutSeconds = 20;
        if (sections.TryGetValue("eeprom", out var eepromSec))
        {
            if (eepromSec.TryGetValue("size_bytes", out var szRaw) && int.TryParse(szRaw, out var sz) && sz > 0)
                eepromSizeBytes = sz;
            if (eepromSec.TryGetValue("wipe_timeout_seconds", out var toRaw) && int.TryParse(toRaw, out var to) && to > 0)
                eepromWipeTimeoutSeconds = to;
        }

        // Optional [daq] section: per-board acquisition-rate options and default. Absent
        // entirely falls back to the defaults below.
        var daqFreqOptions = new[] { 10, 20, 50, 100 };
        int daqFreqDefault = 100;
        if (sections.TryGetValue("daq", out var daqSec))
        {
            if (daqSec.TryGetValue("freq_options", out var optsRaw) && !string.IsNullOrWhiteSpace(optsRaw))
            {
                // Unparsable or non-positive entries are dropped. "5, x, 0, 200" gives [5, 200],
                // and a list with no valid entry keeps the defaults.
                var opts = optsRaw.Split(',').Select(s => int.TryParse(s.Trim(), out var v) && v > 0 ? v : -1)
                                           .Where(v => v > 0).ToArray();
                if (opts.Length > 0) daqFreqOptions = opts;
            }
            // freq_default is not checked against freq_options.
            if (daqSec.TryGetValue("freq_default", out var defRaw) && int.TryParse(defRaw, out var defVal) && defVal > 0)
                daqFreqDefault = defVal;
        }

        // Optional [analog] section: per-board default reference voltage (invariant culture)
        // and a caveat text. Absent entirely = 5 V and no caveat text.
        double analogVrefDefault = 5.0;
        string analogVrefWarning = "";
        if (sections.TryGetValue("analog", out var analogSec))
        {
            // Invariant culture makes "3.3" parse the same on every OS locale.
            if (analogSec.TryGetValue("vref_default", out var vrefRaw)
                && double.TryParse(vrefRaw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var vrefVal)
                && vrefVal > 0)
                analogVrefDefault = vrefVal;
            if (analogSec.TryGetValue("vref_warning", out var vrefWarnRaw))
                analogVrefWarning = (vrefWarnRaw ?? "").Trim();
        }

        // Optional [uart] section: user-accessible UART channels and the SCPI UART's pins.
        // Absent entirely leaves every field at its default below (no channels).
        int uartChannelCount = 0;
        // These SCPI pin defaults also apply when [uart] is absent.
        int scpiUartNumber = 0, scpiTxPin = 1, scpiRxPin = 0;
        int[] uartTxPins = Array.Empty<int>();
        int[] uartRxPins = Array.Empty<int>();
        int uartMaxWriteBytes = 81;
        if (sections.TryGetValue("uart", out var uartSec))
        {
            // A negative or unparsable count keeps 0 channels.
            if (uartSec.TryGetValue("channels", out var chRaw) && int.TryParse(chRaw, out var chCount) && chCount >= 0)
                uartChannelCount = chCount;
            if (uartSec.TryGetValue("scpi_uart", out var scpiUartRaw) && int.TryParse(scpiUartRaw, out var parsedScpiUart))
                scpiUartNumber = parsedScpiUart;
            if (uartSec.TryGetValue("scpi_tx_pin", out var scpiTxRaw) && int.TryParse(scpiTxRaw, out var parsedScpiTx))
                scpiTxPin = parsedScpiTx;
            if (uartSec.TryGetValue("scpi_rx_pin", out var scpiRxRaw) && int.TryParse(scpiRxRaw, out var parsedScpiRx))
                scpiRxPin = parsedScpiRx;

            // The pin arrays always hold exactly uartChannelCount entries. A missing or unparsable
            // uartN pin stays 0, not -1. channels=2 with only uart1_tx_pin=18 gives tx [18, 0] and
            // rx [0, 0].
            if (uartChannelCount > 0)
            {
                var txArr = new int[uartChannelCount];
                var rxArr = new int[uartChannelCount];
                for (int ch = 1; ch <= uartChannelCount; ch++)
                {
                    if (uartSec.TryGetValue($"uart{ch}_tx_pin", out var t) && int.TryParse(t, out var tp))
                        txArr[ch - 1] = tp;
                    if (uartSec.TryGetValue($"uart{ch}_rx_pin", out var r) && int.TryParse(r, out var rp))
                        rxArr[ch - 1] = rp;
                }
                uartTxPins = txArr;
                uartRxPins = rxArr;
            }
            if (uartSec.TryGetValue("max_write_bytes", out var mwRaw) && int.TryParse(mwRaw, out var mw) && mw > 0)
                uartMaxWriteBytes = mw;
        }

        return new BoardDefinition(
            Id: id,
            DisplayName: displayName,
            DetectionKeywords: keywords,
            DigitalPins: ParsePinList(digRaw, aliasValueToIndex),
            AnalogPins: ParsePinList(anRaw, aliasValueToIndex),
            PwmPins: ParsePinList(pwmRaw, aliasValueToIndex),
            SpiPins: ParsePinList(spiRaw, aliasValueToIndex),
            I2cPins: ParsePinList(i2cRaw, aliasValueToIndex),
            ReservedPins: ParsePinList(resRaw, aliasValueToIndex),
            PwmBaseFrequencyHz: pwmFreq,
            PwmBaseFrequencyDefaultHz: pwmFreqDefault,
            PinAliases: aliases,
            TimerPins: timerPins,
            ToneTimerPins: toneTimerPins,
            ToneTimerName: toneTimerName,
            SquareWaveFrequencyMinHz: squareWaveMin,
            SquareWaveFrequencyMaxHz: squareWaveMax,
            PinLabels: pinLabels,
            SpiSlaveSsPin: spiSlaveSsPin,
            SpiSlaveCsActive: spiSlaveCsActive,
            ScpiBridgedMaxSendBytes: scpiBridgedMaxSendBytes,
            FlashingMcu: flashingMcu,
            FlashingProgrammer: flashingProgrammer,
            FlashingBaud: flashingBaud,
            FlashingExtraFlags: flashingExtraFlags,
            EepromSizeBytes: eepromSizeBytes,
            EepromWipeTimeoutSeconds: eepromWipeTimeoutSeconds,
            UartChannelCount: uartChannelCount,
            ScpiUartNumber: scpiUartNumber,
            ScpiTxPin: scpiTxPin,
            ScpiRxPin: scpiRxPin,
            UartTxPins: uartTxPins,
            UartRxPins: uartRxPins,
            UartMaxWriteBytes: uartMaxWriteBytes,
            I2cMaxWriteBytes: i2cMaxWriteBytes,
            I2cMaxReadBytes: i2cMaxReadBytes,
            I2cSlaveRxWarning: i2cSlaveRxWarning,
            NativeUsb: nativeUsb,
            DaqFreqOptions: daqFreqOptions,
            DaqFreqDefault: daqFreqDefault,
            AnalogVrefDefault: analogVrefDefault,
            AnalogVrefWarning: analogVrefWarning
        );
    }

    /// <summary>
    /// Parses pin-role lists, expanding "start-end" ranges — e.g. "0-13" → [0,1,...,13].
    /// reverseAliases: optional [pin_aliases] reverse map (physical name/ID → logical number) for boards naming pins by code ("PA3").
    /// </summary>
    private static int[] ParsePinList(string? input, IReadOnlyDictionary<string, int>? reverseAliases = null)
    {
        // A null or blank list yields an empty array.
        if (string.IsNullOrWhiteSpace(input)) return Array.Empty<int>();

        var result = new System.Collections.Generic.List<int>();
        foreach (var token in input.Split(',').Select(t => t.Trim()))
        {
            var dash = token.IndexOf('-');
            // dash > 0 sends a leading minus such as "-1" to the plain-number branch instead of
            // range parsing.
            if (dash > 0 &&
                int.TryParse(token[..dash], out int start) &&
                int.TryParse(token[(dash + 1)..], out int end))
            {
                // Ranges are inclusive. A start greater than the end adds nothing, and duplicates
                // across tokens are kept.
                for (int p = start; p <= end; p++)
                    result.Add(p);
            }
            else if (int.TryParse(token, out int pin))
            {
                result.Add(pin);
            }
            else if (reverseAliases != null && reverseAliases.TryGetValue(token, out int alias))
            {
                result.Add(alias);
            }
        }
        return result.ToArray();
    }
}
