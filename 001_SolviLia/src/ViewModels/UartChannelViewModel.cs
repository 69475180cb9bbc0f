using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolviLia.Services;

namespace SolviLia.ViewModels;

public partial class UartChannelViewModel : ObservableObject
{
    private readonly UartViewModel _parent;
    private PinConflictService _conflicts => _parent.Conflicts;
    private readonly string _tabName;

    public int ChannelNumber { get; }
    public int TxPin { get; }
    public int RxPin { get; }

    /// <summary>Informational label naming the physical TX and RX pins of this channel,
    /// e.g. "TX:D20  RX:D30".</summary>
    public string PinInfo => $"TX:D{TxPin}  RX:D{RxPin}";

    public ObservableCollection<string> AvailableBauds { get; } = new()
    {
        "300", "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200"
    };

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanOpen), nameof(CanSend))]
    private bool _isOpen;

    [ObservableProperty] private string _selectedBaud = "9600";
    [ObservableProperty] private string _statusText = "Closed";
    [ObservableProperty] private bool _hasConflict;
    [ObservableProperty] private string _conflictMessage = "";
    [ObservableProperty] private string _txInput = "";

    /// <summary>User-chosen display name for this channel. When non-empty it is used as
    /// <see cref="DisplayLabel"/> and appended to the `# Channel:` header line in the
    /// CSV export.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private string _customLabel = "";

    /// <summary>Resolved display text: <see cref="CustomLabel"/> when the user has set one,
    /// otherwise the firmware channel name (e.g. "UART0").</summary>
    public string DisplayLabel => string.IsNullOrEmpty(CustomLabel) ? $"UART{ChannelNumber}" : CustomLabel;

    // ─── TX (write-into-board) state ──────────────────────────────────────────
    // Raw bytes behind TxInput — the textbox shows these bytes interpreted via
    // TxInputMode, so storing them separately lets the user switch the input
    // mode without losing bytes whose text rendering isn't lossless
    // (non-printable bytes are shown as '.').
    private byte[] _txInputRawBytes = Array.Empty<byte>();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsHexTxInputMode))]
    private string _txInputMode = "ASCII";

    [ObservableProperty] private string _txDisplayMode = "ASCII";
    [ObservableProperty] private string _rxDisplayMode = "ASCII";

    public bool IsHexTxInputMode => TxInputMode == "HEX";

    public List<string> AvailableTerminations { get; } = new() { "None", "\\r", "\\n", "\\r\\n" };
    [ObservableProperty] private string _selectedTermination = "\\r\\n";

    public List<string> AvailableNewLineAts { get; } = new() { "None", "\\r", "\\n", "\\r\\n" };
    [ObservableProperty] private string _selectedNewLineAt = "None";

    // Raw stored byte arrays (not strings) so the log can be rebuilt in a new
    // display mode without losing byte fidelity. Reformat on ASCII↔HEX switch
    // is a non-destructive operation.
    private readonly List<(byte[] Bytes, DateTime Time)> _txRawLines = new();
    private readonly List<(byte[] Bytes, DateTime Time)> _rxLogLines = new();

    // Unbounded running buffer of every byte received since this channel was
    // constructed (or last cleared). Lets the RX Display ASCII/HEX buttons
    // reformat the *whole* log — not just lines arriving after the click.
    private readonly List<byte> _rxRawBytes = new();

    // Buffers RX bytes until a delimiter is found (when SelectedNewLineAt is not "None").
    private readonly List<byte> _rxByteBuffer = new();

    // Log text derived from the byte lists above.
    [ObservableProperty] private string _txLogText = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RxLineCount))]
    private string _rxLogText = "";
    public int RxLineCount => _rxLogText.Count(c => c == '\n');

    // ─── CSV export state ─────────────────────────────────────────────────────
    public ObservableCollection<CsvSeparatorOption> CsvSeparatorOptions { get; } = new()
    {
        new CsvSeparatorOption("Tab", '\t', "tab"),
        new CsvSeparatorOption("Semicolon (;)", ';', "semicolon"),
        new CsvSeparatorOption("Comma (,)", ',', "comma"),
    };

    [ObservableProperty] private CsvSeparatorOption _selectedCsvSeparator = null!;

    /// <summary>Per-channel write-buffer cap, captured at construction. Falls back
    /// to 81 if no positive value was supplied.</summary>
    public int MaxWriteBytes { get; }

    /// <summary>Bytes the current input contributes to one write: ASCII mode counts
    /// one byte per character (Latin-1), HEX mode counts the hex byte tokens, plus
    /// the length of the selected termination.</summary>
    public int CurrentByteCount { get; private set; }

    /// <summary>Display-format string for the byte-count badge, e.g. "14 / 42".</summary>
    public string ByteCountDisplay => $"{CurrentByteCount} / {MaxWriteBytes}";

    /// <summary>True only when input exceeds the per-write buffer cap;
    /// sending is refused while this is true.</summary>
    public bool IsOverLimit => CurrentByteCount > MaxWriteBytes;

    /// <summary>Recomputes <see cref="CurrentByteCount"/> from the current
    /// TxInput / TxInputMode / SelectedTermination state and notifies the
    /// badge bindings (and the Send command's CanExecute).</summary>
    private void RecalculateByteCount()
    {
        // These lengths must match the byte arrays in AppendTermination, or the badge and the
        // limit check would disagree with what is actually written. For example, "AB" in ASCII
        // with \r\n counts 2 + 2 = 4.
        int terminationLen = SelectedTermination switch
        {
            "\\r"   => 1,
            "\\n"   => 1,
            "\\r\\n" => 2,
            _       => 0,
        };

        int userBytes;
        // HEX mode counts the tokens that HexToBytes accepts, so "41 42 D" counts 3.
        if (TxInputMode == "HEX")
        {
            // Every token that parses as one hex byte counts, whatever its length.
            userBytes = TxInput
                .Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Count(t => byte.TryParse(t, NumberStyles.HexNumber, null, out _));
        }
        else
        {
            // One byte per character, matching how the raw bytes are taken
            // from the text (low 8 bits of each char).
            userBytes = Encoding.GetEncoding("iso-8859-1").GetByteCount(TxInput);
        }

        CurrentByteCount = userBytes + terminationLen;
        OnPropertyChanged(nameof(CurrentByteCount));
        OnPropertyChanged(nameof(ByteCountDisplay));
        OnPropertyChanged(nameof(IsOverLimit));
        // CanSend depends on IsOverLimit, so both the command and the bound property are
        // re-notified on every recount.
        SendCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanSend));
    }

    // ─── TX error toast ───────────────────────────────────────────────────────
    [ObservableProperty] private string _txErrorMessage = "";
    [ObservableProperty] private bool _txErrorVisible;
    private DispatcherTimer? _txErrorTimer;

    [ObservableProperty] private bool _isVisible = true;

    // ─── TX input history (up/down arrow recall) ──────────────────────────────
    // Stores (TxInput string, TxInputMode at time of send) so recalled entries
    // are rendered back into the textbox in the mode they were sent in.
    private readonly List<(string Input, string Mode)> _history = new();
    private int _historyIndex = -1;
    private string _currentDraft = "";
    // Raw bytes of the current draft input — stored alongside _currentDraft for the
    // same reason as _txInputRawBytes: the displayed text may not round-trip to the
    // original bytes, so the actual bytes are saved before navigating away.
    private byte[] _currentDraftRawBytes = Array.Empty<byte>();

    // Suppresses the history-index reset while TxInput is filled in programmatically
    // (history navigation and input-mode conversion); user keystrokes still reset it.
    private bool _suppressHistoryReset;

    public UartChannelViewModel(UartViewModel parent, int channelNumber, int txPin, int rxPin, int maxWriteBytes = 81)
    {
        _parent = parent;
        ChannelNumber = channelNumber;
        TxPin = txPin;
        RxPin = rxPin;
        _tabName = $"UART{channelNumber}";
        // A zero or negative cap falls back to 81, so IsOverLimit always compares against a
        // positive limit.
        MaxWriteBytes = maxWriteBytes > 0 ? maxWriteBytes : 81;
        // Sets the backing field so no change notification fires during construction. The default
        // is the first option, Tab.
        _selectedCsvSeparator = CsvSeparatorOptions[0];
    }

    // ─── Open / Close ──────────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanOpen))]
    private async Task OpenAsync()
    {
        try
        {
            var conn = _parent.CurrentConnection;
            if (conn == null) return;

            // Both pins are claimed before the board is asked to open the channel. If either claim
            // fails, the board is never contacted.
            bool claimedTx = _conflicts.TryClaim(TxPin, _tabName);
            bool claimedRx = _conflicts.TryClaim(RxPin, _tabName);
            if (!claimedTx || !claimedRx)
            {
                string pin = !claimedTx ? $"D{TxPin}" : $"D{RxPin}";
                var owner = _conflicts.GetOwner(!claimedTx ? TxPin : RxPin) ?? "another panel";
                HasConflict = true;
                ConflictMessage = $"Pin D{pin.TrimStart('D')} is already claimed by {owner}.";
                // Releases only the claim that succeeded, so a refused open leaves neither pin
                // held by this tab.
                if (!claimedTx) _conflicts.Release(RxPin, _tabName);
                if (!claimedRx) _conflicts.Release(TxPin, _tabName);
                return;
            }

            try
            {
                string cmd = $"CONF:UART{ChannelNumber}:BEGIN {SelectedBaud}";
                // The blocking serial call runs off the UI thread. IsOpen only flips and the poll
                // job is only registered after it succeeds; a refusal comes back as "[ERR] ..."
                // text and is thrown to the catch below.
                string reply = await Task.Run(() => conn.Serial.SendCommand(cmd, 2000, true));
                if (reply.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(reply);
                IsOpen = true;
                StatusText = $"Open at {SelectedBaud} baud";
                // This job name must match the RemoveJob calls in CloseAsync and
                // CloseForDisconnect, or the poll keeps running after close.
                conn.Scheduler.RegisterJob(
                    $"uart{ChannelNumber}-poll",
                    $"UART{ChannelNumber}:READ?",
                    50,
                    500,
                    OnPollResponse,
                    false,
                    false,
                    r =>
                    {
                        // Only responses that are non-empty after trimming and don't start with
                        // "[ERR]" (in any case) pass this check.
                        var t = r?.Trim();
                        return !string.IsNullOrEmpty(t) && !t.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase);
                    });
            }
            catch (Exception ex)
            {
                // Releases both pin claims when the open command fails, so a later retry can claim
                // them again.
                _conflicts.ReleaseAll(_tabName);
                StatusText = $"Open failed: {ex.Message}";
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    [RelayCommand(CanExecute = nameof(IsOpen))]
    private async Task CloseAsync()
    {
        try
        {
            var conn = _parent.CurrentConnection;
            if (conn == null) return;
            // The poll job and pin claims are dropped before the END command. Because the catch
            // below swallows its failure, an unresponsive board still ends with the channel closed
            // locally.
            conn.Scheduler.RemoveJob($"uart{ChannelNumber}-poll");
            _conflicts.ReleaseAll(_tabName);
            // Flushes a partial line while the display mode and buffer are still in place, before
            // IsOpen turns false.
            FlushRxBuffer();
            try
            {
                await Task.Run(() => conn.Serial.SendCommand($"CONF:UART{ChannelNumber}:END", 1000, true));
            }
            catch { /* best-effort: board may have power-cycled */ }
            IsOpen = false;
            StatusText = "Closed";
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    // ─── Send (TX → board) ─────────────────────────────────────────────────────

    [RelayCommand(CanExecute = nameof(CanSend))]
    private async Task SendAsync()
    {
        try
        {
            var conn = _parent.CurrentConnection;
            // Whitespace-only input is never sent.
            if (conn == null || string.IsNullOrWhiteSpace(TxInput)) return;

            // _txInputRawBytes is the byte source of truth, kept in sync by
            // OnTxInputChanged / OnTxInputModeChanged.
            // Empty here means the textbox holds nothing parseable.
            if (_txInputRawBytes.Length == 0) return;

            // Hard cap: refuse the send entirely (don't truncate — that would
            // silently corrupt the user's intent).
            if (IsOverLimit)
            {
                ShowTxError($"Cannot send: {CurrentByteCount} bytes exceeds limit of {MaxWriteBytes}. Reduce input or change termination.");
                return;
            }

            var allBytes = AppendTermination(_txInputRawBytes);

            try
            {
                string reply = await Task.Run(() =>
                {
                    // Wire format is uppercase two-digit hex joined by commas, e.g. bytes 41 42 0D
                    // 0A become "41,42,0D,0A".
                    string hexArg = string.Join(",", allBytes.Select(b => $"{b:X2}"));
                    return conn.Serial.SendCommand($"UART{ChannelNumber}:WRITE {hexArg}", 1000, true);
                });
                // A failed write comes back as "[ERR] ..." text and is thrown to the catch below.
                if (reply.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(reply);

                // The log and history below are only updated after a write that succeeded. The TX
                // log keeps the newest 500 entries.
                _txRawLines.Add((allBytes, DateTime.Now));
                if (_txRawLines.Count > 500) _txRawLines.RemoveAt(0);

                string logLine = TxDisplayMode == "HEX"
                    ? BytesToHex(allBytes)
                    : BytesToAscii(allBytes);
                TxLogText = TxLogText + logLine + "\n";

                // Each history entry keeps the text together with the mode it was typed in, up to
                // 50 entries with the oldest dropped first. Sending ends any history navigation
                // and discards the saved draft.
                _history.Add((TxInput, TxInputMode));
                if (_history.Count > 50)
                    _history.RemoveAt(0);
                _historyIndex = -1;
                _currentDraft = "";
                _currentDraftRawBytes = Array.Empty<byte>();
            }
            catch (Exception ex)
            {
                // Send failures are reported in the RX log, not the TX log.
                RxLogText = RxLogText + $"! Send error: {ex.Message}\n";
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    // ─── Input / Display mode commands ────────────────────────────────────────

    [RelayCommand] private void SetTxInputAscii() => TxInputMode = "ASCII";
    [RelayCommand] private void SetTxInputHex() => TxInputMode = "HEX";
    [RelayCommand] private void SetTxDisplayAscii() => TxDisplayMode = "ASCII";
    [RelayCommand] private void SetTxDisplayHex() => TxDisplayMode = "HEX";
    [RelayCommand] private void SetRxDisplayAscii() => RxDisplayMode = "ASCII";
    [RelayCommand] private void SetRxDisplayHex() => RxDisplayMode = "HEX";

    [RelayCommand]
    private void ClearTx()
    {
        _txRawLines.Clear();
        TxLogText = "";
    }

    [RelayCommand]
    private void ClearRx()
    {
        // Also drops the pending partial line, so bytes received later start a fresh line.
        _rxRawBytes.Clear();
        _rxByteBuffer.Clear();
        _rxLogLines.Clear();
        RxLogText = "";
    }

    /// <summary>Re-formats every stored TX log entry in the current TxDisplayMode into TxLogText.</summary>
    private void ReformatTxLog()
    {
        if (_txRawLines.Count == 0) return;
        var sb = new StringBuilder();
        foreach (var (bytes, _) in _txRawLines)
        {
            sb.Append(TxDisplayMode == "HEX" ? BytesToHex(bytes) : BytesToAscii(bytes));
            sb.Append('\n');
        }
        TxLogText = sb.ToString();
    }

    /// <summary>Re-renders RxLogText from the full RX byte buffer in the
    /// current RxDisplayMode, using the current SelectedNewLineAt line-split
    /// rule. Bytes after the last delimiter are left in _rxByteBuffer so
    /// subsequent ProcessRxBytes calls append cleanly.</summary>
    private void ReformatRxLog()
    {
        // With no stored bytes there is nothing to split, so any pending partial line is discarded
        // too.
        if (_rxRawBytes.Count == 0)
        {
            _rxByteBuffer.Clear();
            return;
        }

        string newLineAt = SelectedNewLineAt;
        var sb = new StringBuilder();

        if (newLineAt == "None")
        {
            // In "None" mode all received bytes render as one unbroken run, so nothing stays
            // pending.
            _rxByteBuffer.Clear();
            if (RxDisplayMode == "HEX")
                sb.Append(BytesToHex(_rxRawBytes.ToArray()));
            else
                sb.Append(BytesToAscii(_rxRawBytes.ToArray()));
        }
        else
        {
            byte[] delim = DelimiterBytes(newLineAt);
            // Splits a copy so _rxRawBytes keeps every byte for the next reformat. Whatever
            // follows the last delimiter becomes the pending buffer. For example, "A\r\nB" with
            // \r\n renders the line "A\r\n" and leaves "B" buffered.
            var scratch = new List<byte>(_rxRawBytes);
            while (scratch.Count > 0)
            {
                int idx = FindDelimiterIndex(scratch, delim);
                if (idx < 0) break;
                // The delimiter stays in the line bytes, so ASCII lines end with the escaped "\r"
                // / "\n" text.
                var lineBytes = scratch.Take(idx + delim.Length).ToArray();
                scratch.RemoveRange(0, idx + delim.Length);
                string line = RxDisplayMode == "HEX" ? BytesToHex(lineBytes) : BytesToAscii(lineBytes);
                sb.Append(line);
                sb.Append('\n');
            }
            _rxByteBuffer.Clear();
            _rxByteBuffer.AddRange(scratch);
        }

        RxLogText = sb.ToString();
    }

    // ─── CSV export ────────────────────────────────────────────────────────────

    [RelayCommand]
    private void ExportCsv()
    {
        var dlg = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            FileName = $"UART{ChannelNumber}_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            DefaultExt = ".csv",
        };
        if (dlg.ShowDialog() != true) return;

        // Falls back to ';' when no separator is selected.
        char sep = SelectedCsvSeparator?.Separator ?? ';';
        string sepStr = sep.ToString();
        string controllerName = _parent.CurrentConnection?.DisplayName ?? "Unknown";

        // Merge TX + RX raw byte lists sorted by timestamp.
        var combined = new List<(DateTime Time, string Dir, byte[] Bytes)>(_txRawLines.Count + _rxLogLines.Count);
        foreach (var (bytes, t) in _txRawLines) combined.Add((t, "TX", bytes));
        foreach (var (bytes, t) in _rxLogLines) combined.Add((t, "RX", bytes));
        // List.Sort is not stable, so TX and RX entries with identical timestamps may come out in
        // either order. All lines split from one poll chunk share one timestamp.
        combined.Sort((a, b) => a.Time.CompareTo(b.Time));

        var sb = new StringBuilder();
        sb.AppendLine("# SolviLia UART Export");
        sb.AppendLine($"# Channel: UART{ChannelNumber}{(string.IsNullOrEmpty(CustomLabel) ? "" : $" ({CustomLabel})")}");
        sb.AppendLine($"# Board: {controllerName}");
        sb.AppendLine($"# Baud Rate: {SelectedBaud}");
        sb.AppendLine($"# Termination: {SelectedTermination}");
        sb.AppendLine($"# New Line At: {SelectedNewLineAt}");
        sb.AppendLine($"# Exported: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine(string.Join(sepStr, "Timestamp", "Direction", "Content"));

        foreach (var (time, dir, bytes) in combined)
        {
            // Content is rendered in the current display modes, not the modes active when the data
            // was logged.
            string content = dir == "TX"
                ? (TxDisplayMode == "HEX" ? BytesToHex(bytes) : BytesToAscii(bytes))
                : (RxDisplayMode == "HEX" ? BytesToHex(bytes) : BytesToAscii(bytes));
            // Content holding the separator or a quote is quoted, with inner quotes doubled.
            if (content.Contains(sep) || content.Contains('"'))
                content = $"\"{content.Replace("\"", "\"\"")}\"";
            sb.AppendLine(string.Join(sepStr, time.ToString("HH:mm:ss.fff"), dir, content));
        }

        // Encoding.UTF8 writes a byte-order mark at the start of the file.
        try
        {
            File.WriteAllText(dlg.FileName, sb.ToString(), Encoding.UTF8);
        }
        catch (Exception ex) { StatusText = $"Export failed: {ex.Message}"; }
    }

    // ─── RX data handling ──────────────────────────────────────────────────────

    private void OnPollResponse(string response)
    {
        if (string.IsNullOrWhiteSpace(response)) return;
        string trimmed = response.Trim();
        // Any response containing "OVF" anywhere, in any case, is treated as an overflow notice,
        // and no bytes are parsed from it.
        if (trimmed.Contains("OVF", StringComparison.OrdinalIgnoreCase))
        {
            // Log and buffer updates are marshalled onto the UI thread. Invoke blocks the caller
            // until they finish. With no Application, the notice is dropped.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                RxLogText = RxLogText + "! Receive buffer overflow\n");
            return;
        }
        var bytes = ParseHexBytesResponse(trimmed);
        if (bytes.Count == 0) return;
        System.Windows.Application.Current?.Dispatcher.Invoke(() => ProcessRxBytes(bytes.ToArray()));
    }

    internal void NotifyConnected()
    {
        OpenCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(CanSend));
        RefreshConflict();
    }

    internal void RefreshConflict()
    {
        // An open channel holds its own claims, so its conflict state is left unchanged.
        if (IsOpen) return;
        bool txOwned = _conflicts.IsConflict(TxPin, _tabName);
        bool rxOwned = _conflicts.IsConflict(RxPin, _tabName);
        if (txOwned || rxOwned)
        {
            int pin = txOwned ? TxPin : RxPin;
            var owner = _conflicts.GetOwner(pin) ?? "another panel";
            HasConflict = true;
            ConflictMessage = $"D{pin} is already claimed by {owner}.";
        }
        else
        {
            HasConflict = false;
            ConflictMessage = "";
        }
    }

    internal void CloseForDisconnect()
    {
        // Only an open channel holds a poll job and pin claims to release.
        if (!IsOpen) return;
        _parent.CurrentConnection?.Scheduler.RemoveJob($"uart{ChannelNumber}-poll");
        _conflicts.ReleaseAll(_tabName);
        FlushRxBuffer();
        IsOpen = false;
        StatusText = "Closed";
    }

    private void ProcessRxBytes(byte[] bytes)
    {
        // Track every byte received so RX-Display ASCII/HEX toggles are
        // lossless across the whole log (including pre-toggle history).
        _rxRawBytes.AddRange(bytes);

        // One timestamp covers every line completed from this chunk.
        DateTime ts = DateTime.Now;
        string newLineAt = SelectedNewLineAt;

        if (newLineAt == "None")
        {
            // In "None" mode each received chunk is one CSV entry and is appended without a
            // newline.
            _rxLogLines.Add((bytes, ts));
            string rxText = RxDisplayMode == "HEX" ? BytesToHex(bytes) : BytesToAscii(bytes);
            RxLogText = RxLogText + rxText;
            return;
        }

        _rxByteBuffer.AddRange(bytes);

        byte[] delim = DelimiterBytes(newLineAt);
        // For a value other than the three delimiters, bytes only accumulate in the buffer until a
        // flush or clear.
        if (delim.Length == 0) return;

        while (true)
        {
            int idx = FindDelimiterIndex(_rxByteBuffer, delim);
            if (idx < 0) break;
            // The same split rule as ReformatRxLog, so a live log and a rebuilt one produce the
            // same lines.
            var lineBytes = _rxByteBuffer.Take(idx + delim.Length).ToArray();
            _rxByteBuffer.RemoveRange(0, idx + delim.Length);
            _rxLogLines.Add((lineBytes, ts));
            string line = RxDisplayMode == "HEX" ? BytesToHex(lineBytes) : BytesToAscii(lineBytes);
            RxLogText = RxLogText + line + "\n";
        }
    }

    /// <summary>Dumps any partial bytes still sitting in the new-line-at buffer into
    /// the log. Called on Close/Disconnect so a partial line isn't silently dropped.</summary>
    private void FlushRxBuffer()
    {
        // No newline is added when nothing is pending, so repeated closes don't add blank lines.
        if (_rxByteBuffer.Count == 0) return;
        var bytes = _rxByteBuffer.ToArray();
        _rxByteBuffer.Clear();
        string text = RxDisplayMode == "HEX" ? BytesToHex(bytes) : BytesToAscii(bytes);
        RxLogText = RxLogText + text + "\n";
    }

    /// <summary>
    /// For example, {0x41, 0x0D} becomes "41 0D".
    /// </summary>
    private static string BytesToHex(byte[] bytes) =>
        string.Join(" ", bytes.Select(b => $"{b:X2}"));

    private static byte[] HexToBytes(string hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return Array.Empty<byte>();
        var parts = hex.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var list = new List<byte>();
        foreach (var p in parts)
        {
            // One unparseable token makes the whole result empty, e.g. "41 zz" yields no bytes.
            if (!byte.TryParse(p, NumberStyles.HexNumber, null, out byte b))
                return Array.Empty<byte>();  // invalid hex — caller handles empty result
            list.Add(b);
        }
        return list.ToArray();
    }

    /// <summary>
    /// This rendering is lossy: CR and LF become two-character escapes, bytes 32–126 print as
    /// themselves and all others become '.'. For example, {0x48, 0x0D, 0x00} becomes "H\r.". That
    /// is why raw bytes are kept separately.
    /// </summary>
    private static string BytesToAscii(byte[] bytes)
    {
        var sb = new StringBuilder();
        foreach (var b in bytes)
        {
            if (b == 13) sb.Append("\\r");
            else if (b == 10) sb.Append("\\n");
            else if (b >= 32 && b < 127) sb.Append((char)b);
            else sb.Append('.');
        }
        return sb.ToString();
    }

    private static byte[] DelimiterBytes(string delimiter) => delimiter switch
    {
        "\\r" => new byte[] { 13 },
        "\\n" => new byte[] { 10 },
        "\\r\\n" => new byte[] { 13, 10 },
        _ => Array.Empty<byte>(),
    };

    private static int FindDelimiterIndex(List<byte> buffer, byte[] delimiter)
    {
        // Returns the index of the first match, or -1 when the buffer is shorter than the
        // delimiter.
        if (buffer.Count < delimiter.Length) return -1;
        for (int i = 0; i <= buffer.Count - delimiter.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < delimiter.Length; j++)
            {
                if (buffer[i + j] != delimiter[j]) { match = false; break; }
            }
            if (match) return i;
        }
        return -1;
    }

    /// <summary>Return the TX bytes with the active termination appended.
    /// "None" is a no-op; other selections concatenate the byte sequence
    /// for the chosen terminator to the user's input bytes.</summary>
    private byte[] AppendTermination(byte[] input)
    {
        // Must stay in step with the lengths in RecalculateByteCount.
        byte[] term = SelectedTermination switch
        {
            "\\r"   => new byte[] { 13 },
            "\\n"   => new byte[] { 10 },
            "\\r\\n" => new byte[] { 13, 10 },
            _        => Array.Empty<byte>(),
        };
        // With no termination, the caller gets the same array back, not a copy.
        if (term.Length == 0) return input;

        var combined = new byte[input.Length + term.Length];
        input.CopyTo(combined, 0);
        term.CopyTo(combined, input.Length);
        return combined;
    }

    /// <summary>Parses a comma-separated list of hex bytes (optionally "0x"-prefixed)
    /// from a poll response; unparseable tokens are skipped.</summary>
    private static List<byte> ParseHexBytesResponse(string hexResponse)
    {
        if (string.IsNullOrWhiteSpace(hexResponse)) return new List<byte>();
        var parts = hexResponse.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var list = new List<byte>();
        foreach (var part in parts)
        {
            string token = part.Trim();
            // An optional "0x" prefix is stripped and unparseable tokens are skipped, so
            // "0x41,zz,42" yields {0x41, 0x42}.
            if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                token = token[2..];
            if (byte.TryParse(token, NumberStyles.HexNumber, null, out byte b))
                list.Add(b);
        }
        return list;
    }

    /// <summary>Show an inline error for 2 seconds, then auto-clear.</summary>
    private void ShowTxError(string message)
    {
        TxErrorMessage = message;
        TxErrorVisible = true;
        // Stopping the earlier timer keeps its tick from hiding a newer message early. Each tick
        // handler stops only the timer it was attached to.
        _txErrorTimer?.Stop();
        _txErrorTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        var timer = _txErrorTimer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            TxErrorVisible = false;
        };
        timer.Start();
    }

    /// <summary>Up-arrow: recall the previous input into TxInput, swapping back to that entry's mode.</summary>
    internal void NavigateHistoryUp()
    {
        if (_history.Count == 0) return;
        // The first Up press saves the draft text and bytes. Later presses stop at the oldest
        // entry, index 0.
        if (_historyIndex == -1)
        {
            // Save what's currently in TxInput as the draft so ↓ can restore it.
            _currentDraft = TxInput;
            _currentDraftRawBytes = _txInputRawBytes.ToArray();
            _historyIndex = _history.Count - 1;
        }
        else if (_historyIndex > 0)
        {
            _historyIndex--;
        }
        ApplyHistoryEntry(_historyIndex);
    }

    /// <summary>Down-arrow: advance toward newer entries; past the end restores the draft input.</summary>
    internal void NavigateHistoryDown()
    {
        // An index of -1 means the input holds the user's own draft, not a history entry.
        if (_historyIndex == -1) return; // nothing in progress
        if (_historyIndex < _history.Count - 1)
        {
            _historyIndex++;
            ApplyHistoryEntry(_historyIndex);
        }
        else
        {
            // Past newest → restore draft, reset to "no history index"
            _historyIndex = -1;
            _suppressHistoryReset = true;
            // The raw bytes are set before the text because OnTxInputChanged skips its own byte
            // update while the flag is set. Otherwise the restored draft would keep the last
            // entry's bytes.
            _txInputRawBytes = _currentDraftRawBytes;
            TxInput = _currentDraft;
            _suppressHistoryReset = false;
        }
    }

    /// <summary>Load entry at <paramref name="index"/> into TxInput, decoded by its stored mode.</summary>
    private void ApplyHistoryEntry(int index)
    {
        var (input, mode) = _history[index];

        // Reconstruct raw bytes from the stored (input, mode) pair.
        byte[] rawBytes = mode == "ASCII"
            ? input.Select(c => (byte)(c & 0xFF)).ToArray()
            : HexToBytes(input);

        // Format for the current TxInputMode.
        string displayed = TxInputMode == "HEX"
            ? BytesToHex(rawBytes)
            : BytesToAscii(rawBytes);

        _txInputRawBytes = rawBytes;
        _suppressHistoryReset = true;
        TxInput = displayed;
        _suppressHistoryReset = false;
    }

    // ─── Commands ──────────────────────────────────────────────────────────────

    public bool CanOpen => _parent.IsConnected && !IsOpen && !HasConflict;
    public bool CanSend => _parent.IsConnected && IsOpen && !IsOverLimit;

    partial void OnIsOpenChanged(bool value)
    {
        OpenCommand.NotifyCanExecuteChanged();
        CloseCommand.NotifyCanExecuteChanged();
        SendCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpen));
        OnPropertyChanged(nameof(CanSend));
    }

    partial void OnHasConflictChanged(bool value)
    {
        OpenCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanOpen));
    }

    partial void OnTxInputChanged(string value)
    {
        // Runs before the suppression check, so the byte badge also updates for history recall and
        // mode conversion.
        RecalculateByteCount();
        if (_suppressHistoryReset) return;     // programmatic text swap
        _historyIndex = -1;
        // Keep raw bytes in sync with what the user typed so history save/restore
        // and sending use the actual bytes.
        if (TxInputMode == "ASCII")
        {
            _txInputRawBytes = value
                .Select(c => (byte)(c & 0xFF))
                .ToArray();
        }
        else
        {
            // HEX: the raw bytes follow the text. Text that doesn't parse empties them, so Send
            // writes nothing rather than bytes the box no longer shows.
            _txInputRawBytes = HexToBytes(value);
        }
    }

    partial void OnTxInputModeChanging(string oldValue, string newValue) =>
        _suppressHistoryReset = true;

    partial void OnTxInputModeChanged(string oldValue, string newValue)
    {
        try
        {
            // Re-emit the raw bytes under the NEW mode. They are not decoded from the text, whose
            // ASCII rendering is lossy (CR shows as "\r", non-printables as '.').
            byte[] raw = _txInputRawBytes;
            TxInput = newValue == "HEX" ? BytesToHex(raw) : BytesToAscii(raw);
        }
        finally
        {
            _suppressHistoryReset = false;
        }
    }

    partial void OnTxDisplayModeChanged(string value) => ReformatTxLog();
    partial void OnRxDisplayModeChanged(string value) => ReformatRxLog();
    partial void OnSelectedTerminationChanged(string value) => RecalculateByteCount();
    /// <summary>
    /// Changing the split rule re-splits the whole stored RX stream, not just later data.
    /// </summary>
    partial void OnSelectedNewLineAtChanged(string value) => ReformatRxLog();

}
