/*
 * Holds the SPI panel's state for one connected board. It reads the board's stored SPI config over
 * serial, copies it into the editable Master and Slave fields, and writes changes back with a CONF
 * command followed by a board restart. The trimmed firmware response kept in
 * _currentEepromSnapshot is the shared reference: HasPendingChanges, the banner text, the export
 * headers and FlushToConnection all work from it, mostly through ParseEepromResponse. Pin
 * ownership goes through a PinConflictService under the tab name "SPI", and the CS pin dropdown is
 * rebuilt whenever claims change. In Slave mode a scheduler job polls for received bytes and logs
 * them. Initialize has to run first, because it supplies the connection, scheduler and callbacks
 * that everything else checks before acting.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels;

/// <summary>
/// Disabled is 0 and the other two follow in order; ParseEepromResponse returns this type, and
/// HasPendingChanges compares it with SelectedMode.
/// </summary>
public enum SpiMode { Disabled = 0, Master, Slave }

public partial class SpiViewModel : ObservableObject
{
    // ── State ────────────────────────────────────────────────────────────────

    private BoardConnection?           _currentConnection;
    /// <summary>
    /// Only RebuildForBoard reads this, comparing its ActiveConnection with the connection already
    /// shown.
    /// </summary>
    private readonly BoardManager      _boardManager = BoardManager.Instance;
    /// <summary>
    /// Not readonly because Initialize swaps it for the connection's own conflict service, moving
    /// the pin-claim handler along with it.
    /// </summary>
    private PinConflictService _conflicts   = PinConflictService.Instance;

    /// <summary>
    /// Null until Initialize runs; StartSlavePolling does nothing without it, and
    /// StopSchedulerJobIfAny is then a no-op.
    /// </summary>
    private SerialScheduler?           _scheduler;
    /// <summary>
    /// Called without awaiting once the config write and restart command succeed, so the reconnect
    /// flow takes over the panel.
    /// </summary>
    private Func<Task>?                _reconnectCallback;
    /// <summary>
    /// Receives true when a restart begins and false when the config write fails, so code outside
    /// this class can track the restart window.
    /// </summary>
    private Action<bool>?              _setRestartingCallback;
    /// <summary>
    /// Created once in the constructor and stored so that every unsubscribe removes the exact
    /// delegate instance that was added.
    /// </summary>
    private readonly Action<int, string> _pinClaimChangedHandler;

    /// <summary>
    /// Key used both to register and to remove the slave poll job, so only one such job exists per
    /// scheduler.
    /// </summary>
    private const string SlaveJobId = "spi-slave-poll";

    [ObservableProperty] private double _cardWidth = 320.0;
    /// <summary>
    /// Passed to every SpiSlaveDeviceViewModel at creation, so devices made before Initialize would
    /// keep the default of 64.
    /// </summary>
    private int _maxSendBytes = 64; // updated per board in Initialize

    /// <summary>
    /// Starts as a value that ParseEepromResponse reads as disabled, because it contains "OFF", so
    /// a fresh panel shows no pending changes.
    /// </summary>
    private string _currentEepromSnapshot = "SPI:OFF";

    // ── Mode selection (drives config card visibility) ─────────────────────────

    private SpiMode _selectedMode = SpiMode.Disabled;

    /// <summary>
    /// Handwritten instead of generated because one change must also refresh the three radio-style
    /// booleans, pending-change state and the Apply command.
    /// </summary>
    public SpiMode SelectedMode
    {
        // Reads the backing field, which InitializeForConnection, RebuildForBoard and
        // ParseAndApplyEepromState also write directly to skip this setter's notifications.
        get => _selectedMode;
        set
        {
            // The equality guard stops repeated assignments from the radio-button bindings from
            // raising notifications twice.
            if (_selectedMode == value) return;
            _selectedMode = value;
            OnPropertyChanged(nameof(SelectedMode));
            OnPropertyChanged(nameof(IsDisabledMode));
            OnPropertyChanged(nameof(IsMasterMode));
            OnPropertyChanged(nameof(IsSlaveMode));
            OnPropertyChanged(nameof(HasPendingChanges));
            // Null-conditional because the generated command may not exist yet when this setter
            // runs.
            ApplyConfigurationCommand?.NotifyCanExecuteChanged();
            NotifyAllStates();
        }
    }

    /// <summary>
    /// The setters only act on true, so unchecking one radio button never changes the mode; only
    /// checking another one does.
    /// </summary>
    public bool IsDisabledMode { get => SelectedMode == SpiMode.Disabled; set { if (value) SelectedMode = SpiMode.Disabled; } }
    public bool IsMasterMode   { get => SelectedMode == SpiMode.Master;   set { if (value) SelectedMode = SpiMode.Master;   } }
    public bool IsSlaveMode    { get => SelectedMode == SpiMode.Slave;    set { if (value) SelectedMode = SpiMode.Slave;    } }

    /// <summary>
    /// Builds a pin summary from the board's named pins; a negative value from GetNamedPin means
    /// that pin is not defined.
    /// </summary>
    public string SpiPinInfo
    {
        get
        {
            // Copied to a local so one evaluation works against a single connection even if the
            // field changes.
            var c = _currentConnection;
            if (c is null) return "Pins: —";
            var board = c.Board;
            int miso = board.GetNamedPin("miso");
            int mosi = board.GetNamedPin("mosi");
            int sck  = board.GetNamedPin("sck");
            // If any of the three bus pins is missing, a generic hint is shown in place of partial
            // numbers.
            if (miso < 0 || mosi < 0 || sck < 0) return "SPI pins: see board reference";
            string s = $"Pins: D{miso} (MISO), D{mosi} (MOSI), D{sck} (SCK)";
            // The SS pin is appended only in Slave mode and only when the board defines one (value
            // 0 or above).
            if (IsSlaveMode)
            {
                int ss = board.SpiSlaveSsPin;
                if (ss >= 0) s += $", D{ss} (SS)";
            }
            return s;
        }
    }

    /// <summary>
    /// Shows the slave select pin and its polarity, using the named "ss" pin first and falling back
    /// to SpiSlaveSsPin.
    /// </summary>
    public string SlaveInfoText
    {
        get
        {
            var c = _currentConnection;
            if (c is null) return "";
            var board    = c.Board;
            int ssPin    = board.GetNamedPin("ss");
            if (ssPin < 0) ssPin = board.SpiSlaveSsPin;
            if (ssPin < 0) return "SS: —";
            // SpiSlaveCsActive 0 means Active-Low; any other value is shown as Active-High.
            string pol = board.SpiSlaveCsActive == 0 ? "Active-Low" : "Active-High";
            return $"SS: D{ssPin} — {pol}";
        }
    }

    // ── Config state (synced with firmware EEPROM on connect) ────────────────

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(CanMasterOp))]
    [NotifyPropertyChangedFor(nameof(CanAddDevice))]
    private bool _isStarted = false;

    /// <summary>True during the restart window.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(CanConfigureControls))]
    private bool _isRestarting = false;

    /// <summary>True while reading the board's SPI EEPROM config — clears the form so nothing looks enabled by default.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanApply))]
    [NotifyPropertyChangedFor(nameof(CanConfigureControls))]
    [NotifyPropertyChangedFor(nameof(ActiveConfigBannerText))]
    private bool _isConfigLoading = false;

    /// <summary>
    /// Index into the SpeedLabel table, so the default 2 is shown as 1 MHz;
    /// ParseAndApplyEepromState overwrites it from the firmware.
    /// </summary>
    [ObservableProperty] private int  _masterSpeed = 2;
    /// <summary>
    /// SPI mode 0 to 3; ParseEepromResponse clamps firmware values into this range before they land
    /// here.
    /// </summary>
    [ObservableProperty] private int  _masterSpiMode;
    /// <summary>
    /// 0 is MSB first and 1 is LSB first, matching BitOrderLabel and ParseEepromResponse.
    /// </summary>
    [ObservableProperty] private int  _masterBitOrder;
    [ObservableProperty] private int  _slaveSpiMode;
    [ObservableProperty] private int  _slaveBitOrder;

    // ── Slave device list + pin conflicts ─────────────────────────────────────

    public ObservableCollection<SpiSlaveDeviceViewModel>  Devices       { get; } = new();
    /// <summary>
    /// Rebuilt from scratch by RefreshCsPinOptions; each option marks whether its pin is already
    /// taken.
    /// </summary>
    public ObservableCollection<SpiCsPinOption>           CsPinOptions  { get; } = new();
    /// <summary>
    /// Capped at 200 entries by AddSlaveLog, oldest first out.
    /// </summary>
    public ObservableCollection<SpiDeviceLogEntry>        SlaveLog      { get; } = new();
    /// <summary>
    /// The first entry, Tab, is what the constructor picks as the default separator for both
    /// exports.
    /// </summary>
    public ObservableCollection<CsvSeparatorOption>       CsvSeparatorOptions { get; } = new()
    {
        new CsvSeparatorOption("Tab",                '\t', "tab"),
        new CsvSeparatorOption("Semicolon ( ; )",    ';',  "semicolon"),
        new CsvSeparatorOption("Comma (,)",           ',',  "comma"),
    };
    /// <summary>
    /// Capped at 300 entries by AddSystemLog; TransactionLogText mirrors it as one string.
    /// </summary>
    public ObservableCollection<SpiLogEntry>              TransactionLog { get; } = new();
    /// <summary>
    /// Rebuilt in full on every log add, so it always holds one line per entry currently in
    /// TransactionLog.
    /// </summary>
    [ObservableProperty] private string _transactionLogText = "";

    /// <summary>
    /// Toggles the add-device form; ShowAddDeviceForm sets it and adding or cancelling clears it.
    /// </summary>
    [ObservableProperty] private bool   _isAddingDevice;
    /// <summary>
    /// Rebinding after RefreshCsPinOptions puts back the option with the same pin number, because
    /// the option objects are recreated.
    /// </summary>
    [ObservableProperty] private SpiCsPinOption? _newDeviceCsPin;
    [ObservableProperty] private string _newDeviceLabelText = "";
    [ObservableProperty] private int    _newDeviceCsActive;  // 0=ActiveLow, 1=ActiveHigh

    /// <summary>
    /// Non-null after construction, though the export methods still fall back to ';' if it is ever
    /// set to null.
    /// </summary>
    [ObservableProperty] private CsvSeparatorOption _masterExportSeparator;
    [ObservableProperty] private CsvSeparatorOption _slaveExportSeparator;

    [ObservableProperty] private string _statusText = "Select a board to begin";

    /// <summary>
    /// True only when a connection exists and its serial port reports open; a null connection
    /// yields false.
    /// </summary>
    public bool IsConnected  => _currentConnection?.Serial.IsOpen == true;

    /// <summary>True when the form can be edited — connected, not restarting, not syncing from EEPROM.</summary>
    public bool CanConfigureControls => IsConnected && !IsRestarting && !IsConfigLoading;

    /// <summary>Apply is enabled only when form differs from active EEPROM config (and controls are editable).</summary>
    public bool CanApply => CanConfigureControls && HasPendingChanges;
    /// <summary>
    /// Master transactions need the firmware already running as master (IsStarted from the
    /// snapshot), not just the Master radio selected.
    /// </summary>
    public bool CanMasterOp  => IsConnected && IsStarted && IsMasterMode && !IsRestarting;
    /// <summary>
    /// Does not require Master mode or IsStarted, only a live connection outside the restart and
    /// loading windows.
    /// </summary>
    public bool CanAddDevice => IsConnected && !IsRestarting && !IsConfigLoading;

    /// <summary>
    /// True only when at least one screen control differs from the EEPROM config already on the board.
    /// </summary>
    public bool HasPendingChanges
    {
        get
        {
            // False while loading, so Apply stays disabled until a fresh snapshot arrives.
            if (!IsConnected || IsConfigLoading) return false;

            // Parsed again on every read; for example "SPI:MASTER,1MHz,0,MSB" gives Master, speed
            // 2, mode 0, order 0.
            var (eMode, eSpeed, eSpiMode, eOrder) = ParseEepromResponse(_currentEepromSnapshot);

            // A mode change alone counts as pending, whatever the other fields hold.
            if (SelectedMode != eMode) return true;
            // Both sides Disabled: there are no Master or Slave fields to compare.
            if (SelectedMode == SpiMode.Disabled) return false;

            // Only the fields of the selected mode are compared, so editing the hidden mode's
            // fields does not enable Apply.
            if (SelectedMode == SpiMode.Master)
                return MasterSpeed    != eSpeed
                    || MasterSpiMode  != eSpiMode
                    || MasterBitOrder != eOrder;

            return SlaveSpiMode   != eSpiMode
                || SlaveBitOrder  != eOrder;
        }
    }

    /// <summary>Shown above the config cards — reflects what is already written to the board.</summary>
    public string ActiveConfigBannerText
    {
        get
        {
            // Empty when disconnected, so the banner shows nothing when there is no board.
            if (!IsConnected) return "";
            if (IsConfigLoading) return "reading…";
            // Same OFF rule as ParseEepromResponse, checked first so that an empty or OFF snapshot
            // skips the parse.
            if (string.IsNullOrWhiteSpace(_currentEepromSnapshot) || _currentEepromSnapshot.Contains("OFF", StringComparison.OrdinalIgnoreCase))
                return "Disabled";

            var (mode, speed, spiMode, order) = ParseEepromResponse(_currentEepromSnapshot);
            // A snapshot naming neither MASTER nor SLAVE, or too short to parse, falls to the
            // default arm and reads Disabled.
            return mode switch
            {
                SpiMode.Master => $"Master · {SpeedLabel(speed)} · Mode {spiMode} · {BitOrderLabel(order)}",
                SpiMode.Slave  => $"Slave · Mode {spiMode} · {BitOrderLabel(order)}",
                _              => "Disabled",
            };
        }
    }

    /// <summary>
    /// Runs before any board is known, so the pin-claim handler first subscribes to the singleton
    /// conflict service; Initialize later moves it.
    /// </summary>
    public SpiViewModel()
    {
        // Backing fields are written directly so the generated change notifications do not fire
        // during construction.
        _masterExportSeparator = CsvSeparatorOptions[0];
        _slaveExportSeparator  = CsvSeparatorOptions[0];
        // Export Slave Log is enabled only while SlaveLog has entries, so every add, remove or
        // clear re-queries CanExecute.
        SlaveLog.CollectionChanged += (_, _) => ExportSlaveLogCommand.NotifyCanExecuteChanged();
        // Runs the refresh on the UI dispatcher because it rebuilds a bound collection. The
        // delegate is kept in a field so Detach removes the same instance; otherwise the conflict
        // service keeps this view model reachable.
        _pinClaimChangedHandler = (_, _) =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() => RefreshCsPinOptions());
        // From here on this instance is referenced by the conflict service until Detach or the
        // next Initialize unsubscribes it.
        _conflicts.PinClaimChanged += _pinClaimChangedHandler;
    }

    /// <summary>
    /// Removes the handler from whichever conflict service is current, which after Initialize is
    /// the connection's own.
    /// </summary>
    public void Detach()
    {
        _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
    }

    /// <summary>
    /// Shared by the five generated setting hooks at the end of the class, so any field edit
    /// updates the Apply state.
    /// </summary>
    private void OnSettingChanged()
    {
        OnPropertyChanged(nameof(HasPendingChanges));
        OnPropertyChanged(nameof(CanApply));
        ApplyConfigurationCommand.NotifyCanExecuteChanged();
    }

    // ── Init / board switching ────────────────────────────────────────────────

    public void Initialize(BoardConnection conn,
                           SerialScheduler scheduler,
                           Func<Task>? reconnectCallback = null,
                           Action<bool>? setRestartingCallback = null,
                           string? spiEepromResponse = null)
    {
        // Callbacks and scheduler are stored before InitializeForConnection runs, because slave
        // polling started from there needs the scheduler.
        _scheduler             = scheduler;
        _reconnectCallback     = reconnectCallback;
        _setRestartingCallback = setRestartingCallback;
        _currentConnection     = conn;
        // Unsubscribing before the swap matters: doing it afterwards would leave the handler
        // attached to the old service.
        _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
        _conflicts             = conn.Conflicts;
        _conflicts.PinClaimChanged += _pinClaimChangedHandler;
        // Set before InitializeForConnection so devices restored from the saved state get this
        // board's limit.
        _maxSendBytes          = conn.Board.SpiMaxSendBytes; // per-model buffer size
        InitializeForConnection(spiEepromResponse);
    }

    /// <summary>
    /// Rebuilds the CS pin dropdown for the current board while keeping the user's selection when
    /// that pin still exists.
    /// </summary>
    private void RefreshCsPinOptions()
    {
        var c = _currentConnection;
        // Only the pin number is remembered, because Clear throws away the old option objects.
        int? selectedPin = NewDeviceCsPin?.Pin;
        CsPinOptions.Clear();
        // With no connection the list stays empty and the selection keeps its old value.
        if (c is null) return;

        // Bus pins with a negative index (not defined on the board) are filtered out before the
        // set is built.
        var spiPinSet      = new HashSet<int>(new[]
            {
                c.Board.GetNamedPin("miso"),
                c.Board.GetNamedPin("mosi"),
                c.Board.GetNamedPin("sck"),
            }
            .Where(p => p >= 0));
        var deviceCsPins   = new HashSet<int>(Devices.Select(d => d.CsPin));

        foreach (int pin in c.Board.DigitalPins)
        {
            // Reserved pins are left out of the list entirely instead of being shown as busy.
            if (c.Board.IsReservedPin(pin)) continue;
            // A pin is marked busy if it is an SPI bus pin, if the conflict service reports it as
            // conflicting for this tab, or if a listed device already uses it as CS.
            bool busy = spiPinSet.Contains(pin)
                        || _conflicts.IsConflict(pin, TabName)
                        || deviceCsPins.Contains(pin);
            CsPinOptions.Add(new SpiCsPinOption(pin, c.Board.GetPinDisplayName(pin), busy));
        }

        // If the previously chosen pin is no longer offered, FirstOrDefault yields null and the
        // selection clears.
        NewDeviceCsPin = selectedPin.HasValue
            ? CsPinOptions.FirstOrDefault(o => o.Pin == selectedPin.Value)
            : null;
    }

    private const string TabName = "SPI";

    /// <summary>
    /// Resets every piece of panel state for _currentConnection, then either applies a response
    /// read earlier or starts an async read of the stored config.
    /// </summary>
    private void InitializeForConnection(string? preReadEepromResponse = null)
    {
        // The poll job is removed first so it cannot log into lists that are about to be cleared.
        StopSchedulerJobIfAny();
        // All SPI claims are released; ParseAndApplyEepromState claims the bus and device pins
        // again if the board turns out to be running SPI.
        _conflicts.ReleaseAll(TabName);

        TransactionLog.Clear(); TransactionLogText = "";
        SlaveLog.Clear();
        Devices.Clear();
        IsAddingDevice = false;
        RefreshCsPinOptions();

        // Written to the backing field so the SelectedMode setter does not raise HasPendingChanges
        // and command updates in the middle of a reset.
        _selectedMode = SpiMode.Disabled;
        OnPropertyChanged(nameof(IsDisabledMode));
        OnPropertyChanged(nameof(IsMasterMode));
        OnPropertyChanged(nameof(IsSlaveMode));
        IsStarted = false;

        if (_currentConnection is null)
        {
            // During a restart the loading flag and status are left alone, so the restart message
            // stays up until a connection is back.
            if (!IsRestarting) { IsConfigLoading = false; StatusText = "No board connected"; }
            NotifyAllStates();
            return;
        }

        // Reaching a live connection ends the restart window begun in ApplyConfigurationAsync.
        IsRestarting = false;
        OnPropertyChanged(nameof(SpiPinInfo));
        OnPropertyChanged(nameof(SlaveInfoText));

        // Probe already read EEPROM — apply immediately, no second round-trip.
        if (preReadEepromResponse != null)
        {
            // The pre-read response is logged as received so the transaction log matches the async
            // path.
            AddSystemLog(SpiLogType.Rx, preReadEepromResponse);
            // This call ends with IsConfigLoading false and NotifyAllStates, so no further
            // notification is needed before returning.
            ParseAndApplyEepromState(preReadEepromResponse, _currentConnection.SpiState);
            return;
        }

        // Set before the fire-and-forget query so the form shows as loading and HasPendingChanges
        // stays false until the reply lands.
        IsConfigLoading = true;
        StatusText = $"{_currentConnection.Board.DisplayName} — reading SPI config…";
        // Not awaited; QueryEepromAndApplyAsync catches its own exceptions and applies its result
        // on the dispatcher.
        _ = QueryEepromAndApplyAsync(_currentConnection);
        NotifyAllStates();
    }

    /// <summary>
    /// Follows BoardManager's active connection; does nothing when it is already the one shown.
    /// </summary>
    private void RebuildForBoard()
    {
        var oldConn = _currentConnection;
        var newConn = _boardManager.ActiveConnection;
        // Reference comparison, so the same connection object never triggers a rebuild.
        if (newConn == oldConn) return;

        StopSchedulerJobIfAny();
        _conflicts.ReleaseAll(TabName);

        // Switched before the async query starts, which lets QueryEepromAndApplyAsync drop replies
        // that belong to an older connection.
        _currentConnection = newConn;
        TransactionLog.Clear(); TransactionLogText = "";
        SlaveLog.Clear();
        _selectedMode = SpiMode.Disabled;
        OnPropertyChanged(nameof(IsDisabledMode));
        OnPropertyChanged(nameof(IsMasterMode));
        OnPropertyChanged(nameof(IsSlaveMode));
        IsStarted     = false;
        IsRestarting  = false;
        Devices.Clear(); IsAddingDevice = false;
        RefreshCsPinOptions();

        if (newConn is null)
        {
            IsConfigLoading = false;
            StatusText = "No board connected";
            NotifyAllStates();
            return;
        }

        IsConfigLoading = true;
        OnPropertyChanged(nameof(SpiPinInfo));
        StatusText = $"{newConn.Board.DisplayName} — reading SPI config…";
        _ = QueryEepromAndApplyAsync(newConn);
        NotifyAllStates();
    }

    /// <summary>
    /// Reads the stored SPI config with the serial call off the UI thread, then applies it on the
    /// dispatcher.
    /// </summary>
    private async Task QueryEepromAndApplyAsync(BoardConnection conn)
    {
        try
        {
            AddSystemLog(SpiLogType.Tx, "CONF:SPI:GET?");
            // Runs on a pool thread with a 2000 ms timeout so the blocking serial call does not
            // freeze the UI.
            string eeprom = await Task.Run(() => conn.Serial.SendCommand("CONF:SPI:GET?", 2000, true));
            AddSystemLog(SpiLogType.Rx, eeprom);

            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // Drops the reply if the panel switched to another board while the read was in
                // flight.
                if (_currentConnection != conn) return;
                ParseAndApplyEepromState(eeprom, conn.SpiState);
            });
        }
        catch (Exception ex)
        {
            AddSystemLog(SpiLogType.Error, $"EEPROM read failed: {ex.Message}");
            // On failure the loading flag is cleared so the form becomes editable again, but only
            // if this connection is still current.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                if (_currentConnection != conn) return;
                IsConfigLoading = false;
                StatusText = "Could not read SPI config from board";
                NotifyAllStates();
            });
        }
    }

    /// <summary>
    /// Takes a config response as the new snapshot, copies it into every form field, reclaims pins,
    /// may restore saved devices and starts slave polling.
    /// </summary>
    private void ParseAndApplyEepromState(string eepromResponse, SpiPanelState? savedState)
    {
        // Trimmed before storing so later comparisons against a saved snapshot are not thrown off
        // by trailing line endings.
        _currentEepromSnapshot = eepromResponse.Trim();

        var (mode, speed, spiMode, order) = ParseEepromResponse(_currentEepromSnapshot);

        // Backing fields are written directly so the generated setting hooks do not call
        // OnSettingChanged for each field; NotifyAllStates at the end covers it.
        _selectedMode = mode;
        OnPropertyChanged(nameof(SelectedMode));
        OnPropertyChanged(nameof(IsDisabledMode));
        OnPropertyChanged(nameof(IsMasterMode));
        OnPropertyChanged(nameof(IsSlaveMode));
        // For Slave or Disabled responses speed comes back as 0, so MasterSpeed becomes 0 (shown
        // as 4 MHz) and not its default of 2.
        _masterSpeed      = speed;
        // Master and Slave fields both get the firmware values, so the form matches the snapshot
        // whichever mode is selected and HasPendingChanges starts out false.
        _slaveSpiMode     = spiMode;
        _slaveBitOrder    = order;
        _masterSpiMode    = spiMode;
        _masterBitOrder   = order;
        OnPropertyChanged(nameof(MasterSpeed));
        OnPropertyChanged(nameof(MasterSpiMode));
        OnPropertyChanged(nameof(MasterBitOrder));
        OnPropertyChanged(nameof(SlaveSpiMode));
        OnPropertyChanged(nameof(SlaveBitOrder));
        // IsStarted mirrors the firmware state, not the form; CanMasterOp depends on it.
        IsStarted = mode != SpiMode.Disabled;

        // Bus pins are claimed only while SPI is active in firmware, so other tabs can use them
        // when it is off.
        if (IsStarted && _currentConnection is not null)
            ClaimSpiPins(_currentConnection);

        // Master: show slave devices only when saved snapshot still matches firmware CONF snapshot.
        if (mode == SpiMode.Master && savedState != null &&
            NormalizeSnapshot(savedState.EepromSnapshot) ==
            NormalizeSnapshot(_currentEepromSnapshot))
        {
            // Each restored device also claims its CS pin, which keeps it out of the dropdown and
            // away from other tabs.
            foreach (var d in savedState.SlaveDevices)
            {
                Devices.Add(new SpiSlaveDeviceViewModel(this, d.CsPin, d.Label, d.CsActive, _maxSendBytes));
                _conflicts.TryClaim(d.CsPin, TabName);
            }
        }

        // Polling starts only for a Slave config; a Master or Disabled config leaves the job
        // removed by the earlier reset steps.
        if (mode == SpiMode.Slave && IsStarted)
            StartSlavePolling();

        // Status reflects the firmware values, not the form, and shows the board name when SPI is
        // off.
        StatusText = mode switch
        {
            SpiMode.Master => BuildMasterStatusText(speed, spiMode, order),
            SpiMode.Slave  => BuildSlaveStatusText(spiMode, order),
            _              => $"{_currentConnection?.Board.DisplayName ?? "Board"} — SPI disabled",
        };
        // Cleared last, after the fields and snapshot agree, so no half-applied state is ever
        // shown as editable.
        IsConfigLoading = false;
        NotifyAllStates();
    }

    // ── Apply Configuration ──────────────────────────────────────────────────

    private bool CanApplyExecute() => CanApply;

    /// <summary>
    /// Gated on CanApply, so the command is enabled only when the form differs from the snapshot
    /// and the controls are editable.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanApplyExecute))]
    private async Task ApplyConfigurationAsync()
    {
        try
        {
            // The pattern both checks for null and binds a local, so later awaits keep the same
            // connection even if the field changes.
            if (_currentConnection is not { } conn) return;

            // No restart needed when turning SPI off — send directly and update in place.
            if (IsDisabledMode)
            {
                try
                {
                    // Turning SPI off stops slave polling before the disable command so no poll
                    // request goes out during the change.
                    StopSchedulerJobIfAny();
                    AddSystemLog(SpiLogType.Tx, "CONF:SPI:DISABLE");
                    string dResp = await Task.Run(() => conn.Serial.SendCommand("CONF:SPI:DISABLE", 2000, true));
                    AddSystemLog(SpiLogType.Rx, dResp);
                    _conflicts.ReleaseAll(TabName);
                    // Set locally without reading the config back; "SPI:OFF" parses as disabled,
                    // so HasPendingChanges turns false for the Disabled selection.
                    _currentEepromSnapshot = "SPI:OFF";
                    IsStarted = false;
                    StatusText = $"{conn.Board.DisplayName} — SPI disabled";
                    OnPropertyChanged(nameof(ActiveConfigBannerText));
                    NotifyAllStates();
                }
                catch (Exception ex)
                {
                    AddSystemLog(SpiLogType.Error, ex.Message);
                    StatusText = $"Error: {ex.Message}";
                }
                return;
            }

            // Anything not Master reaches this point as Slave, because Disabled returned above.
            string modeName = IsMasterMode ? "Master" : "Slave";
            string confCmd  = BuildConfCommand();
            string paramDesc = IsMasterMode
                ? $"Mode: SPI Master\nSpeed: {SpeedLabel(MasterSpeed)}, SPI Mode {MasterSpiMode}, {BitOrderLabel(MasterBitOrder)}"
                : $"Mode: SPI Slave\nSPI Mode {SlaveSpiMode}, {BitOrderLabel(SlaveBitOrder)}";

            // The restart interrupts other sessions on the board, so the write only goes ahead
            // after an explicit Yes.
            var confirm = System.Windows.MessageBox.Show(
                $"Applying SPI {modeName} configuration requires a board restart.\n\n" +
                $"{paramDesc}\n\n" +
                $"⚠ All active DIO, Analog, and I2C sessions on this board will be interrupted.\n\n" +
                $"Proceed with restart?",
                "SPI Configuration — Restart Required",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Warning);

            if (confirm != System.Windows.MessageBoxResult.Yes) return;

            if (_currentConnection is not null)
            {
                // Bus pins that the conflict service reports for this tab block the change before
                // anything is written.
                var spiPins = conn.Board.SpiPins;
                var owned   = spiPins.Where(p => _conflicts.IsConflict(p, TabName)).ToList();
                if (owned.Count > 0)
                {
                    // GetOwner may return null, in which case the message says "another tab".
                    var list = string.Join(", ", owned.Select(p => $"{conn.Board.GetPinDisplayName(p)} (owned by {_conflicts.GetOwner(p) ?? "another tab"})"));
                    System.Windows.MessageBox.Show(
                        $"SPI requires bus pins that are in use:\n{list}\n\nDeactivate those pins first.",
                        "Pin Conflict — SPI", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }
            }

            StatusText = "Writing SPI config to EEPROM…";
            // Both the local flag and the callback are set before the write, so the form locks
            // before any serial traffic.
            IsRestarting = true;
            _setRestartingCallback?.Invoke(true);
            NotifyAllStates();

            // Write config and issue restart.
            try
            {
                AddSystemLog(SpiLogType.Tx, confCmd);
                string resp = await Task.Run(() => conn.Serial.SendCommand(confCmd, 2000, true));
                AddSystemLog(SpiLogType.Rx, resp);
                // A refused write comes back as "[ERR] ..." text; it goes to the catch below too.
                if (resp.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(resp);

                StatusText = "Restarting board…";
                AddSystemLog(SpiLogType.Tx, "*RESTART");
                // Shorter 1000 ms timeout; any failure here is swallowed because the board may
                // drop the link while restarting.
                try { await Task.Run(() => conn.Serial.SendCommand("*RESTART", 1000, true)); }
                catch { /* expected — board may not respond while restarting */ }
                AddSystemLog(SpiLogType.Info, "Board restarting — reconnecting in 4 s…");
            }
            catch (Exception ex)
            {
                AddSystemLog(SpiLogType.Error, ex.Message);
                StatusText = $"Error: {ex.Message}";
                // Only a failed write clears IsRestarting here; on success it stays true until
                // InitializeForConnection runs for a live connection.
                IsRestarting = false;
                _setRestartingCallback?.Invoke(false);
                NotifyAllStates();
                return;
            }

            // Hand off to the reconnect flow
            if (_reconnectCallback is not null)
                _ = _reconnectCallback();
        }
        catch (Exception ex)
        {
            // Outer catch for anything thrown outside the inner handlers, such as the message
            // boxes or the command setup.
            CrashLogger.Handle(ex, false);
        }
    }

    // ── Slave Device Management ──────────────────────────────────────────────

    [RelayCommand]
    private void ShowAddDeviceForm()
    {
        // Refreshed first so the preselection sees current claims.
        RefreshCsPinOptions();
        // Preselects the first free pin, falls back to the first pin if all are busy, and stays
        // null if the board offers none.
        NewDeviceCsPin     = CsPinOptions.FirstOrDefault(o => !o.IsConflict) ?? CsPinOptions.FirstOrDefault();
        NewDeviceLabelText = "";
        // 0 means Active-Low, which is also what the inactive-level logic in AddDeviceAsync
        // assumes.
        NewDeviceCsActive  = 0;
        IsAddingDevice     = true;
    }

    [RelayCommand]
    private void CancelAddDevice() => IsAddingDevice = false;

    [RelayCommand]
    private async Task AddDeviceAsync()
    {
        try
        {
            // Checks run in order: no pin selected, pin busy elsewhere, pin already used by a
            // listed device.
            if (NewDeviceCsPin is not { } opt)
            { StatusText = "Select a CS pin"; return; }

            if (opt.IsConflict)
            {
                StatusText = $"Pin {opt.Display} is in use by another panel";
                return;
            }

            // Repeats the busy test so a stale option list cannot add the same CS pin twice.
            if (Devices.Any(d => d.CsPin == opt.Pin))
            {
                StatusText = $"CS pin {opt.Display} is already in the device list";
                return;
            }

            int csActive = NewDeviceCsActive;
            // A blank label is stored as an empty string; exports then show the device as
            // "CS:<pin>".
            Devices.Add(new SpiSlaveDeviceViewModel(this, opt.Pin, string.IsNullOrWhiteSpace(NewDeviceLabelText) ? "" : NewDeviceLabelText, csActive, _maxSendBytes));
            // The claim is made before the serial setup, so the device stays listed and claimed
            // even if the pin configuration below fails.
            _conflicts.TryClaim(opt.Pin, TabName);
            IsAddingDevice = false;
            RefreshCsPinOptions();

            // Set CS OUTPUT + idle inactive level
            if (_currentConnection is { } conn)
            {
                // The idle level is the inverse of the active level: Active-Low (0) idles at 1,
                // Active-High (1) idles at 0.
                int inactiveLevel = csActive == 0 ? 1 : 0;
                int pin = opt.Pin;
                try
                {
                    // Sets the pin to output first, then drives it to its idle level, so the slave
                    // is not selected between the two steps.
                    await Task.Run(() =>
                    {
                        conn.Serial.SendCommand($"CONF:DIG:OUTPUT#{pin}", 1000, true);
                        conn.Serial.SendCommand($"SET:DIG#{pin} {inactiveLevel}", 1000, true);
                    });
                    AddSystemLog(SpiLogType.Info,
                        $"CS D{pin}: OUTPUT, idle={inactiveLevel} ({( csActive == 0 ? "Active-Low" : "Active-High")})");
                }
                catch (Exception ex)
                {
                    AddSystemLog(SpiLogType.Error, $"CS D{pin} init failed: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
        }
    }

    /// <summary>
    /// Releases the CS claim before refreshing so the pin shows as free in the rebuilt dropdown.
    /// </summary>
    public void RemoveDevice(SpiSlaveDeviceViewModel device)
    {
        _conflicts.Release(device.CsPin, TabName);
        Devices.Remove(device);
        RefreshCsPinOptions();
    }

    // ── Full Duplex (clear firmware state) ───────────────────────────────────

    private bool CanClearBuffersMasterExecute() => CanMasterOp;

    /// <summary>
    /// Gated on CanMasterOp, so it only runs with SPI started in Master mode and no restart in
    /// progress.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanClearBuffersMasterExecute))]
    private async Task ClearBuffersMasterAsync()
    {
        try
        {
            if (_currentConnection is not { } conn) return;
            try
            {
                AddSystemLog(SpiLogType.Tx, "SPI:CLEAR");
                // Short 500 ms timeout; a failure is only logged and leaves panel state unchanged.
                string resp = await Task.Run(() => conn.Serial.SendCommand("SPI:CLEAR", 500, true));
                AddSystemLog(SpiLogType.Rx, resp);
            }
            catch (Exception ex)
            {
                AddSystemLog(SpiLogType.Error, ex.Message);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
        }
    }

    [RelayCommand]
    private void ClearLog()
    {
        TransactionLog.Clear();
        TransactionLogText = "";
    }

    [RelayCommand]
    private void ClearSlaveLog() => SlaveLog.Clear();

    // ── Export Logs ───────────────────────────────────────────────────────────

    [RelayCommand]
    private void ExportMasterLog()
    {
        var conn = _currentConnection;
        string boardSlug = conn?.Board.DisplayName.Replace(" ", "_") ?? "Board";
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName   = $"SPI_Master_Log_{boardSlug}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            DefaultExt = ".csv",
            Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
        };
        // Returns without writing when the dialog is cancelled.
        if (dlg.ShowDialog() != true) return;

        // Aggregate the log entries of every device for one unified CSV
        var allEntries = new List<(SpiDeviceLogEntry Entry, SpiSlaveDeviceViewModel Dev)>();
        foreach (var dev in Devices)
            foreach (var e in dev.DeviceLog)
                allEntries.Add((e, dev));
        // Sorted by CreatedAt so entries from different devices interleave in the order they
        // happened.
        allEntries.Sort((a, b) => a.Entry.CreatedAt.CompareTo(b.Entry.CreatedAt));

        // Falls back to ';' only if no separator option is selected.
        char sep = MasterExportSeparator?.Separator ?? ';';
        string s  = sep.ToString();
        var csv = new StringBuilder();
        csv.AppendLine($"# SolviLia SPI Master Log Export");
        csv.AppendLine($"# Board: {conn?.Board.DisplayName ?? "—"}");
        csv.AppendLine($"# COM Port: {conn?.Serial.PortName ?? "—"}");
        csv.AppendLine($"# Firmware: {conn?.FirmwareVersion ?? "—"}");
        csv.AppendLine($"# Mode: Master");
        csv.AppendLine($"# SPI Config: {_currentEepromSnapshot}");
        csv.AppendLine($"# Export Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        csv.AppendLine($"# Devices ({Devices.Count}):");
        foreach (var dev in Devices)
        {
            string lbl = string.IsNullOrWhiteSpace(dev.Label) ? "" : $" — {dev.Label}";
            csv.AppendLine($"#   CS:{dev.CsPin}{lbl}");
        }
        csv.AppendLine($"# Total Transactions: {allEntries.Count}");
        csv.AppendLine("#");
        csv.AppendLine($"Timestamp{s}Device{s}CS Pin{s}Direction{s}Data");
        foreach (var (entry, dev) in allEntries)
        {
            string dir = entry.Type switch { SpiLogType.Tx => "TX", SpiLogType.Rx => "RX", _ => "E" };
            // Surrounding square brackets are trimmed from the stored timestamp for the CSV
            // column.
            string time = entry.Timestamp.Trim('[', ']');
            string name = string.IsNullOrWhiteSpace(dev.Label) ? $"CS:{dev.CsPin}" : dev.Label;
            // Strips the "0x " prefix that FormatBytesHex adds, so "0x 2E FF" is written as "2E
            // FF".
            string data = entry.DataText.StartsWith("0x ", StringComparison.Ordinal) ? entry.DataText[3..] : entry.DataText;
            csv.AppendLine($"{time}{s}{name}{s}{dev.CsPin}{s}{dir}{s}{data}");
        }
        try
        {
            // Written as UTF-8; any I/O failure is reported in the status line and not thrown.
            File.WriteAllText(dlg.FileName, csv.ToString(), Encoding.UTF8);
            StatusText = $"Master log exported — {allEntries.Count} entries";
        }
        catch (Exception ex) { StatusText = $"Export failed: {ex.Message}"; }
    }

    /// <summary>
    /// Re-evaluated through the CollectionChanged subscription set up in the constructor.
    /// </summary>
    private bool CanExportSlaveLog() => SlaveLog.Count > 0;

    [RelayCommand(CanExecute = nameof(CanExportSlaveLog))]
    private void ExportSlaveLog()
    {
        var conn = _currentConnection;
        string boardSlug = conn?.Board.DisplayName.Replace(" ", "_") ?? "Board";
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName   = $"SPI_Slave_Log_{boardSlug}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}",
            DefaultExt = ".csv",
            Filter     = "CSV files (*.csv)|*.csv|All files (*.*)|*.*"
        };
        if (dlg.ShowDialog() != true) return;

        // Same fallback and row format as the master export, minus the device columns.
        char sep = SlaveExportSeparator?.Separator ?? ';';
        string s  = sep.ToString();
        var csv = new StringBuilder();
        csv.AppendLine($"# SolviLia SPI Slave Log Export");
        csv.AppendLine($"# Board: {conn?.Board.DisplayName ?? "—"}");
        csv.AppendLine($"# COM Port: {conn?.Serial.PortName ?? "—"}");
        csv.AppendLine($"# Firmware: {conn?.FirmwareVersion ?? "—"}");
        csv.AppendLine($"# Mode: Slave");
        csv.AppendLine($"# SPI Config: {_currentEepromSnapshot}");
        csv.AppendLine($"# Export Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        csv.AppendLine($"# Total Transactions: {SlaveLog.Count}");
        csv.AppendLine("#");
        csv.AppendLine($"Timestamp{s}Direction{s}Data");
        foreach (var entry in SlaveLog)
        {
            string dir = entry.Type switch { SpiLogType.Tx => "TX", SpiLogType.Rx => "RX", _ => "E" };
            string time = entry.Timestamp.Trim('[', ']');
            string data = entry.DataText.StartsWith("0x ", StringComparison.Ordinal) ? entry.DataText[3..] : entry.DataText;
            csv.AppendLine($"{time}{s}{dir}{s}{data}");
        }
        try
        {
            File.WriteAllText(dlg.FileName, csv.ToString(), Encoding.UTF8);
            StatusText = $"Slave log exported — {SlaveLog.Count} entries";
        }
        catch (Exception ex) { StatusText = $"Export failed: {ex.Message}"; }
    }

    // ── Flush in-memory state back to BoardConnection ───────────────────────

    /// <summary>
    /// Flushes configured devices + last EEPROM snapshot into the BoardConnection.
    /// </summary>
    public void FlushToConnection()
    {
        // Does nothing without a connection; otherwise replaces any earlier state with a fresh
        // copy.
        var conn = _currentConnection;
        if (conn is null) return;
        // The saved snapshot is what ParseAndApplyEepromState later compares against the firmware
        // before restoring these devices.
        conn.SpiState = new SpiPanelState
        {
            EepromSnapshot = _currentEepromSnapshot,
            SlaveDevices   = Devices.Select(d =>
                new SpiPanelState.SpiDeviceEntry(d.CsPin, d.Label, d.CsActive)).ToList()
        };
    }

    // ── Pin ownership ────────────────────────────────────────────────────────

    /// <summary>Current board connection.</summary>
    internal BoardConnection? CurrentConnection => _currentConnection;

    /// <summary>
    /// Claims every SPI bus pin for this tab; the result of each claim is not checked.
    /// </summary>
    private void ClaimSpiPins(BoardConnection conn)
    {
        foreach (int pin in conn.Board.SpiPins)
            _conflicts.TryClaim(pin, TabName);
    }

    /// <summary>
    /// Registers a scheduler job that reads received data from the master once per cycle.
    /// Fires only when master reports available bytes > 0.
    /// </summary>
    private void StartSlavePolling()
    {
        // Both the scheduler and a connection are needed; without either no job is registered.
        if (_scheduler is null || _currentConnection is null) return;
        // The connection is captured at registration so the callback keeps using it even after the
        // field changes.
        var conn = _currentConnection;

        _scheduler.RegisterJob(
            SlaveJobId,
            "SPI:AVAILABLE?",
            50,
            500,
            response => OnSlaveAvailableCallback(response, conn),
            true,
            false,
            r =>
            {
                // Skip empty or error responses and when nothing is available.
                string? resp = r?.Trim();
                // The reply is trimmed before the checks, so a lone "0" with whitespace still
                // counts as nothing available.
                if (string.IsNullOrEmpty(resp)) return false;
                if (resp.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase)) return false;
                return resp != "0";
            }
        );
    }

    /// <summary>
    /// Parses the available-byte count, then reads what the master sent and what this slave sent
    /// back, and logs both.
    /// </summary>
    private void OnSlaveAvailableCallback(string response, BoardConnection conn)
    {
        // A non-numeric or zero count skips the read, since there is nothing to fetch.
        if (!int.TryParse(response.Trim(), out int count) || count <= 0) return;
        try
        {
            AddSystemLog(SpiLogType.Tx, "SPI:READ?");
            // Blocking calls with 500 ms timeouts; the received data is read before the sent data.
            string hexResp = conn.Serial.SendCommand("SPI:READ?", 500, true);
            AddSystemLog(SpiLogType.Rx, hexResp);
            AddSystemLog(SpiLogType.Tx, "SPI:SENT?");
            string sentResp = conn.Serial.SendCommand("SPI:SENT?", 500, true);
            AddSystemLog(SpiLogType.Rx, sentResp);

            // Malformed tokens are dropped by the parser, so a partly bad reply still logs the
            // valid bytes.
            var rxBytes   = ParseHexBytesFromFirmware(hexResp);
            var sentBytes = ParseHexBytesFromFirmware(sentResp);
            AddSlaveLog(SpiLogType.Rx, FormatBytesHex(rxBytes));
            AddSlaveLog(SpiLogType.Tx, FormatBytesHex(sentBytes));
        }
        catch (Exception ex)
        {
            AddSystemLog(SpiLogType.Error, ex.Message);
        }
    }

    /// <summary>
    /// Safe to call before Initialize because of the null-conditional on the scheduler.
    /// </summary>
    private void StopSchedulerJobIfAny()
    {
        _scheduler?.RemoveJob(SlaveJobId);
    }

    /// <summary>
    /// Clears logs, devices, claims and flags but leaves the mode and snapshot as they are;
    /// ApplyEepromAfterReset supplies the new config.
    /// </summary>
    internal void ResetForBoardReset()
    {
        StopSchedulerJobIfAny();
        _conflicts.ReleaseAll(TabName);
        TransactionLog.Clear();
        TransactionLogText = "";
        SlaveLog.Clear();
        Devices.Clear();
        IsAddingDevice = false;
        RefreshCsPinOptions();
        IsStarted      = false;
        IsRestarting   = false;
        IsConfigLoading = false;
        StatusText     = "Reset";
        NotifyAllStates();
    }

    /// <summary>
    /// Applies the post-reset EEPROM snapshot without restoring saved slave devices.
    /// </summary>
    internal void ApplyEepromAfterReset(string spiEepromResponse)
    {
        AddSystemLog(SpiLogType.Rx, spiEepromResponse);
        // Passes no saved state, so no devices are restored after a reset.
        ParseAndApplyEepromState(spiEepromResponse, null);
    }

    /// <summary>
    /// Re-raises every computed property and command state, since these depend on the connection,
    /// flags and snapshot, which no generated attribute tracks.
    /// </summary>
    private void NotifyAllStates()
    {
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(CanConfigureControls));
        OnPropertyChanged(nameof(HasPendingChanges));
        OnPropertyChanged(nameof(CanApply));
        OnPropertyChanged(nameof(CanMasterOp));
        OnPropertyChanged(nameof(CanAddDevice));
        OnPropertyChanged(nameof(SpiPinInfo));
        OnPropertyChanged(nameof(SlaveInfoText));
        OnPropertyChanged(nameof(ActiveConfigBannerText));
        ApplyConfigurationCommand.NotifyCanExecuteChanged();
        ClearBuffersMasterCommand.NotifyCanExecuteChanged();
        // Each device's own commands depend on panel state, so they are refreshed too.
        foreach (var d in Devices) d.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Marshalled through the dispatcher because it is also called from background work such as the
    /// serial tasks and the poll callback.
    /// </summary>
    internal void AddSystemLog(SpiLogType type, string message) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            TransactionLog.Add(new SpiLogEntry(type, message));
            // Trims from the front: adding the 301st entry removes the oldest one.
            while (TransactionLog.Count > 300)
                TransactionLog.RemoveAt(0);
            RebuildTransactionLogText();
        });

    /// <summary>
    /// Regenerates the whole text from the list so removed entries disappear from it as well.
    /// </summary>
    private void RebuildTransactionLogText()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var e in TransactionLog)
            sb.AppendLine($"{e.Timestamp} {e.Message}");
        TransactionLogText = sb.ToString();
    }

    /// <summary>
    /// Capped at 200, trimmed from the front like the system log.
    /// </summary>
    private void AddSlaveLog(SpiLogType type, string message) =>
        System.Windows.Application.Current?.Dispatcher.Invoke(() =>
        {
            SlaveLog.Add(new SpiDeviceLogEntry(type, message));
            while (SlaveLog.Count > 200) SlaveLog.RemoveAt(0);
        });

    /// <summary>
    /// Fields are sent as the raw indices; for example Master speed 2, mode 0, order 0 gives
    /// "CONF:SPI:MASTER 2,0,0", and Slave mode 3, order 1 gives "CONF:SPI:SLAVE 3,1".
    /// </summary>
    private string BuildConfCommand() => IsMasterMode
        ? $"CONF:SPI:MASTER {MasterSpeed},{MasterSpiMode},{MasterBitOrder}"
        : $"CONF:SPI:SLAVE {SlaveSpiMode},{SlaveBitOrder}";

    private static string BuildMasterStatusText(int speed, int spiMode, int bitOrder) =>
        $"SPI Master — {SpeedLabel(speed)}, Mode {spiMode}, {BitOrderLabel(bitOrder)}";

    private static string BuildSlaveStatusText(int spiMode, int bitOrder) =>
        $"SPI Slave — Mode {spiMode}, {BitOrderLabel(bitOrder)}";

    /// <summary>
    /// Index 0 is the fastest; each step down halves the clock, and anything outside 0 to 5 shows
    /// as a dash.
    /// </summary>
    private static string SpeedLabel(int speed) => speed switch
    {
        0 => "4 MHz",
        1 => "2 MHz",
        2 => "1 MHz",
        3 => "500 kHz",
        4 => "250 kHz",
        5 => "125 kHz",
        _ => "—",
    };

    /// <summary>
    /// Only 0 maps to MSB; every other value shows as LSB.
    /// </summary>
    private static string BitOrderLabel(int order) => order == 0 ? "MSB" : "LSB";

    /// <summary>
    /// Null becomes empty, so a missing saved snapshot never matches a real one.
    /// </summary>
    private static string NormalizeSnapshot(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Parses a firmware EEPROM response to restore panel state on connect.
    /// Comma-separated: master "…MASTER…,speed,mode,order", slave "…SLAVE…,mode,order"; "OFF" means disabled.
    /// </summary>
    private static (SpiMode mode, int speed, int spiMode, int bitOrder) ParseEepromResponse(string response)
    {
        // Any response containing "OFF", in any case and any position, counts as disabled before
        // field parsing.
        if (string.IsNullOrWhiteSpace(response) || response.Contains("OFF", StringComparison.OrdinalIgnoreCase))
            return (SpiMode.Disabled, 0, 0, 0);

        // parts[0] carries the mode word; "SPI:SLAVE,2,LSB" splits into three parts and gives
        // Slave, mode 2, order 1.
        var parts   = response.Split(',');
        bool isMaster = parts[0].Contains("MASTER", StringComparison.OrdinalIgnoreCase);
        bool isSlave  = parts[0].Contains("SLAVE",  StringComparison.OrdinalIgnoreCase);
        if (!isMaster && !isSlave) return (SpiMode.Disabled, 0, 0, 0);

        // Master needs at least four parts and Slave at least three; shorter replies fall through
        // to Disabled.
        if (isMaster && parts.Length >= 4)
        {
            int speed   = ParseSpeedString(parts[1].Trim());
            // A non-numeric mode becomes 0, and out-of-range numbers are clamped, so "7" becomes
            // 3.
            int mode    = int.TryParse(parts[2].Trim(), out int m)  ? Math.Clamp(m, 0, 3) : 0;
            string ord  = parts[3].Trim();
            // "LSB" in any case or "1" means LSB (1); every other value, including "MSB", means 0.
            int    order = ord.Equals("LSB", StringComparison.OrdinalIgnoreCase) || ord == "1" ? 1 : 0;
            return (SpiMode.Master, speed, mode, order);
        }
        if (isSlave && parts.Length >= 3)
        {
            int    mode  = int.TryParse(parts[1].Trim(), out int m)  ? Math.Clamp(m, 0, 3) : 0;
            string ord   = parts[2].Trim();
            int    order = ord.Equals("LSB", StringComparison.OrdinalIgnoreCase) || ord == "1" ? 1 : 0;
            return (SpiMode.Slave, 0, mode, order);
        }
        return (SpiMode.Disabled, 0, 0, 0);
    }

    /// <summary>
    /// Accepts either a label such as "500kHz" (giving 3) or the raw index digit; anything
    /// unrecognized maps to 0.
    /// </summary>
    private static int ParseSpeedString(string s) => s.ToUpperInvariant() switch
    {
        "4MHZ" => 0, "2MHZ" => 1, "1MHZ" => 2,
        "500KHZ" => 3, "250KHZ" => 4, "125KHZ" => 5,
        "0" => 0, "1" => 1, "2" => 2, "3" => 3, "4" => 4, "5" => 5,
        _ => 0,
    };

    /// <summary>
    /// Drops the "[ERR]" marker and surrounding space, so "[ERR] busy" becomes "busy"; other text
    /// passes through unchanged.
    /// </summary>
    private static string CleanError(string msg) =>
        msg.StartsWith("[ERR]", StringComparison.OrdinalIgnoreCase) ? msg[5..].Trim() : msg;

    /// <summary>Parses a firmware CSV hex response like 0x2E,0xFF into bytes.</summary>
    private static List<byte> ParseHexBytesFromFirmware(string? hexResponse)
    {
        // An "[OK]" acknowledgement or a blank reply yields an empty list, which FormatBytesHex
        // logs as "(empty)".
        if (string.IsNullOrWhiteSpace(hexResponse) || hexResponse.Trim() == "[OK]")
            return new List<byte>();

        // Empty tokens from doubled commas are dropped by the split options.
        var tokens = hexResponse.Split(',', StringSplitOptions.RemoveEmptyEntries);
        var list   = new List<byte>();
        foreach (var token in tokens)
        {
            var t = token.Trim();
            if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
            // Tokens that are not a valid hex byte, such as "1FF", are skipped silently.
            if (byte.TryParse(t, System.Globalization.NumberStyles.HexNumber, null, out byte b))
                list.Add(b);
        }
        return list;
    }

    /// <summary>
    /// Produces "0x " followed by space-separated two-digit uppercase hex, e.g. bytes 0x2E and 0xFF
    /// become "0x 2E FF".
    /// </summary>
    private static string FormatBytesHex(List<byte> bytes) =>
        bytes.Count == 0 ? "(empty)" : "0x " + string.Join(" ", bytes.Select(b => $"{b:X2}"));

    /// <summary>
    /// Generated setters call these only when the value actually changes, so re-assigning the same
    /// value does not refresh Apply.
    /// </summary>
    partial void OnMasterSpeedChanged(int value)       => OnSettingChanged();
    partial void OnMasterSpiModeChanged(int value)     => OnSettingChanged();
    partial void OnMasterBitOrderChanged(int value)    => OnSettingChanged();
    partial void OnSlaveSpiModeChanged(int value)      => OnSettingChanged();
    partial void OnSlaveBitOrderChanged(int value)     => OnSettingChanged();
}
