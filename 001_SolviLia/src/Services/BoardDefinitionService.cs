/*
 * Loads board definitions from INI files in a Boards folder next to the executable into a
 * singleton created on first use, and answers lookups by id, by a fixed alias or by keywords found
 * in a port description. The private constructor scans the folder once, passing each file to
 * ParseIni and keeping only non-null results, so load order decides both Default and which board
 * DetectFromDescription returns first. ParseIni first splits a file into case-insensitive sections
 * of key/value pairs, then reads each known section with fallback values, turning pin lists into
 * arrays through ParsePinList and a reverse map built from pin_aliases. A file that fails to parse
 * is left out without any report.
 */
using System.IO;
using SolviLia.Models;

namespace SolviLia.Services;


public class BoardDefinitionService
{
    /// <summary>
    /// Created on the first read of Instance, which also runs the folder scan; later reads reuse
    /// the same object and its list.
    /// </summary>
    private static BoardDefinitionService _instance;

    public static BoardDefinitionService Instance => _instance ??= new BoardDefinitionService();

    public IReadOnlyList<BoardDefinition> Boards => _boards;

    /// <summary>
    /// The first board in sorted file order. It throws instead of returning null when the folder
    /// was missing or no file parsed, so GetByIdOrDefault throws in that case too.
    /// </summary>
    public BoardDefinition Default => _boards.Count > 0 ? _boards[0]
        : throw new InvalidOperationException("No board definitions found in Boards/ folder.");

    private readonly List<BoardDefinition> _boards = new();

    private BoardDefinitionService()
    {
        // Loading happens here, before any lookup, so every method sees the complete list and the
        // list never changes afterwards.
        LoadFromFolder();
    }

    private void LoadFromFolder()
    {
        var boardsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Boards");
        // A missing folder leaves the list empty instead of failing; the error only shows up
        // later, when Default is read.
        if (!Directory.Exists(boardsDir)) return;

        // Sorting by full path fixes the load order regardless of the order the file system
        // returns names, which keeps Default and keyword priority stable between runs.
        foreach (var file in Directory.GetFiles(boardsDir, "*.ini").OrderBy(f => f))
        {
            // An exception from reading or parsing one file, such as two pins sharing an alias
            // name, drops only that file; the others still load.
            try
            {
                var board = ParseIni(file);
                // ParseIni returns null when there is no [board] section or when id or displayName
                // is missing.
                if (board != null) _boards.Add(board);
            }
            catch
            {
                // Skip malformed files silently — don't crash the app
            }
        }
    }

    public BoardDefinition GetById(string id)
    {
        // Null or empty ids return null without searching; GetByIdOrDefault turns that into
        // Default.
        if (string.IsNullOrEmpty(id)) return null;

        // An exact id match, ignoring case, is checked before the alias names below, so a board
        // whose INI id equals one of those names is returned directly.
        var exact = _boards.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.OrdinalIgnoreCase));
        if (exact != null) return exact;

        // Legacy aliases: ids stored under the enum name (e.g. "ArduinoMega")
        // rather than the INI id (e.g. "mega") still resolve.
        if (string.Equals(id, "ArduinoUno", StringComparison.OrdinalIgnoreCase))
            return _boards.FirstOrDefault(b => string.Equals(b.Id, "uno", StringComparison.OrdinalIgnoreCase));
        if (string.Equals(id, "ArduinoMega", StringComparison.OrdinalIgnoreCase))
            return _boards.FirstOrDefault(b => string.Equals(b.Id, "mega", StringComparison.OrdinalIgnoreCase));

        return null;
    }

    /// <summary>
    /// Falls back to the first loaded board for null, empty or unknown ids.
    /// </summary>
    public BoardDefinition GetByIdOrDefault(string id) => GetById(id) ?? Default;

    /// <summary>
    /// Returns the first board, in load order, with any keyword that appears anywhere in
    /// description, ignoring case; for example, the keyword "abc" matches "USB ABC device". Boards
    /// without keywords never match, and a null description throws once a keyword is tested.
    /// </summary>
    public BoardDefinition DetectFromDescription(string description)
    {
        foreach (var board in _boards)
            foreach (var kw in board.DetectionKeywords)
                if (description.Contains(kw, StringComparison.OrdinalIgnoreCase))
                    return board;
        return null;
    }

    private static BoardDefinition ParseIni(string path)
    {
        // Section and key names ignore case, so [Board] or DisplayName satisfy the lookups below.
        var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        var currentSection = "";

        foreach (var rawLine in File.ReadAllLines(path))
        {
            var line = rawLine.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith(';') || line.StartsWith('#')) continue;

            // For example, "[ pins ]" becomes section "pins". TryAdd keeps the existing dictionary
            // when a header repeats, so the keys of both blocks merge.
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line[1..^1].Trim();
                sections.TryAdd(currentSection, new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                continue;
            }

            var eq = line.IndexOf('=');
            // Lines without '=', and key/value lines that come before the first section header,
            // are ignored.
            if (eq < 0 || string.IsNullOrEmpty(currentSection)) continue;

            var key = line[..eq].Trim();
            var value = line[(eq + 1)..].Trim();
            var commentIdx = value.IndexOf(';');
            // Everything after the first ';' in a value is dropped as an inline comment, so "2,3 ;
            // spare" becomes "2,3"; a value therefore cannot itself contain ';'.
            if (commentIdx >= 0) value = value[..commentIdx].Trim();

            // A repeated key in the same section keeps the value read last.
            sections[currentSection][key] = value;
        }

        if (!sections.TryGetValue("board", out var boardSection)) return null;

        boardSection.TryGetValue("id", out var id);
        boardSection.TryGetValue("displayName", out var displayName);
        boardSection.TryGetValue("detectionKeywords", out var keywords);

        // Both id and displayName are required; whitespace-only counts as missing, and the whole
        // file is then skipped.
        if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(displayName)) return null;

        // Keywords are comma-separated, trimmed, and empty entries are dropped: "a, ,b" gives
        // ["a","b"].
        var detectionKeywords = string.IsNullOrWhiteSpace(keywords)
            ? Array.Empty<string>()
            : keywords.Split(',').Select(k => k.Trim()).Where(k => k.Length > 0).ToArray();

        // Native USB detection. Default false.
        bool isNativeUsb = boardSection.TryGetValue("native_usb", out var nativeUsbStr) && bool.TryParse(nativeUsbStr, out var nativeUsbVal) && nativeUsbVal;

        sections.TryGetValue("pins", out var pins);
        // Without a [pins] section every pin list below becomes an empty array, not null.
        pins ??= new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        pins.TryGetValue("digital", out var digitalStr);
        pins.TryGetValue("analog", out var analogStr);
        pins.TryGetValue("pwm", out var pwmStr);
        pins.TryGetValue("spi", out var spiStr);
        pins.TryGetValue("i2c", out var i2cStr);
        pins.TryGetValue("reserved", out var reservedStr);

        // Parse pin_aliases now so we can resolve named references in other
        // sections during parsing.
        var pinAliases = new Dictionary<int, string>();
        // Keys that are not integers are skipped. If two pins share an alias name, the reverse map
        // built next throws, and LoadFromFolder then skips the whole file.
        if (sections.TryGetValue("pin_aliases", out var aliases))
            foreach (var kvp in aliases)
                if (int.TryParse(kvp.Key, out int pin))
                    pinAliases[pin] = kvp.Value;

        // Reverse map: alias name → pin number (for resolving named refs)
        var reverseAliases = pinAliases.ToDictionary(kv => kv.Value, kv => kv.Key, StringComparer.OrdinalIgnoreCase);

        var pwmFrequenciesHz = new Dictionary<int, double>();
        // Applies to PWM pins that are not listed under any frequency key.
        double pwmDefaultFrequencyHz = 490.0;
        if (sections.TryGetValue("pwm_frequencies", out var pwmClasses))
            foreach (var kvp in pwmClasses)
            {
                var classKey = kvp.Key; // "default" or a frequency in Hz
                var value = kvp.Value;

                // The "default" key only replaces the fallback frequency; a value that does not
                // parse keeps 490.
                if (string.Equals(classKey, "default", StringComparison.OrdinalIgnoreCase))
                {
                    if (double.TryParse(value, System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out double def))
                        pwmDefaultFrequencyHz = def;
                    continue;
                }

                // Every other key must be a number in invariant format, e.g. "980 = 5,6" maps pins
                // 5 and 6 to 980 Hz. Non-numeric keys are skipped, and a pin listed under two
                // frequencies keeps whichever one is enumerated last.
                if (!double.TryParse(classKey, System.Globalization.NumberStyles.Float,
                                     System.Globalization.CultureInfo.InvariantCulture, out double hz)) continue;
                foreach (int pin in ParsePinList(value, reverseAliases))
                    pwmFrequenciesHz[pin] = hz;
            }

        // Timers are user-facing names where the INI value may be a pin number,
        // alias name, comma list (2,12), or range (2-5) — same syntax as pins.
        var timerPinsByName = new Dictionary<string, int[]>(StringComparer.OrdinalIgnoreCase);
        int[] toneTimerPins = null;
        string toneTimerName = null;
        if (sections.TryGetValue("timers", out var timerSection))
        {
            foreach (var kvp in timerSection)
            {
                var name = kvp.Key;
                var value = kvp.Value;
                // tone_timer holds the name of another timer, not a pin list, so it is kept out of
                // the name-to-pins map.
                if (string.Equals(name, "tone_timer", StringComparison.OrdinalIgnoreCase)) continue;
                var pinsOnTimer = ParsePinList(value, reverseAliases);
                // Timers whose value resolves to no pins are dropped, which also stops them from
                // being valid tone_timer targets.
                if (pinsOnTimer.Length > 0) timerPinsByName[name] = pinsOnTimer;
            }

            // tone_timer only takes effect when it names a timer kept above; otherwise both tone
            // fields stay null.
            if (timerSection.TryGetValue("tone_timer", out var ttName)
                && timerPinsByName.TryGetValue(ttName, out var ttPins))
            {
                toneTimerPins = ttPins;
                toneTimerName = ttName;
            }
        }

        int squareWaveFreqMin = 31;
        int squareWaveFreqMax = 65535;
        if (sections.TryGetValue("square_wave", out var swSection))
        {
            if (swSection.TryGetValue("freq_min", out var minStr) && int.TryParse(minStr, out int min) && min > 0)
                squareWaveFreqMin = min;
            // freq_max is checked against the minimum already settled, so freq_min must be read
            // first; for example, min 100 with max 50 keeps max at 65535.
            if (swSection.TryGetValue("freq_max", out var maxStr) && int.TryParse(maxStr, out int max) && max > squareWaveFreqMin)
                squareWaveFreqMax = max;
        }

        // Parse pin_labels: label → pin number. Values resolve via named aliases.
        var pinLabels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (sections.TryGetValue("pin_labels", out var labelsSection))
            foreach (var kvp in labelsSection)
                if (int.TryParse(kvp.Value, out int p) || reverseAliases.TryGetValue(kvp.Value, out p))
                    pinLabels[kvp.Key] = p;

        // SPI slave config
        int spiSlaveSsPin = -1;
        int spiSlaveCsActive = 0;
        int spiMaxSendBytes = 64;
        if (sections.TryGetValue("spi", out var spiSection))
        {
            // Unlike the byte limits, the slave-select pin and the active level accept any integer
            // without a range check.
            if (spiSection.TryGetValue("spi_slave_ss_pin", out var ssPinStr) && int.TryParse(ssPinStr, out int ssPin))
                spiSlaveSsPin = ssPin;
            if (spiSection.TryGetValue("spi_slave_cs_active", out var csActiveStr) && int.TryParse(csActiveStr, out int csActive))
                spiSlaveCsActive = csActive;
            if (spiSection.TryGetValue("max_send_bytes", out var maxSendStr) && int.TryParse(maxSendStr, out int maxSend) && maxSend > 0)
                spiMaxSendBytes = maxSend;
        }

        // Parse I2C config section — max write/read byte counts.
        int i2cMaxWriteBytes = 32;
        int i2cMaxReadBytes = 32;
        string i2cSlaveRxWarning = "";
        if (sections.TryGetValue("i2c", out var i2cSection))
        {
            if (i2cSection.TryGetValue("max_write_bytes", out var wStr) && int.TryParse(wStr, out int w) && w > 0)
                i2cMaxWriteBytes = w;
            if (i2cSection.TryGetValue("max_read_bytes", out var rStr) && int.TryParse(rStr, out int r) && r > 0)
                i2cMaxReadBytes = r;
            if (i2cSection.TryGetValue("i2c_slave_rx_warning", out var warnStr))
                i2cSlaveRxWarning = (warnStr ?? "").Trim();
        }

        // Parse flashing section — mcu, programmer, baud and extra flags.
        string flashMcu = "";
        string flashProgrammer = "";
        int flashBaud = 115200;
        string flashExtraFlags = "";
        if (sections.TryGetValue("flashing", out var flashSection))
        {
            flashSection.TryGetValue("mcu", out flashMcu);
            flashSection.TryGetValue("programmer", out flashProgrammer);
            // TryGetValue sets the out value to null when a key is missing, so both are reset to
            // empty strings.
            flashMcu ??= "";
            flashProgrammer ??= "";
            if (flashSection.TryGetValue("baud", out var fbStr) && int.TryParse(fbStr, out int fb) && fb > 0)
                flashBaud = fb;
            if (flashSection.TryGetValue("extra_flags", out var feStr))
                flashExtraFlags = feStr ?? "";
        }

        // Parse eeprom section — total EEPROM size + post-wipe delay.
        int eepromSizeBytes = 1024;  // safe default for unknown boards
        int eepromWipeTimeoutSeconds = 20;
        if (sections.TryGetValue("eeprom", out var eepromSection))
        {
            if (eepromSection.TryGetValue("size_bytes", out var sizeStr) && int.TryParse(sizeStr, out int sz) && sz > 0)
                eepromSizeBytes = sz;
            if (eepromSection.TryGetValue("wipe_timeout_seconds", out var toStr) && int.TryParse(toStr, out int to) && to > 0)
                eepromWipeTimeoutSeconds = to;
        }

        // Parse daq section — frequency options + default.
        int[] daqFreqOptions = { 10, 20, 50, 100 };
        int daqDefaultFreq = 100;
        if (sections.TryGetValue("daq", out var daqSection))
        {
            if (daqSection.TryGetValue("freq_options", out var optsStr) && !string.IsNullOrWhiteSpace(optsStr))
            {
                // Entries that do not parse or are not positive are removed, so "5, x, 200, -3"
                // gives [5, 200]; if none remain, the four defaults stay.
                var opts = optsStr.Split(',')
                                  .Select(s => int.TryParse(s.Trim(), out int v) && v > 0 ? v : -1)
                                  .Where(v => v > 0)
                                  .ToArray();
                if (opts.Length > 0) daqFreqOptions = opts;
            }
            // The default frequency is not checked against the options list, so it may be a value
            // that list does not contain.
            if (daqSection.TryGetValue("freq_default", out var defStr) && int.TryParse(defStr, out int def) && def > 0)
                daqDefaultFreq = def;
        }

        // Parse analog section — ADC reference voltage and optional warning.
        double analogVref = 5.0;   // safe default for AVR boards
        string analogVrefWarning = "";
        if (sections.TryGetValue("analog", out var analogSection))
        {
            // Parsing uses the invariant culture so that "3.3" reads the same under any system
            // locale; zero or negative values keep 5.0.
            if (analogSection.TryGetValue("vref_default", out var vrefStr) &&
                double.TryParse(vrefStr, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double vref) && vref > 0)
                analogVref = vref;
            if (analogSection.TryGetValue("vref_warning", out var vrefWarn))
                analogVrefWarning = (vrefWarn ?? "").Trim();
        }

        // Parse uart section — channel count, SCPI channel/pins and per-channel pins.
        int uartChannels = 0;
        int uartScpiChannel = 0;
        int uartScpiTxPin = 1;
        int uartScpiRxPin = 0;
        int[] uartTxPins = Array.Empty<int>();
        int[] uartRxPins = Array.Empty<int>();
        int uartMaxWriteBytes = 81;
        if (sections.TryGetValue("uart", out var uartSection))
        {
            // Zero channels is accepted and leaves both per-channel pin arrays empty.
            if (uartSection.TryGetValue("channels", out var chStr) && int.TryParse(chStr, out int ch) && ch >= 0)
                uartChannels = ch;
            if (uartSection.TryGetValue("scpi_uart", out var uIdx) && int.TryParse(uIdx, out int u))
                uartScpiChannel = u;
            if (uartSection.TryGetValue("scpi_tx_pin", out var txStr) && int.TryParse(txStr, out int tx))
                uartScpiTxPin = tx;
            if (uartSection.TryGetValue("scpi_rx_pin", out var rxStr) && int.TryParse(rxStr, out int rx))
                uartScpiRxPin = rx;
            // Per-channel keys are 1-based (uart1_tx_pin to uartN_tx_pin) and are stored at index
            // i-1. Missing or unparsable entries leave 0 in their slot, so a pin of 0 cannot be
            // told apart from an unset one.
            if (uartChannels > 0)
            {
                var txPins = new int[uartChannels];
                var rxPins = new int[uartChannels];
                for (int i = 1; i <= uartChannels; i++)
                {
                    if (uartSection.TryGetValue($"uart{i}_tx_pin", out var vTx) && int.TryParse(vTx, out int pTx))
                        txPins[i - 1] = pTx;
                    if (uartSection.TryGetValue($"uart{i}_rx_pin", out var vRx) && int.TryParse(vRx, out int pRx))
                        rxPins[i - 1] = pRx;
                }
                uartTxPins = txPins;
                uartRxPins = rxPins;
            }
            if (uartSection.TryGetValue("max_write_bytes", out var wbStr) && int.TryParse(wbStr, out int wb) && wb > 0)
                uartMaxWriteBytes = wb;
        }

        // Arguments are passed by position, so this order must follow the BoardDefinition
        // constructor exactly; the six [pins] lists are resolved here, through the same alias map.
        return new BoardDefinition(
            id, displayName, detectionKeywords,
            ParsePinList(digitalStr, reverseAliases), ParsePinList(analogStr, reverseAliases),
            ParsePinList(pwmStr, reverseAliases), ParsePinList(spiStr, reverseAliases),
            ParsePinList(i2cStr, reverseAliases), ParsePinList(reservedStr, reverseAliases),
            pwmFrequenciesHz, pwmDefaultFrequencyHz,
            pinAliases,
            timerPinsByName, toneTimerPins, toneTimerName,
            squareWaveFreqMin, squareWaveFreqMax,
            spiSlaveSsPin, spiSlaveCsActive, pinLabels,
            flashMcu, flashProgrammer, flashBaud, flashExtraFlags,
            eepromSizeBytes, eepromWipeTimeoutSeconds,
            uartChannels, uartScpiChannel, uartScpiTxPin, uartScpiRxPin,
            uartTxPins, uartRxPins, uartMaxWriteBytes, spiMaxSendBytes, i2cMaxWriteBytes, i2cMaxReadBytes, i2cSlaveRxWarning,
            daqFreqOptions, daqDefaultFreq,
            analogVref, analogVrefWarning, isNativeUsb);
    }

    /// <summary>
    /// Parses a comma-separated pin list, expanding ranges. "2,5-13" becomes
    /// [2,5,6,...,13]. Named references resolve via the provided alias lookup.
    /// Unresolved tokens are silently skipped.
    /// </summary>
    private static int[] ParsePinList(string input,
        IReadOnlyDictionary<string, int> reverseAliases = null)
    {
        // Null, empty or blank input gives an empty array, so absent INI keys never produce null
        // pin lists.
        if (string.IsNullOrWhiteSpace(input)) return Array.Empty<int>();

        var pins = new List<int>();
        foreach (var segment in input.Split(','))
        {
            var trimmed = segment.Trim();

            // Try range notation first: "5-13"
            int dashIdx = trimmed.IndexOf('-');
            // A dash at index 0 is not read as a range, so "-3" falls through to the plain number
            // parse and gives -3. "5-8" gives 5,6,7,8; "9-7" adds nothing because from exceeds to;
            // "5-x" fails here and is then tried as a number and an alias name.
            if (dashIdx > 0 &&
                int.TryParse(trimmed[..dashIdx], out int from) &&
                int.TryParse(trimmed[(dashIdx + 1)..], out int to))
            {
                for (int pin = from; pin <= to; pin++)
                    pins.Add(pin);
                continue;
            }

            // Try numeric
            if (int.TryParse(trimmed, out int num))
            { pins.Add(num); continue; }

            // Try named reference
            if (reverseAliases != null && reverseAliases.TryGetValue(trimmed, out int aliasPin))
                pins.Add(aliasPin);
        }

        // Order and duplicates stay as written: "2,2-3" gives [2,2,3].
        return pins.ToArray();
    }
}
