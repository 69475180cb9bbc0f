using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Licensing;
using SolviLia.Models;
using SolviLia.Services;
using SolviLia.Views;

namespace SolviLia.ViewModels;

public partial class BoardCardViewModel : ObservableObject
{
    private readonly BoardsPanelViewModel _parent;
    private readonly BoardManager _boardManager = BoardManager.Instance;

    public int BoardIndex { get; }

    public string StoredPortName => _storedPortName;

    /// <summary>
    /// The 0.001 tolerance makes rounding noise such as 4.9999999 count as equal to the default.
    /// </summary>
    public bool IsVrefModified =>
        Connection != null
        && Math.Abs(Vref - Connection.Board.VrefDefault) > 0.001;

    // --- Observable properties ---

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private string _label;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsConnected))]
    [NotifyPropertyChangedFor(nameof(IsActive))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(FirmwareText))]
    [NotifyPropertyChangedFor(nameof(BoardTypeText))]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(CanDisconnect))]
    [NotifyPropertyChangedFor(nameof(CanChangePort))]
    [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
    [NotifyCanExecuteChangedFor(nameof(OpenBoardInfoCommand))]
    private BoardConnection? _connection;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(CanDisconnect))]
    [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
    private bool _isConnecting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LastConnectedText))]
    private DateTime? _lastConnected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(BoardTypeText))]
    private PortInfo? _selectedPort;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanConnect))]
    [NotifyPropertyChangedFor(nameof(CanDisconnect))]
    [NotifyPropertyChangedFor(nameof(CanRemove))]
    [NotifyPropertyChangedFor(nameof(CanChangePort))]
    [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
    [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
    private bool _isRestarting;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _restartFailed;

    /// <summary>
    /// Original port name and board ID saved when a restart begins.
    /// </summary>
    private string? _restartOriginalPortName;
    private string? _restartOriginalBoardId;

    /// <summary>
    /// Delay after sending *RST before disconnecting. AVR boards (Mega, Mini Pro,
    /// Nano) need ~2 seconds for the chip to reset. Native USB boards (Micro,
    /// Leonardo) need ~15 seconds because the CDC endpoint isn't ready until the
    /// USB stack re-enumerates after the reset.
    /// </summary>
    private const int RestartSettleMsAvr = 2000;
    private const int RestartSettleMsNativeUsb = 15000;

    /// <summary>
    /// After port settle, give the OS extra time to finish USB enumeration.
    /// Retry port scan several times before giving up.
    /// </summary>
    private const int RestartPollAttempts = 3;
    /// <summary>
    /// Each retry scans once, then waits 1500 ms before the next scan.
    /// </summary>
    private const int RestartPollIntervalMs = 1500;

    [ObservableProperty]
    private bool _showVrefWarning;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SetVrefCommand))]
    private bool _isVrefPendingSet;

    private bool _vrefWarningAcknowledged;
    /// <summary>
    /// This holds the removed connection until the next successful connect.
    /// </summary>
    private BoardConnection? _lastKnownConnection;
    private BoardInfoWindow? _boardInfoWindow;

    // --- Port dropdown ---

    public ObservableCollection<PortInfo> AvailablePorts { get; } = [];

    // --- Stored values (persisted between board presence) ---

    private string _storedBoardId = "uno";
    private string _storedPortName = "";

    private DioConfig _dioConfig = new();
    private AnalogConfig _analogConfig = new();
    private PwmConfig _pwmConfig = new();
    private SquareWaveConfig _squareWaveConfig = new();
    private DaqConfig _daqConfig = new();
    private SpiConfig _spiConfig = new();
    private I2cConfig _i2cConfig = new();
    private UartConfig _uartConfig = new();

    // Vref: user-facing value in volts. When connected, mirrors the firmware's VREF.
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsVrefModified))]
    private double _vref = 5.0;

    // Last known VREF, kept while disconnected
    private double _storedVref = 5.0;

    // --- Construction ---

    public BoardCardViewModel(BoardsPanelViewModel parent, int boardIndex, BoardConfig? config = null)
    {
        _parent = parent;
        BoardIndex = boardIndex;

        _label = config?.Label ?? $"Board {boardIndex}";
        _storedBoardId = config?.BoardId ?? "uno";
        _storedPortName = config?.PortName ?? "";
        _lastConnected = config?.LastConnected;

        _dioConfig = config?.Dio ?? new DioConfig();
        _analogConfig = config?.Analog ?? new AnalogConfig();
        _pwmConfig = config?.Pwm ?? new PwmConfig();
        _squareWaveConfig = config?.SquareWave ?? new SquareWaveConfig();
        _daqConfig = config?.Daq ?? new DaqConfig();
        _spiConfig = config?.Spi ?? new SpiConfig();
        _i2cConfig = config?.I2c ?? new I2cConfig();
        _uartConfig = config?.Uart ?? new UartConfig();
        _storedVref = config?.Vref ?? 5.0;

        // These subscriptions are undone in Cleanup.
        _boardManager.Connections.CollectionChanged += OnConnectionsChanged;
        _boardManager.PropertyChanged += OnBoardManagerPropertyChanged;

        // The constructor cannot await, so the first scan runs fire-and-forget.
        _ = RefreshPortsAsync(_storedPortName);
    }

    // --- Property change handlers ---

    partial void OnLabelChanged(string value)
    {
        // Any label edit saves the whole panel config.
        _parent.SaveConfig();
    }

    partial void OnConnectionChanged(BoardConnection? oldValue, BoardConnection? newValue)
    {
        if (newValue is not null)
        {
            // A new connection clears a previous restart failure from StatusText.
            RestartFailed = false;
            return;
        }

        // Keep the last VREF in memory and show the default while disconnected.
        if (oldValue is not null && !IsRestarting)
        {
            // This is skipped while restarting, so Vref, the pending flag and the warning state
            // survive the disconnect and reconnect of an SPI restart.
            _storedVref = Vref;
            // Writing the backing field skips the generated setter, so Vref and IsVrefModified are
            // raised by hand.
            _vref = 5.0;
            OnPropertyChanged(nameof(Vref));
            OnPropertyChanged(nameof(IsVrefModified));
            ShowVrefWarning = false;
            _vrefWarningAcknowledged = false;
            IsVrefPendingSet = false;
        }
    }

    partial void OnIsConnectingChanged(bool value)
    {
        // The parent recomputes its connecting lock and notifies the other cards through
        // OnParentLockChanged.
        _parent.OnBoardConnectingChanged();
    }

    partial void OnSelectedPortChanged(PortInfo? value)
    {
        // A null selection, as after an empty scan, leaves the stored port name and board ID
        // untouched.
        if (value is not null)
        {
            _storedPortName = value.PortName;
            // The stored board ID changes only when a board was detected on the port.
            if (value.DetectedBoard is not null)
                _storedBoardId = value.DetectedBoard.Id;
        }
        OnPropertyChanged(nameof(BoardTypeText));
        _parent.SaveConfig();
    }

    partial void OnVrefChanged(double value)
    {
        OnPropertyChanged(nameof(IsVrefModified));
    }

    private void OnConnectionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove
            && Connection is not null)
        {
            foreach (var item in e.OldItems ?? Array.Empty<object>())
            {
                // Reference comparison means only this card's own connection clears it. The
                // removed connection is kept so ToConfig and HandleSpiRestartAsync can still read
                // its state and board.
                if (item is BoardConnection removed && removed == Connection)
                {
                    _lastKnownConnection = removed;
                    // Clear the card's Connection; IsActive/StatusText fire via
                    // the NotifyPropertyChangedFor attributes.
                    Connection = null;
                }
            }
        }
        // This is raised on every collection change because CanConnect depends on which ports
        // other boards' connections hold.
        OnPropertyChanged(nameof(CanConnect));
    }

    private bool IsSelectedPortInUseByAnotherBoard()
    {
        if (SelectedPort is null) return false;
        var thisPort = SelectedPort.PortName;
        foreach (var conn in _boardManager.Connections)
        {
            // The card's own connection is skipped so a connected card does not block on its own
            // port.
            if (conn == Connection) continue;
            // The comparison ignores case, so "COM3" and "com3" count as the same port.
            if (string.Equals(conn.Serial.PortName, thisPort, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private void OnBoardManagerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(BoardManager.ActiveConnection))
            OnPropertyChanged(nameof(IsActive));
    }

    // --- Vref commands ---

    [RelayCommand]
    private void IncrementVref()
    {
        // This clamps to 5.0 and rounds to tenths so repeated binary additions don't drift. For
        // example, 4.8 + 0.1 = 4.8999… rounds to 4.9, and 5.0 + 0.1 clamps to 5.0.
        Vref = Math.Round(Math.Min(Vref + 0.1, 5.0), 1);
        IsVrefPendingSet = true;
    }

    [RelayCommand]
    private void DecrementVref()
    {
        // The lower bound is 0.1, so 0.1 − 0.1 stays at 0.1 and never reaches zero.
        Vref = Math.Round(Math.Max(Vref - 0.1, 0.1), 1);
        IsVrefPendingSet = true;
    }

    [RelayCommand(CanExecute = nameof(IsVrefPendingSet))]
    private async Task SetVrefAsync()
    {
        var conn = Connection;
        if (conn is null)
        {
            // VREF is pending but the board is not connected — nothing to send.
            // In-memory state was already updated by Increment/Decrement.
            return;
        }

        try
        {
            var response = await Task.Run(() =>
                conn.Serial.SendCommand(
                    $"CONF:ANALOG:VREF {Vref:F1}", 1000, suppressError: true));

            // Only an "[ERR]" prefix counts as a rejection. The flag stays set so SetVref stays
            // enabled for a retry.
            if (response.StartsWith("[ERR]"))
            {
                // Firmware rejected but we've updated state locally; keep pending
                // so the user retries.
                return;
            }

            // Analog and DAQ pick up the new value only after the firmware accepted it.
            IsVrefPendingSet = false;
            conn.Analog.UpdateVref(Vref);
            conn.Daq.UpdateVref(Vref);

            // The 0.001 tolerance absorbs floating-point error. The warning needs a value below
            // the default, a board warning text, and no acknowledgement since the last connect or
            // disconnect.
            bool shouldShow = Vref < conn.Board.VrefDefault - 0.001
                && !string.IsNullOrEmpty(conn.Board.VrefWarning)
                && !_vrefWarningAcknowledged;
            if (shouldShow)
                ShowVrefWarning = true;
            else
                ShowVrefWarning = false;
        }
        catch
        {
            // Ignore serial errors.
        }
    }

    [RelayCommand]
    private void AcknowledgeVrefWarning()
    {
        ShowVrefWarning = false;
        _vrefWarningAcknowledged = true;
    }

    // --- Connect ---

    [RelayCommand]
    private async Task ConnectAsync()
    {
        // ConnectCommand has no CanExecute, so these checks repeat part of CanConnect.
        // IsRestarting is deliberately not checked, so the restart path can call in.
        if (SelectedPort is null || IsConnecting || IsConnected) return;

        // Defense-in-depth: a stale selection could point at a port another
        // board already owns. Bail out rather than opening a duplicate.
        if (IsSelectedPortInUseByAnotherBoard()) return;

        if (LicenseService.Status == LicenseStatus.Expired)
        {
            ShowTrialExpiredDialog();
            return;
        }

        // Setting this also notifies the parent, which blocks Connect on all cards until the
        // finally block.
        IsConnecting = true;
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // The port name is captured once. Later selection changes don't affect this attempt,
            // and the SPI restart callback reconnects to this name.
            var portName = SelectedPort!.PortName;
            var boardDef = SelectedPort!.DetectedBoard
                           ?? BoardDefinitionService.Instance.GetByIdOrDefault(_storedBoardId);

            // Restore all panel states from the stored config before panels are created.
            var initialDioState = ConfigService.RestoreDioPanelState(_dioConfig, boardDef);
            var initialAnalogState = ConfigService.RestoreAnalogPanelState(_analogConfig, boardDef);
            var initialPwmState = ConfigService.RestorePwmPanelState(_pwmConfig, boardDef);
            var initialSquareWaveState = ConfigService.RestoreSquareWavePanelState(_squareWaveConfig, boardDef);
            var initialDaqState = ConfigService.RestoreDaqPanelState(_daqConfig);
            var initialSpiState = ConfigService.RestoreSpiPanelState(_spiConfig);
            var spiReconnectCallback = (Func<Task>)(() => HandleSpiRestartAsync(portName));
            // The SPI panel calls this from outside the UI thread, and IsRestarting drives bound
            // properties.
            var spiSetRestartingCallback = (Action<bool>)((restarting) =>
                Application.Current?.Dispatcher.Invoke(() => IsRestarting = restarting));

            // Run connect + verify off the UI thread.
            var conn = await Task.Run(() =>
                _boardManager.Connect(portName, boardDef, initialDioState, initialAnalogState, initialPwmState,
                    initialDaqState, initialSquareWaveState, initialSpiState, spiReconnectCallback, spiSetRestartingCallback, _uartConfig));

            if (conn is not null)
            {
                // I2C: apply configuration (after Connect succeeded).
                // Only apply if config has been modified from default (Disabled with no devices).
                if (_i2cConfig.Mode != "Disabled" || _i2cConfig.Devices.Count > 0)
                    conn.I2c.ApplyInitialConfig(_i2cConfig);

                // Clearing this makes ToConfig capture from the live connection.
                _lastKnownConnection = null;
                Connection = conn;
                LastConnected = DateTime.Now;

                // Seed VREF.
                // If the user has already configured a non-default VREF, restore it.
                // Otherwise use the board default.
                double boardDefault = conn.Board.VrefDefault;
                // A stored value that differs from the board default wins. For example, stored 5.0
                // with default 3.3 restores 5.0, while stored 3.3 with default 3.3 gives 3.3.
                double restoredVref = Math.Abs(_storedVref - boardDefault) > 0.001
                    ? _storedVref
                    : boardDefault;

                _vref = restoredVref;
                OnPropertyChanged(nameof(Vref));
                OnPropertyChanged(nameof(IsVrefModified));
                _vrefWarningAcknowledged = false;
                ShowVrefWarning = false;

                // SetVref will show the warning if conditions require it.
                IsVrefPendingSet = true;
                // The value is always pushed to the firmware after connecting, even when it equals
                // the default.
                await SetVrefAsync();

                _parent.SaveConfig();
            }
        }
        catch
        {
            // Don't crash the card on connection errors.
        }
        finally
        {
            // This runs even on failure. A null result or an exception just leaves the card
            // disconnected with no message.
            IsConnecting = false;
            Mouse.OverrideCursor = null;
        }
    }

    #region Disconnect

    [RelayCommand]
    private void Disconnect()
    {
        if (Connection is null) return;
        // Connection is cleared by OnConnectionsChanged when the manager removes it, not here.
        _boardManager.Disconnect(Connection);
    }

    [RelayCommand]
    private async Task ResetBoardAsync()
    {
        var conn = Connection;
        if (conn is null) return;

        var dialog = new ResetConfirmationDialog
        {
            Owner = Application.Current.MainWindow,
        };
        var confirmed = dialog.ShowDialog();
        if (confirmed != true) return;

        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // The reply is ignored. The wait below covers the reset.
            await Task.Run(() =>
                conn.Serial.SendCommand("*RST", RestartSettleMsAvr, suppressError: true));

            // Reset frees every pin owner. Only the SCPI UART pins and the I2C pins are reclaimed
            // below.
            PinConflictService.Instance.ReleaseAll("Digital I/O");
            PinConflictService.Instance.ReleaseAll("PWM");
            PinConflictService.Instance.ReleaseAll("Square Wave");
            PinConflictService.Instance.ReleaseAll("SPI");
            PinConflictService.Instance.ReleaseAll("I2C");
            PinConflictService.Instance.ReleaseAll("UART0 (SCPI)");
            PinConflictService.Instance.ReleaseAll("UART1");
            PinConflictService.Instance.ReleaseAll("UART2");
            PinConflictService.Instance.ReleaseAll("UART3");

            // The scheduler is paused before the runtimes are reset under it.
            conn.Scheduler.PauseAll();
            conn.Daq.ResetForBoardReset();
            conn.Dio.ResetForBoardReset();
            conn.Analog.ResetForBoardReset();
            conn.Pwm.ResetForBoardReset();
            conn.SquareWave.ResetForBoardReset();
            conn.Spi.ResetForBoardReset();
            conn.I2c.ResetForBoardReset();
            conn.Uart.ResetForBoardReset();

            // Firmware commands only follow once the board has had the AVR settle time after *RST.
            await Task.Delay(RestartSettleMsAvr);

            // Re-enable debug mode (reset by firmware)
            await Task.Run(() =>
                conn.Serial.SendCommand("DEBUG:ON", 1000, suppressError: true));

            // Query the SPI config and apply it after the reset.
            var spiConfigResponse = await Task.Run(() =>
                conn.Serial.SendCommand("CONF:SPI:GET?", RestartSettleMsAvr, suppressError: true));
            conn.Spi.ApplyEepromAfterReset(spiConfigResponse);

            conn.Uart.ClaimScpiPins(conn.Board);

            // The TryClaim result is not checked.
            foreach (int i2cPin in conn.Board.I2cPins)
            {
                PinConflictService.Instance.TryClaim(i2cPin, "I2C");
            }

            // After a reset Vref goes to the board default, not the stored value. An earlier
            // warning acknowledgement stays in force.
            double boardDefault = conn.Board.VrefDefault;
            _vref = boardDefault;
            OnPropertyChanged(nameof(Vref));
            OnPropertyChanged(nameof(IsVrefModified));
            ShowVrefWarning = false;

            // SetVref will show the warning if conditions require it.
            IsVrefPendingSet = true;
            await SetVrefAsync();
        }
        catch { }
        finally { Mouse.OverrideCursor = null; }
    }

    #endregion

    private void ShowTrialExpiredDialog()
    {
        TrialExpiredDialog.ShowIfExpired();
    }

    /// <summary>
    /// Callback from SpiPanelViewModel when a pin change requires board restart.
    /// Disconnects, waits for board to settle, rescans ports, reconnects.
    /// </summary>
    private async Task HandleSpiRestartAsync(string portName)
    {
        // The SPI panel may have dropped the connection already, so this falls back to the last
        // known connection, then to the stored board ID.
        var boardDef = Connection?.Board
                       ?? _lastKnownConnection?.Board
                       ?? BoardDefinitionService.Instance.GetByIdOrDefault(_storedBoardId);
        string originalBoardId = boardDef.Id;
        // The settle time depends on the board type, 2000 ms for AVR or 15000 ms for native USB.
        int restartSettleMs = boardDef.IsNativeUsb ? RestartSettleMsNativeUsb : RestartSettleMsAvr;

        // The callback may arrive off the UI thread, so state changes are marshalled. IsRestarting
        // is set before Disconnect so that OnConnectionChanged keeps Vref and RefreshPortsAsync
        // uses the restart selection rules.
        Application.Current?.Dispatcher.Invoke(() =>
        {
            RestartFailed = false;
            IsRestarting = true;
            _restartOriginalPortName = portName;
            _restartOriginalBoardId = originalBoardId;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;

            // Disconnect from the current connection (SPI panel already sent RESET).
            if (Connection is not null)
                _boardManager.Disconnect(Connection);
        });

        try
        {
            // Wait for the board to settle.
            await Task.Delay(restartSettleMs);

            // Rescan ports with a few retries — on Windows the port may take
            // extra time to reappear after USB re-enumeration.
            for (var attempt = 0; attempt < RestartPollAttempts; attempt++)
            {
                // Worst case for a native USB board is 15000 + 2 × 1500 = 18000 ms of waiting,
                // plus three scan times.
                await RefreshPortsAsync(portName);
                if (SelectedPort is not null)
                    break;
                // No delay follows the last attempt.
                if (attempt < RestartPollAttempts - 1)
                    await Task.Delay(RestartPollIntervalMs);
            }

            // Reconnect.
            await ConnectAsync();
        }
        finally
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Success is judged only by whether a connection now exists. RestartFailed stays
                // set until the next connection clears it.
                var reconnected = Connection is not null;
                IsRestarting = false;
                _restartOriginalPortName = null;
                _restartOriginalBoardId = null;
                Mouse.OverrideCursor = null;

                if (!reconnected)
                    RestartFailed = true;
            });
        }
    }

    // --- Remove card ---

    [RelayCommand]
    private async Task RemoveAsync()
    {
        try
        {
            // Exceptions are logged here because nothing awaits the command's task.
            await _parent.RemoveBoardAsync(this);
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
        }
    }

    // --- Make active when clicking the card ---

    [RelayCommand]
    private void MakeActive()
    {
        // Only a connected card can become the active one.
        if (IsConnected && Connection is not null)
            _boardManager.ActiveConnection = Connection;
    }

    #region Board Info

    [RelayCommand(CanExecute = nameof(CanOpenBoardInfo))]
    private void OpenBoardInfo()
    {
        // Only one info window per card is allowed, and a second open request brings the existing
        // one forward.
        if (_boardInfoWindow is not null)
        {
            _boardInfoWindow.Activate();
            return;
        }

        var conn = Connection;
        if (conn is null) return;

        var vm = new BoardInfoViewModel(conn, this);
        _boardInfoWindow = new BoardInfoWindow(vm);
        _boardInfoWindow.Closed += (_, _) =>
        {
            // Dropping the reference lets the next open create a fresh window.
            _boardInfoWindow = null;
        };
        _boardInfoWindow.Show();
    }

    /// <summary>
    /// This is re-evaluated whenever Connection changes, through NotifyCanExecuteChangedFor.
    /// </summary>
    private bool CanOpenBoardInfo() => IsConnected;

    #endregion

    #region Port Picker Refresh

    [RelayCommand]
    private async Task RefreshPortsForCardAsync()
    {
        try
        {
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // The current selection is preferred, then the stored name.
                await RefreshPortsAsync(SelectedPort?.PortName ?? _storedPortName);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex);
        }
    }

    #endregion

    // --- Port scanning ---

    private async Task RefreshPortsAsync(string? preferPortName)
    {
        // The scan runs on the thread pool, and the collection is updated on the UI thread.
        var ports = await Task.Run(SerialService.ScanPorts);

        Application.Current?.Dispatcher.Invoke(() =>
        {
            AvailablePorts.Clear();
            // Ports already owned by other session boards.
            var ownedByOtherBoards = _boardManager.Connections
                .Where(c => c != Connection)
                .Select(c => c.Serial.PortName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var p in ports)
            {
                // During restart, exclude ports owned by other boards so the
                // card always picks its own port (matching by board ID + name).
                if (IsRestarting && ownedByOtherBoards.Contains(p.PortName))
                    continue;
                AvailablePorts.Add(p);
            }

            // Reselect during a board restart: pick the card's own port by name,
            // fall back to board-ID match, but never steal another board's port.
            if (IsRestarting)
            {
                SelectedPort = ChoosePortDuringRestart(preferPortName, ownedByOtherBoards);
                return;
            }

            // Reselect saved port after scan; else auto-select first Arduino port.
            if (preferPortName is not null)
                SelectedPort = AvailablePorts.FirstOrDefault(p => p.PortName == preferPortName);

            // The preferred port is kept if found, else the first Arduino port is taken. With
            // none, the selection stays null.
            SelectedPort ??= AvailablePorts.FirstOrDefault(p => p.IsArduino);
        });
    }

    /// <summary>
    /// Pick the best port for a restarting card.
    /// Priority: exact name match → board ID match (unambiguous) → null.
    /// Never steals a port owned by another session board.
    /// </summary>
    private PortInfo? ChoosePortDuringRestart(string? preferPortName, HashSet<string> otherOwnedPorts)
    {
        if (!string.IsNullOrEmpty(preferPortName))
        {
            var byName = AvailablePorts.FirstOrDefault(p =>
                p.PortName.Equals(preferPortName, StringComparison.OrdinalIgnoreCase));
            if (byName is not null)
                return byName;
        }

        // Board-ID fallback for USB hardware jumps. Only accept when exactly one
        // available port matches the original board type — never steal.
        if (!string.IsNullOrEmpty(_restartOriginalBoardId))
        {
            var matchesByBoardId = AvailablePorts
                .Where(p => p.IsArduino
                    && !otherOwnedPorts.Contains(p.PortName)
                    && p.DetectedBoard is not null
                    && p.DetectedBoard.Id.Equals(_restartOriginalBoardId, StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Exactly one match is required. With two boards of the same type it returns null
            // rather than guessing.
            if (matchesByBoardId.Count == 1)
                return matchesByBoardId[0];
        }

        return null;
    }

    // --- Persistence helpers ---

    public BoardConfig ToConfig()
    {
        // The live connection is preferred, then the last one removed, so a disconnected card
        // saves that session's panel state rather than the stored copies.
        var conn = Connection ?? _lastKnownConnection;
        var dioConfig = conn?.DioState is { } dioState ? ConfigService.CaptureDioConfig(dioState, conn.Board) : _dioConfig;
        var analogConfig = conn?.AnalogState is { } analogState ? ConfigService.CaptureAnalogConfig(analogState, conn.Board) : _analogConfig;
        var pwmConfig = conn?.PwmState is { } pwmState ? ConfigService.CapturePwmConfig(pwmState, conn.Board) : _pwmConfig;
        var squareWaveConfig = conn?.SquareWaveState is { } squareWaveState ? ConfigService.CaptureSquareWaveConfig(squareWaveState) : _squareWaveConfig;
        var daqConfig = conn?.DaqState is { } daqState ? ConfigService.CaptureDaqConfig(daqState) : _daqConfig;
        var spiConfig = conn?.SpiState is { } spiState ? ConfigService.CaptureSpiConfig(spiState) : _spiConfig;
        var i2cConfig = conn?.I2c is { } i2cRuntime ? i2cRuntime.CaptureConfig() : _i2cConfig;
        var uartConfig = conn?.Uart is { } uartRuntime ? uartRuntime.CaptureConfig() : _uartConfig;
        // Vref is saved from the live value only while connected, else from the stored value.
        return new BoardConfig
        {
            Label = Label,
            PortName = SelectedPort?.PortName ?? _storedPortName,
            BoardId = SelectedPort?.DetectedBoard?.Id ?? _storedBoardId,
            LastConnected = LastConnected,
            Vref = IsConnected ? Vref : _storedVref,
            Dio = dioConfig,
            Analog = analogConfig,
            Pwm = pwmConfig,
            SquareWave = squareWaveConfig,
            Spi = spiConfig,
            Daq = daqConfig,
            I2c = i2cConfig,
            Uart = uartConfig,
        };
    }

    /// <summary>Minimal entry for the session file (connection identity only).</summary>
    public SessionBoardEntry ToSessionEntry() => new()
    {
        Label = Label,
        PortName = SelectedPort?.PortName ?? _storedPortName,
        BoardId = SelectedPort?.DetectedBoard?.Id ?? _storedBoardId,
        LastConnected = LastConnected,
    };

    public void ClearPanelConfig()
    {
        // Only the stored copies are reset. A live or last known connection still wins in
        // ToConfig.
        _storedVref = 5.0;
        _dioConfig = new DioConfig();
        _analogConfig = new AnalogConfig();
        _pwmConfig = new PwmConfig();
        _squareWaveConfig = new SquareWaveConfig();
        _daqConfig = new DaqConfig();
        _spiConfig = new SpiConfig();
        _i2cConfig = new I2cConfig();
        _uartConfig = new UartConfig();
    }

    public void ApplyPanelConfig(BoardConfig config)
    {
        // A zero or negative value is treated as missing and becomes 5.0.
        _storedVref = config.Vref > 0 ? config.Vref : 5.0;
        _dioConfig = config.Dio ?? new DioConfig();
        _analogConfig = config.Analog ?? new AnalogConfig();
        _pwmConfig = config.Pwm ?? new PwmConfig();
        _squareWaveConfig = config.SquareWave ?? new SquareWaveConfig();
        _daqConfig = config.Daq ?? new DaqConfig();
        _spiConfig = config.Spi ?? new SpiConfig();
        _i2cConfig = config.I2c ?? new I2cConfig();
        _uartConfig = config.Uart ?? new UartConfig();
    }

    /// <summary>
    /// Called by BoardsPanelViewModel when its connecting lock changes
    /// so the Connect/Remove/port picker states are refreshed.
    /// </summary>
    public void OnParentLockChanged()
    {
        OnPropertyChanged(nameof(CanConnect));
        OnPropertyChanged(nameof(CanRemove));
        OnPropertyChanged(nameof(CanChangePort));
    }

    public void Cleanup()
    {
        // BoardManager is a shared instance, so these handlers would keep the card alive unless
        // removed.
        _boardManager.Connections.CollectionChanged -= OnConnectionsChanged;
        _boardManager.PropertyChanged -= OnBoardManagerPropertyChanged;
        _boardInfoWindow?.Close();
        _boardInfoWindow = null;
    }

    // --- Computed display properties ---

    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Label) ? $"Board {BoardIndex}" : Label;

    public bool IsConnected => Connection is not null;
    /// <summary>
    /// This is re-raised from OnBoardManagerPropertyChanged when ActiveConnection changes.
    /// </summary>
    public bool IsActive => IsConnected && _boardManager.ActiveConnection == Connection;

    public bool CanConnect =>
        SelectedPort is not null
        && !IsConnecting
        && !IsConnected
        && !IsRestarting
        && !_parent.IsAnyConnecting
        && !IsSelectedPortInUseByAnotherBoard();

    /// <summary>
    /// Whether this card can disconnect from its board.
    /// True only when this card is connected and not connecting or restarting.
    /// </summary>
    public bool CanDisconnect =>
        IsConnected
        && !IsConnecting
        && !IsRestarting;

    /// <summary>
    /// Whether this card's Remove button should be enabled.
    /// True when no connect operation is in progress anywhere and the card is not restarting.
    /// Remove is allowed while connected.
    /// </summary>
    public bool CanRemove =>
        !_parent.IsAnyConnecting
        && !IsRestarting;

    /// <summary>
    /// Whether the port dropdown should be interactive.
    /// True when disconnected and no global connect is in progress.
    /// </summary>
    public bool CanChangePort =>
        !IsConnected
        && !_parent.IsAnyConnecting
        && !IsRestarting;

    /// <summary>
    /// Whether the Connect button should be visible.
    /// True when not connected, not connecting, and not restarting.
    /// </summary>
    public bool ShowConnectButton =>
        !IsConnected
        && !IsConnecting
        && !IsRestarting;

    /// <summary>
    /// Whether the Disconnect button should be visible.
    /// True when this card is connected and not connecting or restarting.
    /// </summary>
    public bool ShowDisconnectButton =>
        IsConnected && !IsConnecting && !IsRestarting;

    /// <summary>
    /// Restarting takes priority over failure, which takes priority over connection state.
    /// </summary>
    public string StatusText =>
        IsRestarting ? "Restarting…" :
        RestartFailed ? "Restart failed — click Connect to retry" :
        IsConnected ? "Connected" : "Disconnected";

    public string LastConnectedText =>
        LastConnected.HasValue
            ? $"Last: {LastConnected.Value:dd.MM.yyyy HH:mm}"
            : "Never connected";

    /// <summary>
    /// This is empty while disconnected, even with a detected port selected.
    /// </summary>
    public string BoardTypeText => Connection?.Board.DisplayName ?? "";

    public string FirmwareText
    {
        get
        {
            var fw = Connection?.FirmwareVersion ?? "";
            if (string.IsNullOrEmpty(fw)) return "";

            // Take the text after "FW:" up to the first comma;
            // otherwise show at most the first 16 characters.
            int fwIdx = fw.IndexOf("FW:", StringComparison.OrdinalIgnoreCase);
            if (fwIdx >= 0)
            {
                // For example, "ABC FW: 2.1,UNO" gives "FW: 2.1".
                string rest = fw[(fwIdx + 3)..].Trim();
                int comma = rest.IndexOf(',');
                return "FW: " + (comma >= 0 ? rest[..comma] : rest);
            }
            // With no "FW:" marker the text is cut to 16 characters.
            return fw.Length > 16 ? fw[..16] : fw;
        }
    }
}
