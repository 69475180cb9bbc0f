/*
 * A view model for one SPI slave device, addressed by its chip-select pin and polarity. The user
 * types hex bytes, and each edit recounts them against MaxSendBytes. SendAndReadAsync validates
 * and parses that text, sends it as an SPI:SEND command over the parent's current serial
 * connection, then issues SPI:READ?. Both exchanges go to the parent's system log and to this
 * device's own capped log. The command is enabled only while the parent is started and this device
 * is not busy, and that state is re-checked only when NotifyCanExecuteChanged runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Services;

namespace SolviLia.ViewModels;

public partial class SpiSlaveDeviceViewModel(SpiViewModel parent, int csPin, string label, int csActive = 1, int maxSendBytes = 64) : ObservableObject
{
    private readonly SpiViewModel _parent = parent;

    public int CsPin { get; } = csPin;
    public string CsPinDisplay => $"CS:{CsPin}";

    [ObservableProperty]
    private string _label = label;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private int _csActive = csActive;

    /// <summary>
    /// Any nonzero CsActive counts as active-high, so 1 gives "Active-High" and 0 gives
    /// "Active-Low".
    /// </summary>
    public string CsActiveText => CsActive != 0 ? "Active-High" : "Active-Low";

    partial void OnIsBusyChanged(bool value) => NotifyCanExecuteChanged();

    /// <summary>
    /// CsActiveText is computed, so its change has to be raised here whenever CsActive changes.
    /// </summary>
    partial void OnCsActiveChanged(int value) => OnPropertyChanged(nameof(CsActiveText));

    // ── Byte-count limit ─────────────────────────────────────────────────────

    public int MaxSendBytes { get; } = maxSendBytes > 0 ? maxSendBytes : 64;
    public int CurrentSendByteCount { get; private set; }
    public string SendByteCountDisplay => $"{CurrentSendByteCount} / {MaxSendBytes}";
    /// <summary>
    /// The check is strictly greater, so exactly 64 bytes against a limit of 64 is still allowed.
    /// </summary>
    public bool IsSendOverLimit => CurrentSendByteCount > MaxSendBytes;

    partial void OnWriteDataTextChanged(string value) => RecalculateSendByteCount();

    private void RecalculateSendByteCount()
    {
        int count = 0;
        if (!string.IsNullOrWhiteSpace(WriteDataText))
        {
            // Every token that fits a byte counts, with or without a 0x prefix, as TryParseHexBytes
            // accepts it, so "0x3B, 7" counts as 2.
            count = WriteDataText
                .Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Count(t =>
                {
                    string h = t.Trim();
                    if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h[2..];
                    return byte.TryParse(h, NumberStyles.HexNumber, null, out _);
                });
        }
        // The counting here skips bad tokens, while TryParseHexBytes rejects the whole input, so
        // "00 ZZ 3B" counts 2 but sending logs invalid data.
        CurrentSendByteCount = count;
        OnPropertyChanged(nameof(CurrentSendByteCount));
        OnPropertyChanged(nameof(SendByteCountDisplay));
        OnPropertyChanged(nameof(IsSendOverLimit));
        SendAndReadCommand.NotifyCanExecuteChanged();
    }

    private void ShowSendError(string message)
    {
        SendErrorMessage = message;
        SendErrorVisible = true;
        // Stopping the previous timer keeps an older tick from hiding a newer message early, so
        // each error stays visible for a full 2 seconds.
        _sendErrorTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        _sendErrorTimer = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            SendErrorVisible = false;
        };
        timer.Start();
    }
    [ObservableProperty]
    private string _writeDataText = "";

    [ObservableProperty]
    private string _sendErrorMessage = "";

    [ObservableProperty]
    private bool _sendErrorVisible;

    private DispatcherTimer? _sendErrorTimer;

    public ObservableCollection<SpiDeviceLogEntry> DeviceLog { get; } = [];

    /// <summary>
    /// IsStarted lives on the parent, so the command only re-reads it when NotifyCanExecuteChanged
    /// is called.
    /// </summary>
    private bool CanOperate() => _parent.IsStarted && !IsBusy;

    public void NotifyCanExecuteChanged()
    {
        SendAndReadCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRemove));
    }

    public bool CanRemove => !IsBusy;

    // ---- Commands ---------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async Task SendAndReadAsync()
    {
        // Anything that escapes the inner handling, such as an exception during validation, goes
        // to CrashLogger.Handle.
        try
        {
        var conn = _parent.CurrentConnection;
        if (conn is null) return;

        // The limit is checked before parsing, so an over-long input shows the timed banner rather
        // than a log entry.
        if (IsSendOverLimit)
        {
            ShowSendError($"Cannot send: {CurrentSendByteCount} bytes exceeds limit of {MaxSendBytes}.");
            return;
        }

        // Blank text parses as true with zero bytes, so the Length check is what rejects an empty
        // send.
        if (!TryParseHexBytes(WriteDataText, out var bytes) || bytes.Length == 0)
        {
            AddDeviceLog(SpiLogType.Error, "Invalid data — type hex bytes e.g. 00 3B");
            return;
        }

        // With bytes 00 3B, CsPin 5 and CsActive 1, the command is "SPI:SEND 5,1,00,3B" and the
        // log shows "0x 00 3B".
        var hexData = string.Join(",", bytes.Select(b => $"{b:X2}"));
        var displayBytes = FormatBytesHex(bytes);
        var sendCmd = $"SPI:SEND {CsPin},{CsActive},{hexData}";
        // IsBusy is set only after validation, so the early returns need no reset; setting it
        // disables the command through OnIsBusyChanged.
        IsBusy = true;

        try
        {
            _parent.AddSystemLog(SpiLogType.Tx, sendCmd);
            // Task.Run keeps the blocking serial call off the UI thread.
            var sendResp = await Task.Run(() => conn.Serial.SendCommand(sendCmd, 1000, true));
            _parent.AddSystemLog(SpiLogType.Rx, sendResp);
            // The device log gets the Tx entry only after the send succeeds. A failure comes back
            // as "[ERR] ..." text and is thrown to the catch below.
            if (sendResp.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(sendResp);
            AddDeviceLog(SpiLogType.Tx, displayBytes);

            _parent.AddSystemLog(SpiLogType.Tx, "SPI:READ?");
            // The read is issued only after the send returned without an [ERR] reply.
            var readResp = await Task.Run(() => conn.Serial.SendCommand("SPI:READ?", 1000, true));
            _parent.AddSystemLog(SpiLogType.Rx, readResp);
            if (readResp.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(readResp);
            // A reply of "A5,0x0F" is logged as "0x A5 0F", and a bare "[OK]" is logged as
            // "(empty)".
            AddDeviceLog(SpiLogType.Rx, FormatBytesHex(ParseHexBytesResponse(readResp)));
        }
        catch (Exception ex)
        {
            _parent.AddSystemLog(SpiLogType.Error, ex.Message);
            // The system log keeps the raw message, while the device log drops the [ERR] prefix.
            AddDeviceLog(SpiLogType.Error, CleanError(ex.Message));
        }
        finally
        {
            IsBusy = false;
        }
        }
        catch (Exception ex) { CrashLogger.Handle(ex, false); }
    }

    [RelayCommand]
    private void ClearLog() => DeviceLog.Clear();

    [RelayCommand]
    private void Remove() => _parent.RemoveDevice(this);

    // ---- Helpers ----------------------------------------------------------

    private static string FormatBytesHex(byte[] bytes)
        => bytes.Length > 0
            ? "0x " + string.Join(" ", bytes.Select(b => $"{b:X2}"))
            : "(empty)";

    private static string FormatBytesHex(List<byte> bytes)
        => bytes.Count > 0
            ? "0x " + string.Join(" ", bytes.Select(b => $"{b:X2}"))
            : "(empty)";

    /// <summary>
    /// The reply is split on commas only, unlike typed input, and unparseable tokens are silently
    /// dropped instead of failing.
    /// </summary>
    private static List<byte> ParseHexBytesResponse(string? hexResponse)
    {
        var result = new List<byte>();
        if (string.IsNullOrWhiteSpace(hexResponse)) return result;
        var trimmedResp = hexResponse.Trim();
        if (trimmedResp == "[OK]") return result;
        var parts = trimmedResp.Split(',', StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var h = part.Trim();
            if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h[2..];
            if (byte.TryParse(h, NumberStyles.HexNumber, null, out var b)) result.Add(b);
        }
        return result;
    }

    /// <summary>
    /// For example, "[ERR] timeout" becomes "timeout"; any message without the prefix is returned
    /// unchanged.
    /// </summary>
    private static string CleanError(string msg) =>
        msg.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase) ? msg[5..].Trim() : msg;

    private void AddDeviceLog(SpiLogType type, string message)
    {
        // Invoke marshals the change onto the UI thread, since this runs after awaits. With no
        // current Application the entry is dropped, and past 100 entries the oldest are removed
        // first.
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            DeviceLog.Add(new SpiDeviceLogEntry(type, message));
            while (DeviceLog.Count > 100) DeviceLog.RemoveAt(0);
        });
    }

    /// <summary>
    /// Parsing is all-or-nothing: one bad token returns false with an empty array, while blank
    /// input returns true with an empty array.
    /// </summary>
    internal static bool TryParseHexBytes(string s, out byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(s)) { bytes = Array.Empty<byte>(); return true; }
        var parts  = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new List<byte>(parts.Length);
        foreach (var part in parts)
        {
            var h = part.Trim();
            if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h[2..];
            if (!byte.TryParse(h, NumberStyles.HexNumber, null, out var b))
            { bytes = Array.Empty<byte>(); return false; }
            result.Add(b);
        }
        bytes = result.ToArray();
        return true;
    }
}
