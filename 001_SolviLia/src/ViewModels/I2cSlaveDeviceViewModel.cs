/*
 * Holds the state of one I2C slave address for a WPF view. The user's hex text and read count are
 * checked live, then turned into I2C:WRITE, I2C:READ or I2C:WRITEREAD text commands. These are
 * sent over the parent's serial connection on a worker thread. Each raw reply goes to the parent's
 * system log, and a formatted W:/R:/E: line goes to this device's own log, which is capped at 100
 * entries. Commands are enabled only while the parent reports IsStarted and this device is not
 * busy. Because this class does not watch the parent's flag, outside code re-queries the commands
 * through the public NotifyCanExecuteChanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Services;

namespace SolviLia.ViewModels;

/// <summary>
/// Shared by both log kinds: the parent's system log gets I2cLogEntry-style Tx/Rx/Error records,
/// and the device log maps them to W:/R:/E: prefixes.
/// </summary>
public enum I2cLogType { Tx, Rx, Error }

/// <summary>
/// Represents a single I2C log line.
/// </summary>
public class I2cLogEntry
{
    /// <summary>
    /// Captured once from the local clock when the entry is built, at millisecond resolution, for
    /// example "14:03:07.125".
    /// </summary>
    public string Timestamp { get; } = DateTime.Now.ToString("HH:mm:ss.fff");
    public I2cLogType Type { get; }
    public string Message { get; }

    public I2cLogEntry(I2cLogType type, string message)
    {
        Type = type;
        Message = message;
    }
}

/// <summary>
/// Represents a single I2C device log entry (clean W:/R: style).
/// </summary>
public class I2cDeviceLogEntry
{
    /// <summary>
    /// The initializer runs before the constructor body, so Timestamp is formatted from this same
    /// instant.
    /// </summary>
    public DateTime CreatedAt { get; } = DateTime.Now;
    public string Timestamp { get; }
    public I2cLogType Type { get; }
    /// <summary>
    /// Error, and any value not listed, falls to "E:".
    /// </summary>
    public string Prefix => Type switch
    {
        I2cLogType.Tx => "W:",
        I2cLogType.Rx => "R:",
        _ => "E:",
    };
    public string DataText { get; }

    public I2cDeviceLogEntry(I2cLogType type, string dataText)
    {
        // Seconds resolution only, in brackets, for example "[14:03:07]".
        Timestamp = $"[{CreatedAt:HH:mm:ss}]";
        Type = type;
        DataText = dataText;
    }
}

public partial class ScanResultItem : ObservableObject
{
    public int Address { get; }
    /// <summary>
    /// X2 pads to at least two uppercase hex digits, so 10 shows as "0x0A".
    /// </summary>
    public string AddressHex => $"0x{Address:X2}";

    [ObservableProperty]
    private bool _isAlreadyAdded;

    public ScanResultItem(int address, bool isAlreadyAdded = false)
    {
        Address = address;
        // The backing field is assigned directly, so no change notification fires during
        // construction.
        _isAlreadyAdded = isAlreadyAdded;
    }
}

public partial class I2cSlaveDeviceViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the connection, the IsStarted flag, the shared system log and device removal.
    /// </summary>
    private readonly I2cViewModel _parent;

    // -------------------------------------------------------
    // Device config
    // -------------------------------------------------------
    public int Address { get; }
    public string AddressHex => $"0x{Address:X2}";

    [ObservableProperty]
    private string _label;

    /// <summary>Per-device maximum write bytes.</summary>
    public int MaxWriteBytes { get; }

    /// <summary>Per-device maximum read bytes.</summary>
    public int MaxReadBytes { get; }

    // -------------------------------------------------------
    // Command inputs
    // -------------------------------------------------------
    [ObservableProperty]
    private string _writeDataText = "";

    /// <summary>
    /// The default "2" lies inside the range 1..MaxReadBytes for any positive maximum.
    /// </summary>
    [ObservableProperty]
    private string _readCountText = "2";

    public bool IsReadCountInvalid
    {
        get
        {
            // Recomputed on every get. Text that is not an integer, is below 1, or is above
            // MaxReadBytes counts as invalid; with the default maximum of 32, "0", "40" and "abc"
            // are all invalid.
            if (!int.TryParse(ReadCountText, out int v)) return true;
            return v < 1 || v > MaxReadBytes;
        }
    }

    /// <summary>
    /// Number of bytes that would be sent if Write is clicked right now.
    /// Counted live from WriteDataText — no device contact.
    /// </summary>
    public int CurrentWriteByteCount { get; private set; }

    /// <summary>Display string for the live byte counter: "N / MAX".</summary>
    public string WriteByteCountDisplay =>
        $"{CurrentWriteByteCount} / {MaxWriteBytes}";

    /// <summary>True when the current byte count exceeds MaxWriteBytes.</summary>
    public bool IsWriteOverLimit => CurrentWriteByteCount > MaxWriteBytes;

    /// <summary>
    /// Parses WriteDataText and updates CurrentWriteByteCount.
    /// Called on every change via OnWriteDataTextChanged.
    /// </summary>
    private void RecalculateWriteByteCount()
    {
        // Empty or whitespace-only text counts as zero bytes.
        int count = 0;
        if (!string.IsNullOrWhiteSpace(WriteDataText))
        {
            // Every token that TryParseHexBytes accepts is counted, with an optional 0x prefix. For
            // example "0x3B, 00 7" counts 3, because "7" is sent as 07.
            var tokens = WriteDataText.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            count = tokens.Count(t =>
            {
                string hex = t.Trim();
                if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    hex = hex[2..];
                return byte.TryParse(hex,
                    System.Globalization.NumberStyles.HexNumber, null, out _);
            });
        }
        // CurrentWriteByteCount is a plain property, so it and the two properties derived from it
        // are announced by hand.
        CurrentWriteByteCount = count;
        OnPropertyChanged(nameof(CurrentWriteByteCount));
        OnPropertyChanged(nameof(WriteByteCountDisplay));
        OnPropertyChanged(nameof(IsWriteOverLimit));
        WriteCommand.NotifyCanExecuteChanged();
        WriteReadCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The generated hook runs after every WriteDataText change, keeping the counter and the
    /// over-limit flag current as the user types.
    /// </summary>
    partial void OnWriteDataTextChanged(string value)
    {
        RecalculateWriteByteCount();
    }

    /// <summary>
    /// IsReadCountInvalid is computed, so its change has to be raised here before commands that
    /// depend on the read count are re-queried.
    /// </summary>
    partial void OnReadCountTextChanged(string value)
    {
        OnPropertyChanged(nameof(IsReadCountInvalid));
        ReadCommand.NotifyCanExecuteChanged();
        WriteReadCommand.NotifyCanExecuteChanged();
    }

    // -------------------------------------------------------
    // Error display
    // -------------------------------------------------------
    [ObservableProperty]
    private string _writeErrorMessage = "";

    [ObservableProperty]
    private bool _writeErrorVisible;

    /// <summary>
    /// Kept so that a newer error can stop the countdown of the previous one.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _writeErrorTimer;

    private void ShowWriteError(string message)
    {
        WriteErrorMessage = message;
        WriteErrorVisible = true;

        // Stopping the old timer keeps it from hiding a newer message early, so each call restarts
        // a full 2-second display.
        _writeErrorTimer?.Stop();
        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(2000),
        };
        _writeErrorTimer = timer;
        // The lambda captures this call's timer, so each tick stops exactly the instance that
        // raised it.
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            WriteErrorVisible = false;
        };
        timer.Start();
    }

    // -------------------------------------------------------
    // Busy state
    // -------------------------------------------------------
    [ObservableProperty]
    private bool _isBusy;

    /// <summary>
    /// Busy changes re-query all three I/O commands and CanRemove in one place.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        NotifyCanExecuteChanged();
    }

    // -------------------------------------------------------
    // Log per-device
    // -------------------------------------------------------
    public ObservableCollection<I2cDeviceLogEntry> DeviceLog { get; } = new();

    // -------------------------------------------------------
    // Constructor
    // -------------------------------------------------------
    public I2cSlaveDeviceViewModel(I2cViewModel parent, int address, string label, int maxWriteBytes = 32, int maxReadBytes = 32)
    {
        _parent = parent;
        Address = address;
        _label = label;
        // Zero or negative maximums fall back to 32, so the valid read range always holds at least
        // one value.
        MaxWriteBytes = maxWriteBytes > 0 ? maxWriteBytes : 32;
        MaxReadBytes = maxReadBytes > 0 ? maxReadBytes : 32;
    }

    // -------------------------------------------------------
    // Commands
    // -------------------------------------------------------


    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async System.Threading.Tasks.Task WriteAsync()
    {
        // The outer try passes unexpected failures to CrashLogger.Handle; the inner try handles
        // only the serial exchange and its reply.
        try
        {
            var conn = _parent.CurrentConnection;
            // Without an open connection the command ends without any log entry.
            if (conn == null) return;
            // Guard: block send if over internal transfer limit
            if (IsWriteOverLimit)
            {
                ShowWriteError($"Cannot send: {CurrentWriteByteCount} bytes exceeds limit of {MaxWriteBytes}.");
                return;
            }

            // Empty text parses as success with no bytes, so the length check is what rejects an
            // empty write; any unparseable token also lands here.
            if (!TryParseHexBytes(WriteDataText, out byte[] data) || data.Length == 0)
            {
                AddDeviceLog(I2cLogType.Error, $"Invalid data — type hex bytes e.g. 00 3B");
                return;
            }

            string dataHex = string.Join(",", data.Select(b => $"{b:X2}"));
            string displayBytes = FormatBytesHex(data);
            // Address 0x50 with text "3B 1" gives "I2C:WRITE 50,3B,01", and the device log shows
            // "0x 3B 01".
            string cmd = $"I2C:WRITE {Address:X2},{dataHex}";

            // Setting IsBusy makes CanOperate false, which disables all three commands until the
            // finally block clears it.
            IsBusy = true;
            _parent.AddSystemLog(I2cLogType.Tx, cmd);

            try
            {
                // SendCommand blocks, so it runs on the thread pool with a 500 ms timeout; the
                // code after the await then touches view-model state and logs.
                string rx = await System.Threading.Tasks.Task.Run(() => conn.Serial.SendCommand(cmd, timeoutMs: 500));
                _parent.AddSystemLog(I2cLogType.Rx, rx);
                // The sent bytes go into the device log only after a reply arrives. A failure logs
                // only the error; SendCommand returns it as "[ERR] ..." text, thrown to the catch.
                if (rx.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(rx);
                AddDeviceLog(I2cLogType.Tx, displayBytes);
            }
            catch (Exception ex)
            {
                _parent.AddSystemLog(I2cLogType.Error, ex.Message);
                AddDeviceLog(I2cLogType.Error, CleanError(ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex, false); }
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async System.Threading.Tasks.Task ReadAsync()
    {
        try
        {
            var conn = _parent.CurrentConnection;
            if (conn == null) return;
            if (IsReadCountInvalid)
            {
                AddDeviceLog(I2cLogType.Error, $"Read count must be 1–{MaxReadBytes}");
                return;
            }

            // int.Parse succeeds here, because the same text has just passed the TryParse in
            // IsReadCountInvalid.
            int count = int.Parse(ReadCountText);
            // The address is written in hex and the count in decimal, so address 0x50 with count
            // 16 gives "I2C:READ 50,16".
            string cmd = $"I2C:READ {Address:X2},{count}";

            IsBusy = true;
            _parent.AddSystemLog(I2cLogType.Tx, cmd);

            try
            {
                string rx = await System.Threading.Tasks.Task.Run(() => conn.Serial.SendCommand(cmd, timeoutMs: 500));
                _parent.AddSystemLog(I2cLogType.Rx, rx);
                if (rx.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(rx);

                // A reply of "[OK]" or a blank reply yields no bytes and is logged as "(empty)".
                var bytes = ParseHexBytesResponse(rx);
                string displayBytes = FormatBytesHex(bytes);
                AddDeviceLog(I2cLogType.Rx, displayBytes);
            }
            catch (Exception ex)
            {
                _parent.AddSystemLog(I2cLogType.Error, ex.Message);
                AddDeviceLog(I2cLogType.Error, CleanError(ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex, false); }
    }

    [RelayCommand(CanExecute = nameof(CanOperate))]
    private async System.Threading.Tasks.Task WriteReadAsync()
    {
        try
        {
            var conn = _parent.CurrentConnection;
            if (conn == null) return;
            // Guard: block send if over internal transfer limit
            if (IsWriteOverLimit)
            {
                ShowWriteError($"Cannot send: {CurrentWriteByteCount} bytes exceeds limit of {MaxWriteBytes}.");
                return;
            }
            if (IsReadCountInvalid)
            {
                AddDeviceLog(I2cLogType.Error, $"Read count must be 1–{MaxReadBytes}");
                return;
            }

            int count = int.Parse(ReadCountText);
            // In the combined command the write part is optional: blank text leaves sentData empty
            // and sentPart "", so only the address and count are sent.
            byte[] sentData = Array.Empty<byte>();
            string sentPart = "";
            if (!string.IsNullOrWhiteSpace(WriteDataText))
            {
                if (!TryParseHexBytes(WriteDataText, out sentData))
                {
                    AddDeviceLog(I2cLogType.Error, "Invalid write data");
                    return;
                }
                sentPart = "," + string.Join(",", sentData.Select(b => $"{b:X2}"));
            }

            // Address 0x50, count 2 and text "00" give "I2C:WRITEREAD 50,2,00".
            string cmd = $"I2C:WRITEREAD {Address:X2},{count}{sentPart}";

            IsBusy = true;
            _parent.AddSystemLog(I2cLogType.Tx, cmd);

            try
            {
                string rx = await System.Threading.Tasks.Task.Run(() => conn.Serial.SendCommand(cmd, timeoutMs: 500));
                _parent.AddSystemLog(I2cLogType.Rx, rx);
                if (rx.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(rx);

                var recvBytes = ParseHexBytesResponse(rx);

                string displaySent = FormatBytesHex(sentData);
                string displayRecv = FormatBytesHex(recvBytes);

                // Both lines are added only after a non-error reply; the W: line shows "(empty)"
                // when nothing was written.
                AddDeviceLog(I2cLogType.Tx, displaySent);
                AddDeviceLog(I2cLogType.Rx, displayRecv);
            }
            catch (Exception ex)
            {
                _parent.AddSystemLog(I2cLogType.Error, ex.Message);
                AddDeviceLog(I2cLogType.Error, CleanError(ex.Message));
            }
            finally
            {
                IsBusy = false;
            }
        }
        catch (Exception ex) { CrashLogger.Handle(ex, false); }
    }

    [RelayCommand]
    private void ClearLog()
    {
        // Only this device's log is cleared; the parent's system log is left untouched.
        DeviceLog.Clear();
    }

    [RelayCommand]
    private void Remove()
    {
        // This command has no CanExecute gate; the stopped-state condition is exposed separately
        // as CanRemove.
        _parent.RemoveDevice(this);
    }

    // -------------------------------------------------------
    // Helpers
    // -------------------------------------------------------
    private bool CanOperate() => _parent.IsStarted && !IsBusy;
    /// <summary>
    /// Called from OnIsBusyChanged, and public so the parent can refresh the commands when
    /// IsStarted changes.
    /// </summary>
    public void NotifyCanExecuteChanged()
    {
        WriteCommand.NotifyCanExecuteChanged();
        ReadCommand.NotifyCanExecuteChanged();
        WriteReadCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanRemove));
    }

    /// <summary>
    /// True only while the parent is stopped, the opposite of the started half of CanOperate.
    /// </summary>
    public bool CanRemove => !_parent.IsStarted;

    /// <summary>
    /// Bytes {0x3B, 0x01} become "0x 3B 01"; an empty array becomes "(empty)".
    /// </summary>
    private static string FormatBytesHex(byte[] bytes)
    {
        if (bytes.Length == 0) return "(empty)";
        return "0x " + string.Join(" ", bytes.Select(b => $"{b:X2}"));
    }

    /// <summary>
    /// Same format for the List&lt;byte&gt; that ParseHexBytesResponse returns.
    /// </summary>
    private static string FormatBytesHex(System.Collections.Generic.List<byte> bytes)
    {
        if (bytes.Count == 0) return "(empty)";
        return "0x " + string.Join(" ", bytes.Select(b => $"{b:X2}"));
    }

    /// <summary>
    /// Parses a comma-separated hex byte response from the device (e.g. "3B,A0,01").
    /// Returns empty list for "[OK]" or empty responses.
    /// </summary>
    private static System.Collections.Generic.List<byte> ParseHexBytesResponse(string hexResponse)
    {
        // Only an exact "[OK]", after trimming, is treated as a reply with no data.
        if (string.IsNullOrWhiteSpace(hexResponse) || hexResponse.Trim() == "[OK]")
            return new System.Collections.Generic.List<byte>();

        // Splits on commas only and silently drops tokens that do not parse, so "3B,zz,01" yields
        // {0x3B, 0x01}.
        var parts = hexResponse.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var result = new System.Collections.Generic.List<byte>();
        foreach (var p in parts)
        {
            string token = p.Trim();
            if (token.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                token = token[2..];
            if (byte.TryParse(token, NumberStyles.HexNumber, null, out byte b))
                result.Add(b);
        }
        return result;
    }

    private static string CleanError(string msg)
    {
        // Drops the five-character "[ERR]" prefix and the whitespace after it, so "[ERR] NACK"
        // becomes "NACK"; other messages pass through unchanged.
        if (msg.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase))
            return msg[5..].Trim();
        return msg;
    }

    private void AddDeviceLog(I2cLogType type, string message)
    {
        // Invoke runs the change synchronously on the UI thread, where DeviceLog lives; if there
        // is no current Application, nothing is logged.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            // After each add the oldest entries are removed, so at most 100 remain.
            DeviceLog.Add(new I2cDeviceLogEntry(type, message));
            while (DeviceLog.Count > 100) DeviceLog.RemoveAt(0);
        });
    }

    /// <summary>
    /// Blank input returns true with an empty array. Any bad token returns false with an empty
    /// array, so "3B zz" fails as a whole.
    /// </summary>
    internal static bool TryParseHexBytes(string s, out byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            bytes = Array.Empty<byte>();
            return true;
        }

        // Spaces and commas can be mixed freely as separators. A token such as "100" is too large
        // for a byte, so it fails TryParse and rejects the whole input.
        var parts = s.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        var result = new System.Collections.Generic.List<byte>();

        foreach (var part in parts)
        {
            string hex = part.Trim();
            if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                hex = hex[2..];

            if (!byte.TryParse(hex, NumberStyles.HexNumber, null, out byte b))
            {
                bytes = Array.Empty<byte>();
                return false;
            }
            result.Add(b);
        }

        bytes = result.ToArray();
        return true;
    }
}
