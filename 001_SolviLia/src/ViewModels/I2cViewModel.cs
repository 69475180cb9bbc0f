/*
 * Drives the I2C panel for one board connection. The user picks Disabled, Master or Slave; Start
 * claims the board's I2C pins through the conflict service, sends a CONF:I2C command over the
 * serial link, and marks the panel started only once a CONF:I2C:GET? reply names the chosen mode.
 * In Master mode the panel scans the bus and keeps a list of device view models, each given this
 * view model and the byte limits. In Slave mode a scheduler job polls I2C:AVAILABLE?, and each
 * reply leads to reads of received and sent bytes into the slave log. Initialize must run first,
 * because it sets the connection, scheduler, conflict service and byte limits that the commands
 * read.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels;

/// <summary>Saved in I2cConfig.Mode by name.</summary>
public enum I2cMode { Disabled = 0, Master, Slave }

public partial class I2cViewModel : ObservableObject
{
    /// <summary>
    /// Owner key under which this panel claims pins in the conflict service; ReleaseAll(TabName)
    /// frees every pin held under it.
    /// </summary>
    private const string TabName = "I2C";
    private readonly BoardManager       _boardManager = BoardManager.Instance;
    /// <summary>
    /// Starts as the shared instance, but Initialize replaces it with the connection's own conflict
    /// service, so claims made after Initialize go there.
    /// </summary>
    private PinConflictService _conflicts    = PinConflictService.Instance;

    /// <summary>
    /// Null until Initialize; most commands and the poll callback return at once while it is null.
    /// </summary>
    private BoardConnection? _currentConnection;
    private SerialScheduler? _scheduler;
    /// <summary>
    /// Both limits stay 32 until Initialize copies the board's I2cMaxWriteBytes and
    /// I2cMaxReadBytes. They are passed by value to each device view model when it is created, so a
    /// device made earlier keeps the old numbers.
    /// </summary>
    private int              _maxWriteBytes = 32;
    private int              _maxReadBytes  = 32;

    [ObservableProperty] private double _cardWidth = 320.0;

    /// <summary>
    /// Rebuilt by each scan, and cleared on stop, on board reset and on a connection change.
    /// </summary>
    public ObservableCollection<ScanResultItem> ScanResults { get; } = new();

    // ---- Common panel state ----
    private I2cMode _selectedMode;
    /// <summary>
    /// Setting a new value raises the three radio flags, the Can* gates and the Start and ScanBus
    /// command states together; setting the current value again does nothing.
    /// </summary>
    public I2cMode  SelectedMode
    {
        get => _selectedMode;
        set
        {
            if (_selectedMode == value) return;
            _selectedMode = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(IsDisabledMode));
            OnPropertyChanged(nameof(IsMasterMode));
            OnPropertyChanged(nameof(IsSlaveMode));
            OnPropertyChanged(nameof(CanStart));
            OnPropertyChanged(nameof(CanSlaveOp));
            OnPropertyChanged(nameof(CanAddDevice));
            OnPropertyChanged(nameof(CanMasterOp));
            StartCommand.NotifyCanExecuteChanged();
            ScanBusCommand.NotifyCanExecuteChanged();
        }
    }
    /// <summary>
    /// Radio-button pairs: reading compares with SelectedMode, and setting true selects that mode.
    /// Setting false is ignored, so unchecking one button never leaves the panel without a mode.
    /// </summary>
    public bool IsDisabledMode { get => SelectedMode == I2cMode.Disabled; set { if (value) SelectedMode = I2cMode.Disabled; } }
    public bool IsMasterMode   { get => SelectedMode == I2cMode.Master;   set { if (value) SelectedMode = I2cMode.Master; } }
    public bool IsSlaveMode    { get => SelectedMode == I2cMode.Slave;    set { if (value) SelectedMode = I2cMode.Slave; } }

    /// <summary>
    /// True only after the firmware confirms a configuration in StartAsync; the generated setter
    /// also runs OnIsStartedChanged, which refreshes the command states.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyPropertyChangedFor(nameof(CanStop))]
    [NotifyPropertyChangedFor(nameof(CanChangeMode))]
    [NotifyPropertyChangedFor(nameof(CanMasterOp))]
    [NotifyPropertyChangedFor(nameof(CanSlaveOp))]
    private bool _isStarted = false;

    /// <summary>
    /// Sent as the bare argument of CONF:I2C:MASTER; everywhere it is shown, 1 reads as 400 kHz and
    /// any other value as 100 kHz.
    /// </summary>
    [ObservableProperty]
    private int _masterSpeed = 0; // 0=100k,1=400k

    // ---- Public computed ----
    public bool CanStart     => IsConnected && !IsStarted && SelectedMode != I2cMode.Disabled;
    /// <summary>
    /// These gates, like CanStart, read IsConnected each time they are evaluated, so bindings only
    /// see a change when NotifyAllStates or a related property change raises them.
    /// </summary>
    public bool CanStop      => IsStarted;
    public bool CanChangeMode => IsConnected && !IsStarted;
    /// <summary>
    /// Also false while a scan is running, so ScanBus cannot run again until the finally block in
    /// ScanBusAsync clears IsScanning.
    /// </summary>
    public bool CanMasterOp  => IsConnected && IsStarted && SelectedMode == I2cMode.Master && !IsScanning;
    public bool CanSlaveOp   => IsConnected && IsStarted && SelectedMode == I2cMode.Slave;
    public bool CanAddDevice => IsConnected && IsStarted && SelectedMode == I2cMode.Master;
    /// <summary>
    /// Prefers the board's named "sda" and "scl" pins. A negative lookup falls back to the first
    /// and second entries of I2cPins, and with neither the plain labels SDA or SCL are shown; for
    /// example, a board with no named pins and I2cPins {4, 5} shows the display names of pins 4 and
    /// 5.
    /// </summary>
    public string I2cPinInfo
    {
        get
        {
            if (_currentConnection is not { } conn) return "Pins: —";
            var board  = conn.Board;
            var sdaPin = board.GetNamedPin("sda");
            var sclPin = board.GetNamedPin("scl");
            var sdaName = sdaPin >= 0
                ? board.GetPinDisplayName(sdaPin)
                : (board.I2cPins.Length >= 1 ? board.GetPinDisplayName(board.I2cPins[0]) : "SDA");
            var sclName = sclPin >= 0
                ? board.GetPinDisplayName(sclPin)
                : (board.I2cPins.Length >= 2 ? board.GetPinDisplayName(board.I2cPins[1]) : "SCL");
            return $"Pins: {sdaName} (SDA), {sclName} (SCL)";
        }
    }

    // ---- Master panel additional state ----
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanMasterOp))]
    private bool _isScanning;

    [ObservableProperty]
    private string _scanStatus = "";

    /// <summary>
    /// Master-mode device list: AddDevice, AddDeviceFromScan and ApplyInitialConfig each skip an
    /// address that is already present, so addresses stay unique.
    /// </summary>
    public ObservableCollection<I2cSlaveDeviceViewModel> Devices { get; } = new();

    // ---- Slave panel state ----
    [ObservableProperty]
    private bool _isAddingDevice;

    [ObservableProperty]
    private string _newDeviceAddressText = "0x48";

    [ObservableProperty]
    private string _newDeviceLabelText = "";

    /// <summary>
    /// Free text read by TryParseAddress, so "0x42" and decimal "66" name the same address; the
    /// 1–127 range is checked only when Start or SetSlaveAddress runs.
    /// </summary>
    [ObservableProperty]
    private string _slaveAddressText = "0x42";

    /// <summary>
    /// Each edit runs OnTxDataTextChanged, which recounts the bytes shown against the write limit.
    /// </summary>
    [ObservableProperty]
    private string _txDataText = "";

    /// <summary>
    /// With a limit of 32 and 33 countable tokens, the display reads "33 / 32" and
    /// IsLoadTxOverLimit is true, which makes LoadTxAsync refuse the load.
    /// </summary>
    public int CurrentLoadTxByteCount { get; private set; }
    public string LoadTxByteCountDisplay => $"{CurrentLoadTxByteCount} / {_maxWriteBytes}";
    public bool IsLoadTxOverLimit => CurrentLoadTxByteCount > _maxWriteBytes;

    /// <summary>
    /// Counts every token that TryParseHexBytes accepts after an optional 0x. For example, "0x01
    /// 2,FF zz" counts 3 (01, 2 and FF).
    /// </summary>
    private void RecalculateLoadTxByteCount()
    {
        var count = 0;
        if (!string.IsNullOrWhiteSpace(TxDataText))
            count = TxDataText
                .Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
                .Count(t =>
                {
                    var h = t.Trim();
                    // The same prefix stripping as TryParseHexBytes, so the counter and the parser
                    // accept the same token forms.
                    if (h.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) h = h[2..];
                    return byte.TryParse(h, System.Globalization.NumberStyles.HexNumber, null, out _);
                });
        // The count is a plain property, so its dependent properties are raised here by hand and
        // the LoadTx command state is queried again.
        CurrentLoadTxByteCount = count;
        OnPropertyChanged(nameof(CurrentLoadTxByteCount));
        OnPropertyChanged(nameof(LoadTxByteCountDisplay));
        OnPropertyChanged(nameof(IsLoadTxOverLimit));
        LoadTxCommand.NotifyCanExecuteChanged();
    }

    [ObservableProperty]
    private string _txSentCount = "—";

    [ObservableProperty]
    private string _availableBytesText = "—";

    [ObservableProperty]
    private string _loadTxErrorMessage = "";

    [ObservableProperty]
    private bool _loadTxErrorVisible;

    /// <summary>
    /// Holds only the latest timer. ShowLoadTxError stops the previous one so that an older tick
    /// cannot hide a newer message early.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _loadTxErrorTimer;

    private void ShowLoadTxError(string message)
    {
        LoadTxErrorMessage = message;
        LoadTxErrorVisible = true;
        _loadTxErrorTimer?.Stop();
        // Each timer stops itself on its first tick, so the message hides once, 2000 ms after the
        // latest error.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2000) };
        _loadTxErrorTimer = timer;
        timer.Tick += (_, _) => { timer.Stop(); LoadTxErrorVisible = false; };
        timer.Start();
    }

    // ---- Export options ----
    public ObservableCollection<CsvSeparatorOption> CsvSeparatorOptions { get; } = new()
    {
        new CsvSeparatorOption("Tab",          '\t', "tab"),
        new CsvSeparatorOption("Semicolon ( ; )", ';',  "semicolon"),
        new CsvSeparatorOption("Comma (,)",    ',',  "comma"),
    };

    /// <summary>
    /// Both separators are set to the first option, Tab, in the constructor; the export methods
    /// fall back to ';' if one is null.
    /// </summary>
    [ObservableProperty]
    private CsvSeparatorOption _masterExportSeparator;

    [ObservableProperty]
    private CsvSeparatorOption _slaveExportSeparator;

    // ---- Logs ----
    public ObservableCollection<I2cDeviceLogEntry> SlaveLog { get; } = new();
    /// <summary>
    /// AddSystemLog caps this collection at 300 entries. DebugLogText keeps every line until
    /// ClearLog or a connection reset empties it.
    /// </summary>
    public ObservableCollection<I2cLogEntry>   TransactionLog { get; } = new();

    [ObservableProperty]
    private string _debugLogText = "";

    // ---- Status bar ----
    [ObservableProperty]
    private string _statusText = "Select a board to begin";

    /// <summary>
    /// Read from the serial port each time rather than stored, so bindings only update when
    /// NotifyAllStates raises it.
    /// </summary>
    public bool   IsConnected    => _currentConnection?.Serial.IsOpen ?? false;

    /// <summary>
    /// Empty when there is no connection or the board defines no warning, which also makes
    /// HasI2cSlaveRxWarning false.
    /// </summary>
    public string I2cSlaveRxWarning => _currentConnection?.Board.I2cSlaveRxWarning ?? "";
    public bool   HasI2cSlaveRxWarning => !string.IsNullOrEmpty(I2cSlaveRxWarning);

    /// <summary>
    /// The separators are written to the backing fields, so no change notification fires during
    /// construction. The SlaveLog hook keeps the slave export's CanExecute in step with whether the
    /// log has entries.
    /// </summary>
    public I2cViewModel()
    {
        _masterExportSeparator = CsvSeparatorOptions[0];
        _slaveExportSeparator  = CsvSeparatorOptions[0];
        SlaveLog.CollectionChanged += (_, _) => ExportSlaveLogCommand.NotifyCanExecuteChanged();
    }
    /// <summary>
    /// The order matters. The connection, conflict service and byte limits must be set before
    /// InitializeForConnection releases pins and queues the disable command. The saved
    /// configuration is applied last so that this reset does not wipe its mode and devices.
    /// </summary>
    public void Initialize(BoardConnection conn, SerialScheduler scheduler,
        SolviLia.Models.I2cConfig? initialConfig = null)
    {
        _scheduler = scheduler;
        _currentConnection   = conn;
        _conflicts           = conn.Conflicts;
        _maxWriteBytes       = conn.Board.I2cMaxWriteBytes;
        _maxReadBytes        = conn.Board.I2cMaxReadBytes;
        InitializeForConnection();
        if (initialConfig != null) ApplyInitialConfig(initialConfig);
    }

    /// <summary>
    /// The mode is stored by its enum name, which ApplyInitialConfig parses back
    /// case-insensitively; each device keeps only its address and label.
    /// </summary>
    public SolviLia.Models.I2cConfig CaptureConfig() => new()
    {
        Mode         = SelectedMode.ToString(),
        MasterSpeed  = MasterSpeed,
        SlaveAddress = SlaveAddressText,
        Devices      = [.. Devices.Select(d => new SolviLia.Models.I2cDeviceEntry { Address = d.Address, Label = d.Label })],
    };

    /// <summary>
    /// Called by Initialize after the reset, so the restored mode survives it. IsStarted stays
    /// false and nothing is sent to the board, so the user still has to press Start.
    /// </summary>
    public void ApplyInitialConfig(SolviLia.Models.I2cConfig config)
    {
        // Writes the field directly, which skips SelectedMode's setter; NotifyAllStates at the end
        // covers the gates and commands. When the text does not parse, the out value is Disabled
        // and the current mode is kept.
        if (Enum.TryParse<I2cMode>(config.Mode, ignoreCase: true, out var mode))
        {
            _selectedMode = mode;
            OnPropertyChanged(nameof(IsDisabledMode));
            OnPropertyChanged(nameof(IsMasterMode));
            OnPropertyChanged(nameof(IsSlaveMode));
        }
        MasterSpeed       = config.MasterSpeed;
        SlaveAddressText  = string.IsNullOrEmpty(config.SlaveAddress) ? "0x42" : config.SlaveAddress;

        // Tests the parsed value rather than SelectedMode, so devices are restored only when the
        // saved mode is Master, and a saved address already in the list is skipped.
        if (mode == I2cMode.Master)
        {
            foreach (var entry in config.Devices)
            {
                if (!Devices.Any(d => d.Address == entry.Address))
                    Devices.Add(new I2cSlaveDeviceViewModel(this, entry.Address, entry.Label, _maxWriteBytes, _maxReadBytes));
            }
        }
        NotifyAllStates();
    }

    /// <summary>
    /// Puts the panel in a known state for the current connection: pins freed, logs and scan
    /// results cleared, mode Disabled, not started and no devices. With a connection it also sends
    /// CONF:I2C:DISABLE without awaiting it, so the status line can change again to "I2C disabled"
    /// when that reply arrives.
    /// </summary>
    private void InitializeForConnection()
    {
        _conflicts.ReleaseAll(TabName);
        ScanResults.Clear();
        ScanStatus = "";
        TransactionLog.Clear();
        DebugLogText = "";
        SlaveLog.Clear();
        TxSentCount = AvailableBytesText = "—";
        // Reset to Disabled without triggering OnPropertyChanged automatic notifications
        _selectedMode = I2cMode.Disabled;
        OnPropertyChanged(nameof(IsDisabledMode));
        OnPropertyChanged(nameof(IsMasterMode));
        OnPropertyChanged(nameof(IsSlaveMode));
        // When IsStarted was true, OnIsStartedChanged runs here, before Devices is cleared, so its
        // refresh loop still goes over the old device list.
        IsStarted = false;
        Devices.Clear();

        if (_currentConnection == null)
        {
            StatusText = "No board connected";
            NotifyAllStates();
            return;
        }

        OnPropertyChanged(nameof(I2cPinInfo));
        DisableI2cOnConnectAsync(_currentConnection); // fire-and-forget — prevents stale I2C state from previous session
        StatusText = _currentConnection.Board.DisplayName + " — I2C panel ready";
        NotifyAllStates();
    }

    /// <summary>
    /// Follows the BoardManager's active connection rather than one passed in. Polling is paused,
    /// its job removed and the pins released before the comparison, so these steps happen even when
    /// the connection is unchanged and the method returns early. When the connection changes and
    /// I2C was running, the old board is sent CONF:I2C:DISABLE on a worker task, with any error
    /// ignored.
    /// </summary>
    private void RebuildForBoard()
    {
        var oldConn = _currentConnection;
        var wasRunning = IsStarted;
        StopSlavePoll();
        _scheduler?.RemoveJob("i2c-slave-poll");
        _conflicts.ReleaseAll(TabName);

        var conn = _boardManager.ActiveConnection;
        if (conn == _currentConnection) return;
        _currentConnection = conn;

        if (wasRunning && oldConn is not null)
            Task.Run(() => { try { oldConn.Serial.SendCommand("CONF:I2C:DISABLE", 2000); } catch { } });

        // Reset common state
        ScanResults.Clear();
        ScanStatus = "";
        TransactionLog.Clear();
        DebugLogText = "";
        SlaveLog.Clear();
        TxSentCount = AvailableBytesText = "—";
        // Reset to Disabled without triggering OnPropertyChanged automatic notifications
        _selectedMode = I2cMode.Disabled;
        OnPropertyChanged(nameof(IsDisabledMode));
        OnPropertyChanged(nameof(IsMasterMode));
        OnPropertyChanged(nameof(IsSlaveMode));
        IsStarted = false;
        Devices.Clear();

        if (conn == null)
        {
            StatusText = "No board connected";
            NotifyAllStates();
            return;
        }

        OnPropertyChanged(nameof(I2cPinInfo));
        DisableI2cOnConnectAsync(conn); // fire-and-forget — prevents stale I2C state from previous session
        StatusText = conn.Board.DisplayName + " — I2C panel ready";
        NotifyAllStates();
    }

    /// <summary>
    /// Called without await. Every failure, including a send timeout, is caught and logged, so the
    /// returned task does not fault; the status update is marshalled through the dispatcher.
    /// </summary>
    private async Task DisableI2cOnConnectAsync(BoardConnection conn)
    {
        try
        {
            AddSystemLog(I2cLogType.Tx, "CONF:I2C:DISABLE");
            var resp = await Task.Run(() => conn.Serial.SendCommand("CONF:I2C:DISABLE", 2000));
            AddSystemLog(I2cLogType.Rx, resp);
            Application.Current?.Dispatcher.Invoke(() =>
                StatusText = conn.Board.DisplayName + " — I2C disabled");
        }
        catch (Exception ex)
        {
            AddSystemLog(I2cLogType.Error, $"Disable on connect failed: {ex.Message}");
        }
    }

    // ---- Common commands ----
    private bool CanStartExecute() => CanStart;
    private bool CanStopExecute()  => CanStop;

    /// <summary>
    /// Start sequence: check pin conflicts, validate the slave address, claim the pins, send the
    /// CONF:I2C command, wait 200 ms, then query CONF:I2C:GET?. Once the pins are claimed, an
    /// unconfirmed reply or a thrown error releases them again; anything else that escapes goes to
    /// CrashLogger.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStartExecute))]
    private async Task StartAsync()
    {
        try
        {
        var conn = _currentConnection;
        if (conn == null || SelectedMode == I2cMode.Disabled) return;

        // Pin conflict check
        var conflictingPins = conn.Board.I2cPins.Where(p => _conflicts.IsConflict(p, TabName)).ToList();
        // A pin counts as a conflict when another owner holds it. The message lists every I2C pin
        // and, for each conflicting pin, its owner, or "another tab" when no owner is reported.
        if (conflictingPins.Count > 0)
        {
            var pinNames = string.Join(", ", conn.Board.I2cPins.Select(p => GetPinDisplayName(conn.Board, p)));
            var conflictNames = conflictingPins.Select(p => $"  {GetPinDisplayName(conn.Board, p)} — in use by {_conflicts.GetOwner(p) ?? "another tab"}");
            MessageBox.Show($"I2C requires pins {pinNames}.\n\nConflicts:\n{string.Join("\n", conflictNames)}\n\nDeactivate those pins first.",
                "Pin Conflict — I2C", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The slave address is parsed and re-formatted as 0xNN, as SetSlaveAddressAsync does.
        int addr = 0;
        // In Master mode addr stays 0. In Slave mode the text must parse as hex with 0x or as
        // decimal, and fall in the 7-bit range 1–127; for example "0x42" gives 66.
        if (SelectedMode == I2cMode.Slave && (!TryParseAddress(SlaveAddressText, out addr) || addr < 1 || addr > 127))
        {
            StatusText = "Invalid slave address (1–127)";
            return;
        }

        // Claim I2C pins
        foreach (var pin in conn.Board.I2cPins)
            _conflicts.TryClaim(pin, TabName);

        // Master sends the speed index, and Slave sends the address as two upper-case hex digits,
        // so a typed "66" goes out as "CONF:I2C:SLAVE 0x42".
        string cmd = SelectedMode == I2cMode.Master
            ? $"CONF:I2C:MASTER {MasterSpeed}"
            : $"CONF:I2C:SLAVE 0x{addr:X2}";

        try
        {
        StatusText = "Configuring I2C…";
        AddSystemLog(I2cLogType.Tx, cmd);

        string resp = await Task.Run(() => conn.Serial.SendCommand(cmd, 2000));
        AddSystemLog(I2cLogType.Rx, resp);

        // Allow firmware one event-loop cycle to apply the config before verifying.
        await Task.Delay(200);

        string verify = await Task.Run(() => conn.Serial.SendCommand("CONF:I2C:GET?", 2000));
        AddSystemLog(I2cLogType.Rx, $"Verify: {verify}");

        // A case-insensitive substring test: any reply that contains "SLAVE" confirms Slave mode,
        // whatever address it names.
        bool confirmed = SelectedMode == I2cMode.Master
            ? verify.Contains("MASTER", StringComparison.OrdinalIgnoreCase)
            : verify.Contains("SLAVE",  StringComparison.OrdinalIgnoreCase);

        if (!confirmed)
        {
            // Releases the pins claimed above, so other tabs can use them after an unconfirmed
            // start.
            _conflicts.ReleaseAll(TabName);
            Application.Current?.Dispatcher.Invoke(() =>
            {
                StatusText = $"I2C config not confirmed by firmware: {verify}";
                NotifyAllStates();
            });
            return;
        }

        Application.Current?.Dispatcher.Invoke(() =>
        {
            IsStarted = true;
            StatusText = SelectedMode == I2cMode.Master
                ? $"I2C Master — {(MasterSpeed == 1 ? "400 kHz" : "100 kHz")}"
                : $"I2C Slave — {SlaveAddressText}";
            NotifyAllStates();
        });

        // Polling starts only after IsStarted is true, because OnI2cSlavePollResponse ignores
        // replies while IsStarted is false.
        if (SelectedMode == I2cMode.Slave)
            StartSlavePoll();
        }
        catch (Exception ex)
        {
            _conflicts.ReleaseAll(TabName);
            AddSystemLog(I2cLogType.Error, ex.Message);
            StatusText = $"Error: {ex.Message}";
        }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    /// <summary>
    /// Pauses polling first, so no poll reply is handled during the disable. The pins are released
    /// and the UI reset even when CONF:I2C:DISABLE fails or there is no connection.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanStopExecute))]
    private async Task StopAsync()
    {
        try
        {
        StopSlavePoll();
        var conn = _currentConnection;
        if (conn != null)
        {
            AddSystemLog(I2cLogType.Tx, "CONF:I2C:DISABLE");
            try
            {
                var resp = await Task.Run(() => conn.Serial.SendCommand("CONF:I2C:DISABLE", 2000));
                AddSystemLog(I2cLogType.Rx, resp);
            }
            catch (Exception ex) { AddSystemLog(I2cLogType.Error, ex.Message); }
        }
        _conflicts.ReleaseAll(TabName);
        Application.Current?.Dispatcher.Invoke(() =>
        {
            IsStarted = false;
            ScanResults.Clear();
            ScanStatus = "";
            StatusText = conn != null ? $"{conn.Board.DisplayName} — I2C disabled" : "I2C stopped";
            NotifyAllStates();
        });
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    // ---- Master commands ----
    private async Task SendMasterSpeedAsync(int speed)
    {
        // Reached from OnMasterSpeedChanged only while Master mode is started, so a speed change
        // reconfigures the live bus. Errors are logged and IsStarted is left unchanged.
        var conn = _currentConnection;
        if (conn == null) return;
        try
        {
            var cmd = $"CONF:I2C:MASTER {speed}";
            AddSystemLog(I2cLogType.Tx, cmd);
            var resp = await Task.Run(() => conn.Serial.SendCommand(cmd, 2000));
            AddSystemLog(I2cLogType.Rx, resp);
            StatusText = $"I2C Master — {(speed == 1 ? "400 kHz" : "100 kHz")}";
        }
        catch (Exception ex) { AddSystemLog(I2cLogType.Error, ex.Message); }
    }

    private bool CanScanBus() => CanMasterOp;

    /// <summary>
    /// Sends I2C:SCAN? with a 10 s timeout. The reply is split on ';' and only tokens that start
    /// with 0x are kept, upper-cased; a blank reply or "[OK]" means nothing was found. For example,
    /// "0x48;0x3c;" yields 0X48 and 0X3C, which parse to 72 and 60.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScanBus))]
    private async Task ScanBusAsync()
    {
        try
        {
        var conn = _currentConnection;
        if (conn == null) return;

        // Setting IsScanning raises CanMasterOp and the ScanBus CanExecute, disabling master
        // operations until the finally block clears it, even after an error.
        IsScanning = true;
        ScanStatus = "Scanning…";
        ScanResults.Clear();

        const string cmd = "I2C:SCAN?";
        AddSystemLog(I2cLogType.Tx, cmd);

        try
        {
        string resp = await Task.Run(() => conn.Serial.SendCommand(cmd, 10_000));

        var found = new System.Collections.Generic.List<string>();
        if (!string.IsNullOrWhiteSpace(resp) && resp != "[OK]")
            foreach (var token in resp.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = token.Trim();
                if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                    found.Add(trimmed.ToUpperInvariant());
            }

        Application.Current?.Dispatcher.Invoke(() =>
        {
            ScanResults.Clear();
            // Each result is flagged when its address is already in Devices. A token whose hex
            // part fails to parse becomes address 0.
            var existingAddrs = new System.Collections.Generic.HashSet<int>(Devices.Select(d => d.Address));
            foreach (var h in found)
            {
                int.TryParse(h[2..], System.Globalization.NumberStyles.HexNumber, null, out int addr);
                ScanResults.Add(new ScanResultItem(addr, existingAddrs.Contains(addr)));
            }
            ScanStatus = found.Count > 0 ? $"Found {found.Count} device(s)" : "No devices found";
            AddSystemLog(I2cLogType.Rx, found.Count > 0 ? $"Found: {string.Join(", ", found)}" : "No devices found");
        });
        }
        catch (Exception ex) { ScanStatus = $"Error: {ex.Message}"; AddSystemLog(I2cLogType.Error, ex.Message); }
        finally { IsScanning = false; }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    // ---- Device management (Master) ----
    [RelayCommand]
    private void ShowAddDeviceForm()
    {
        // Each opening resets the form to the default address 0x48 and an empty label.
        NewDeviceAddressText = "0x48";
        NewDeviceLabelText   = "";
        IsAddingDevice       = true;
    }

    [RelayCommand]
    private void CancelAddDevice() => IsAddingDevice = false;

    [RelayCommand]
    private void AddDevice()
    {
        // Uses the same parse and 1–127 rule as the slave address. A duplicate leaves the list
        // unchanged and only sets the status; after an add, the matching scan row, if any, is
        // marked as added.
        if (!TryParseAddress(NewDeviceAddressText, out int addr) || addr < 1 || addr > 127)
        {
            StatusText = "Invalid address (1–127)";
            return;
        }
        if (Devices.Any(d => d.Address == addr))
        {
            StatusText = $"Device 0x{addr:X2} already in the list";
            return;
        }
        Devices.Add(new I2cSlaveDeviceViewModel(this, addr, NewDeviceLabelText, _maxWriteBytes, _maxReadBytes));
        UpdateScanResultAddedState(addr, added: true);
        IsAddingDevice = false;
    }

    [RelayCommand]
    private void AddDeviceFromScan(ScanResultItem? item)
    {
        // Does nothing for a null item, an item already marked, or an address added by other
        // means; the new device gets an empty label.
        if (item is null || item.IsAlreadyAdded) return;
        if (Devices.Any(d => d.Address == item.Address)) return;
        Devices.Add(new I2cSlaveDeviceViewModel(this, item.Address, "", _maxWriteBytes, _maxReadBytes));
        item.IsAlreadyAdded = true;
    }

    /// <summary>
    /// Also marks the scan row for the removed address as not added, so it can be added again from
    /// the scan list.
    /// </summary>
    public void RemoveDevice(I2cSlaveDeviceViewModel device)
    {
        Devices.Remove(device);
        UpdateScanResultAddedState(device.Address, added: false);
    }

    /// <summary>
    /// Only the first scan row with that address is updated.
    /// </summary>
    private void UpdateScanResultAddedState(int address, bool added)
    {
        var result = ScanResults.FirstOrDefault(r => r.Address == address);
        if (result is not null) result.IsAlreadyAdded = added;
    }

    // ---- Slave commands ----
    private bool CanClearBuffers() => IsConnected && IsStarted;

    /// <summary>
    /// Allowed in either mode once started, unlike the other slave commands, which need Slave mode.
    /// Uses a 500 ms timeout; any exception is swallowed and leaves AvailableBytesText as it was.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearBuffers))]
    private async Task ClearBuffersAsync()
    {
        try
        {
            var conn = _currentConnection;
            if (conn == null) return;
            bool cleared = false;
            try
            {
                AddSystemLog(I2cLogType.Tx, "I2C:CLEAR");
                var resp = await Task.Run(() => conn.Serial.SendCommand("I2C:CLEAR", 500));
                AddSystemLog(I2cLogType.Rx, resp);
                // An "[ERR]" reply, or none at all (timeout), means the buffer was not cleared.
                cleared = resp.Length > 0 && !resp.StartsWith("[ERR]");
            }
            catch { }
            // Shown as 0 only when the board accepted the clear.
            if (cleared) AvailableBytesText = "0";
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    private bool CanSlaveOpExecute() => CanSlaveOp;

    /// <summary>
    /// Changes the address while running. An "[ERR]" reply is turned into an exception, so it is
    /// logged as an error and the status keeps its old text.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSlaveOpExecute))]
    private async Task SetSlaveAddressAsync()
    {
        try
        {
            var conn = _currentConnection;
            if (conn == null) return;
            if (!TryParseAddress(SlaveAddressText, out int addr) || addr < 1 || addr > 127)
            {
                StatusText = "Invalid slave address (1–127)";
                return;
            }
            string cmd = $"CONF:I2C:SLAVE 0x{addr:X2}";
            AddSystemLog(I2cLogType.Tx, cmd);
            try
            {
                var resp = await Task.Run(() => conn.Serial.SendCommand(cmd, 2000));
                AddSystemLog(I2cLogType.Rx, resp);
                if (resp.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(resp);
                StatusText = $"I2C Slave — 0x{addr:X2}";
            }
            catch (Exception ex) { AddSystemLog(I2cLogType.Error, ex.Message); }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    /// <summary>
    /// Sends the parsed bytes as comma-separated two-digit hex; for example, the text "0x01 2,ff"
    /// becomes "I2C:LOADTX 01,02,FF".
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSlaveOpExecute))]
    private async Task LoadTxAsync()
    {
        try
        {
            var conn = _currentConnection;
            if (conn == null) return;
            // The limit check runs before parsing and uses the count from
            // RecalculateLoadTxByteCount, so malformed tokens do not count toward the limit.
            if (IsLoadTxOverLimit)
            {
                ShowLoadTxError($"Cannot load: {CurrentLoadTxByteCount} bytes exceeds limit of {_maxWriteBytes}.");
                return;
            }
            // Unlike the counter, parsing rejects the whole text if any single token is invalid.
            // Empty text parses to zero bytes and is refused as well.
            if (!TryParseHexBytes(TxDataText, out var bytes) || bytes.Length == 0)
            {
                StatusText = "Invalid TX data (use hex bytes: 0x01 0x02)";
                return;
            }
        string hexArgs = string.Join(",", bytes.Select(b => $"{b:X2}"));
        string cmd = $"I2C:LOADTX {hexArgs}";
        AddSystemLog(I2cLogType.Tx, cmd);
        try
        {
            var resp = await Task.Run(() => conn.Serial.SendCommand(cmd, 500));
            AddSystemLog(I2cLogType.Rx, resp);
            // A refused load comes back as "[ERR] ..." text and is thrown to the catch below.
            if (resp.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(resp);
            StatusText = "TX buffer loaded";
            // After 2 s the status is restored only if nothing else has replaced "TX buffer
            // loaded" in the meantime.
            _ = Task.Delay(2000).ContinueWith(_ => Application.Current?.Dispatcher.Invoke(() =>
            {
                if (StatusText == "TX buffer loaded")
                    StatusText = IsStarted ? $"I2C Slave — {SlaveAddressText}" : "";
            }));
        }
        catch (Exception ex) { AddSystemLog(I2cLogType.Error, ex.Message); }
        }
        catch (Exception ex) { CrashLogger.Handle(ex); }
    }

    /// <summary>
    /// Registers the scheduler job with a 50 ms interval and a 50 ms timeout. The hasData test
    /// treats a blank reply, an "[ERR]" reply or "0" as no data; for example, " 3 " trims to "3"
    /// and counts as data.
    /// </summary>
    private void StartSlavePoll()
    {
        _scheduler?.RegisterJob(
            "i2c-slave-poll", "I2C:AVAILABLE?",
            intervalMs: 50, timeoutMs: 50, OnI2cSlavePollResponse, waitForTerminator: true,
            hasData: r => {
                var t = r?.Trim();
                if (string.IsNullOrEmpty(t)) return false;
                if (t.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) return false;
                return t != "0";
            });
    }

    /// <summary>
    /// Only pauses the job; RebuildForBoard and ResetForBoardReset also remove it.
    /// </summary>
    private void StopSlavePoll()
    {
        _scheduler?.PauseJob("i2c-slave-poll");
    }

    /// <summary>
    /// Returns at once unless Slave mode is started on a live connection. Its serial calls are
    /// synchronous, and it changes bound text only through the dispatcher.
    /// </summary>
    private void OnI2cSlavePollResponse(string response)
    {
        var conn = _currentConnection;
        if (conn == null || SelectedMode != I2cMode.Slave || !IsStarted) return;
        // A positive count reads the bytes with I2C:RECEIVED?, logs them, then shows 0 because the
        // read consumes them. Otherwise the trimmed reply, such as "0", is shown as the available
        // count.
        if (int.TryParse(response.Trim(), out int available) && available > 0)
        {
            // Data received from master — read it
            string received = conn.Serial.SendCommand("I2C:RECEIVED?", 500);
            AddSystemLog(I2cLogType.Rx, $"Slave received: {received}");
            var bytes = ParseHexBytesFromFirmware(received);
            AddSlaveLog(I2cLogType.Rx, FormatBytesHex(bytes));
            Application.Current?.Dispatcher.BeginInvoke(() => AvailableBytesText = "0"); // reset: data consumed
        }
        else
        {
            Application.Current?.Dispatcher.BeginInvoke(() => AvailableBytesText = response.Trim());
        }

        // Poll TX buffer state: I2C:SENT? → "0" or "N"
        try
        {
            // Sent without a terminator and with logTxRx off. The request and reply are appended
            // to the serial log by hand, and I2C:LASTTX? is read, only when the sent count is
            // positive. Any error in this block is ignored.
            var sentResp = conn.Serial.SendCommandNoTerminator("I2C:SENT?", 500, logTxRx: false);
            if (int.TryParse(sentResp.Trim(), out int sent) && sent > 0)
            {
                Application.Current?.Dispatcher.BeginInvoke(() => TxSentCount = sent.ToString());
                conn.Serial.AppendLog("TX: I2C:SENT?");
                conn.Serial.AppendLog($"RX: {sentResp}");
                string lastTx = conn.Serial.SendCommandNoTerminator("I2C:LASTTX?", 500);
                AddSystemLog(I2cLogType.Tx, $"Slave sent: {lastTx}");
                var bytes = ParseHexBytesFromFirmware(lastTx);
                // For example, a count of 2 and a reply of "0xAB,0xCD" give "AB CD  (2 Bytes from
                // TX Buffer requested by master)".
                string formatted = bytes.Count == 0 ? "(empty)"
                    : string.Join(" ", bytes.Select(b => $"{b:X2}")) + $"  ({sent} Bytes from TX Buffer requested by master)";
                AddSlaveLog(I2cLogType.Tx, formatted);
            }
        }
        catch { }
    }

    // ---- Log commands ----
    [RelayCommand]
    private void ClearLog()
    {
        // Clears the system log and debug text only; the device logs and the slave log are kept.
        TransactionLog.Clear();
        DebugLogText = "";
    }

    [RelayCommand]
    private void ClearSlaveLog() => SlaveLog.Clear();

    /// <summary>
    /// Merges every device's log into one CSV ordered by CreatedAt, after '#' header lines for
    /// board, port, firmware, speed and devices. Direction is W for Tx, R for Rx and E for anything
    /// else. A device is named by its label, or by its hex address when the label is blank.
    /// </summary>
    [RelayCommand]
    private void ExportMasterLog()
    {
        var conn      = _currentConnection;
        var boardName = conn?.Board.DisplayName.Replace(" ", "_") ?? "Board";
        var dialog    = new SaveFileDialog
        {
            FileName   = $"I2C_Master_Log_{boardName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            DefaultExt = ".csv",
            Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        // Collect entries from all device logs, sorted by CreatedAt
        var allEntries = new System.Collections.Generic.List<(I2cDeviceLogEntry entry, I2cSlaveDeviceViewModel device)>();
        foreach (var device in Devices)
            foreach (var entry in device.DeviceLog)
                allEntries.Add((entry, device));
        // List.Sort is not a stable sort, so entries with equal CreatedAt values may come out in
        // either order.
        allEntries.Sort((a, b) => a.entry.CreatedAt.CompareTo(b.entry.CreatedAt));

        var sep  = MasterExportSeparator?.Separator ?? ';';
        var sepS = sep.ToString();
        var speedLabel = MasterSpeed == 1 ? "400 kHz" : "100 kHz";

        var sb = new StringBuilder();
        sb.AppendLine("# SolviLia I2C Master Log Export");
        sb.AppendLine($"# Board: {conn?.Board.DisplayName ?? "—"}");
        sb.AppendLine($"# COM Port: {conn?.Serial.PortName ?? "—"}");
        sb.AppendLine($"# Firmware: {conn?.FirmwareVersion ?? "—"}");
        sb.AppendLine("# Mode: Master");
        sb.AppendLine($"# Speed: {speedLabel}");
        sb.AppendLine($"# Export Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"# Devices ({Devices.Count}):");
        foreach (var dev in Devices)
        {
            var labelPart = string.IsNullOrWhiteSpace(dev.Label) ? "" : $" — {dev.Label}";
            sb.AppendLine($"#   {dev.AddressHex}{labelPart}");
        }
        sb.AppendLine($"# Total Transactions: {allEntries.Count}");
        sb.AppendLine("#");
        sb.AppendLine($"Timestamp{sepS}Device{sepS}Address{sepS}Direction{sepS}Data");

        foreach (var (entry, device) in allEntries)
        {
            var dir       = entry.Type switch { I2cLogType.Tx => "W", I2cLogType.Rx => "R", _ => "E" };
            // Square brackets around the stored timestamp are trimmed, and a leading "0x " is
            // removed from the data so the column holds bare hex.
            var timestamp = entry.Timestamp.Trim('[', ']');
            var identity  = string.IsNullOrWhiteSpace(device.Label) ? device.AddressHex : device.Label;
            var data      = entry.DataText.StartsWith("0x ", StringComparison.Ordinal) ? entry.DataText[3..] : entry.DataText;
            sb.AppendLine($"{timestamp}{sepS}{identity}{sepS}{device.AddressHex}{sepS}{dir}{sepS}{data}");
        }

        try
        {
            // Encoding.UTF8 makes WriteAllText emit a byte-order mark. A write error is shown in
            // the status bar rather than thrown.
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            StatusText = $"Master log exported — {allEntries.Count} entries";
        }
        catch (Exception ex) { StatusText = $"Export failed: {ex.Message}"; }
    }

    /// <summary>
    /// Evaluated again on every SlaveLog change through the hook set in the constructor.
    /// </summary>
    private bool CanExportSlaveLog() => SlaveLog.Count > 0;

    /// <summary>
    /// Same layout as the master export, but taken from SlaveLog alone in collection order, with
    /// the slave address text in the header and no device columns.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExportSlaveLog))]
    private void ExportSlaveLog()
    {
        var conn      = _currentConnection;
        var boardName = conn?.Board.DisplayName.Replace(" ", "_") ?? "Board";
        var dialog    = new SaveFileDialog
        {
            FileName   = $"I2C_Slave_Log_{boardName}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            DefaultExt = ".csv",
            Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog() != true) return;

        var sep  = SlaveExportSeparator?.Separator ?? ';';
        var sepS = sep.ToString();

        var sb = new StringBuilder();
        sb.AppendLine("# SolviLia I2C Slave Log Export");
        sb.AppendLine($"# Board: {conn?.Board.DisplayName ?? "—"}");
        sb.AppendLine($"# COM Port: {conn?.Serial.PortName ?? "—"}");
        sb.AppendLine($"# Firmware: {conn?.FirmwareVersion ?? "—"}");
        sb.AppendLine("# Mode: Slave");
        sb.AppendLine($"# Slave Address: {SlaveAddressText}");
        sb.AppendLine($"# Export Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"# Total Transactions: {SlaveLog.Count}");
        sb.AppendLine("#");
        sb.AppendLine($"Timestamp{sepS}Direction{sepS}Data");

        foreach (var entry in SlaveLog)
        {
            var dir       = entry.Type switch { I2cLogType.Tx => "W", I2cLogType.Rx => "R", _ => "E" };
            var timestamp = entry.Timestamp.Trim('[', ']');
            var data      = entry.DataText.StartsWith("0x ", StringComparison.Ordinal) ? entry.DataText[3..] : entry.DataText;
            sb.AppendLine($"{timestamp}{sepS}{dir}{sepS}{data}");
        }

        try
        {
            File.WriteAllText(dialog.FileName, sb.ToString(), Encoding.UTF8);
            StatusText = $"Slave log exported — {SlaveLog.Count} entries";
        }
        catch (Exception ex) { StatusText = $"Export failed: {ex.Message}"; }
    }

    // ---- Helpers ----
    internal void AddSystemLog(I2cLogType type, string message)
    {
        // Runs synchronously on the dispatcher, so worker tasks and the poll callback can call it.
        // When Application.Current is null it does nothing.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            TransactionLog.Add(new I2cLogEntry(type, message));
            // Keep the last 300 lines (oldest removed first).
            while (TransactionLog.Count > 300) TransactionLog.RemoveAt(0);

            // Each debug line is prefixed with the local time to the millisecond, for example
            // "[14:03:07.125] I2C:SCAN?".
            var ts   = DateTime.Now.ToString("HH:mm:ss.fff");
            var line = $"[{ts}] {message}";
            DebugLogText = string.IsNullOrEmpty(DebugLogText)
                ? line
                : DebugLogText + Environment.NewLine + line;
        });
    }

    /// <summary>
    /// Unlike the connection reset, this goes through SelectedMode's setter and keeps all logs; no
    /// disable command is sent to the board.
    /// </summary>
    internal void ResetForBoardReset()
    {
        StopSlavePoll();
        _scheduler?.RemoveJob("i2c-slave-poll");
        _conflicts.ReleaseAll(TabName);
        Devices.Clear();
        IsAddingDevice = false;
        ScanResults.Clear();
        ScanStatus = "";
        IsStarted     = false;
        SelectedMode  = I2cMode.Disabled;
        StatusText    = "Reset";
        NotifyAllStates();
    }

    internal BoardConnection? CurrentConnection => _currentConnection;

    /// <summary>
    /// Central refresh for values computed from the connection, which raise no change events of
    /// their own, plus each command's CanExecute and each device's commands.
    /// </summary>
    private void NotifyAllStates()
    {
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanStop));
        OnPropertyChanged(nameof(CanChangeMode));
        OnPropertyChanged(nameof(CanMasterOp));
        OnPropertyChanged(nameof(CanSlaveOp));
        OnPropertyChanged(nameof(CanAddDevice));
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(I2cSlaveRxWarning));
        OnPropertyChanged(nameof(HasI2cSlaveRxWarning));
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        ScanBusCommand.NotifyCanExecuteChanged();
        SetSlaveAddressCommand.NotifyCanExecuteChanged();
        LoadTxCommand.NotifyCanExecuteChanged();
        ClearBuffersCommand.NotifyCanExecuteChanged();
        ExportSlaveLogCommand.NotifyCanExecuteChanged();
        foreach (var d in Devices) d.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The Can* property notifications come from the attributes on _isStarted; this hook refreshes
    /// the commands and the device command states.
    /// </summary>
    partial void OnIsStartedChanged(bool value)
    {
        StartCommand.NotifyCanExecuteChanged();
        StopCommand.NotifyCanExecuteChanged();
        ScanBusCommand.NotifyCanExecuteChanged();
        SetSlaveAddressCommand.NotifyCanExecuteChanged();
        LoadTxCommand.NotifyCanExecuteChanged();
        ClearBuffersCommand.NotifyCanExecuteChanged();
        ExportSlaveLogCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(CanAddDevice));
        foreach (var d in Devices) d.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Also runs when ApplyInitialConfig sets the speed, but IsStarted is false then, so nothing is
    /// sent.
    /// </summary>
    partial void OnMasterSpeedChanged(int value)
    {
        if (IsStarted && SelectedMode == I2cMode.Master && _currentConnection != null)
            _ = SendMasterSpeedAsync(value);
    }

    partial void OnIsScanningChanged(bool value) => ScanBusCommand.NotifyCanExecuteChanged();

    partial void OnTxDataTextChanged(string value) => RecalculateLoadTxByteCount();

    /// <summary>
    /// Same dispatcher pattern as AddSystemLog, with the slave log capped at 200 entries and the
    /// oldest removed first.
    /// </summary>
    private void AddSlaveLog(I2cLogType type, string message)
    {
        Application.Current?.Dispatcher.Invoke(() =>
        {
            SlaveLog.Add(new I2cDeviceLogEntry(type, message));
            while (SlaveLog.Count > 200) SlaveLog.RemoveAt(0);
        });
    }

    /// <summary>
    /// Keeps only the tokens that parse as one hex byte; for example, "0x01, 0xZZ,7" yields 01 and
    /// 07. A blank reply or "[OK]" gives an empty list.
    /// </summary>
    private static System.Collections.Generic.List<byte> ParseHexBytesFromFirmware(string hexResponse)
    {
        // Firmware format: "0x01,0x02,0x03" or "[OK]"
        if (string.IsNullOrWhiteSpace(hexResponse) || hexResponse.Trim() == "[OK]")
            return [];
        var parts = hexResponse.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var bytes = new System.Collections.Generic.List<byte>();
        foreach (var p in parts)
        {
            var t = p.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
            if (byte.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out byte b))
                bytes.Add(b);
        }
        return bytes;
    }

    /// <summary>
    /// Produces text such as "0x 01 0A"; the exports strip the "0x " prefix again.
    /// </summary>
    private static string FormatBytesHex(System.Collections.Generic.List<byte> bytes)
    {
        if (bytes.Count == 0) return "(empty)";
        return "0x " + string.Join(" ", bytes.Select(b => $"{b:X2}"));
    }

    /// <summary>
    /// Labels the first I2C pin SDA and the second SCL, the same order I2cPinInfo falls back to.
    /// </summary>
    private static string GetPinDisplayName(BoardDefinition board, int pinNumber)
    {
        var name = board.GetPinDisplayName(pinNumber);
        var pins = board.I2cPins;
        if (pins.Length >= 1 && pinNumber == pins[0]) return $"{name} (SDA)";
        if (pins.Length >= 2 && pinNumber == pins[1]) return $"{name} (SCL)";
        return name;
    }

    /// <summary>
    /// Text starting with 0x is read as hex and anything else as decimal, so "0x48" and "72" both
    /// give 72. Callers apply the range check.
    /// </summary>
    private static bool TryParseAddress(string s, out int address)
    {
        s = s.Trim();
        if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return int.TryParse(s[2..], System.Globalization.NumberStyles.HexNumber, null, out address);
        return int.TryParse(s, out address);
    }

    /// <summary>
    /// Stricter than the byte counter: the first bad token fails the whole parse and returns an
    /// empty array, while blank input succeeds with zero bytes.
    /// </summary>
    private static bool TryParseHexBytes(string s, out byte[] bytes)
    {
        if (string.IsNullOrWhiteSpace(s)) { bytes = []; return true; }
        var parts = s.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries);
        var list = new System.Collections.Generic.List<byte>();
        foreach (var p in parts)
        {
            var t = p.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
            if (!byte.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out byte b))
            { bytes = []; return false; }
            list.Add(b);
        }
        bytes = list.ToArray();
        return true;
    }
}
