/*
 * Drives one board card in the boards panel: it picks a serial port, connects and disconnects
 * through the shared BoardManager, and keeps the card's label, Vref and per-panel settings so they
 * can be saved and restored. Connecting turns the stored panel configs into initial panel states
 * and hands BoardManager two callbacks, so a restart reported by the board can disconnect, wait,
 * find the port again and reconnect. BoardManager events keep Connection in step with the
 * manager's list of connections. The parent panel owns saving, the global "any board connecting"
 * lock and card removal, and calls OnParentLockChanged and Cleanup on this card.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Models;
using SolviLia.Services;
using SolviLia.Views;

namespace SolviLia.ViewModels
{
    public partial class BoardCardViewModel : ObservableObject
    {
        /// <summary>
        /// Parent panel. It persists the config, coordinates the shared connecting lock and removes
        /// cards; several Can* properties read its IsAnyConnecting flag.
        /// </summary>
        private readonly BoardsPanelViewModel _parent;
        /// <summary>
        /// Shared manager whose Connections collection and ActiveConnection property this card
        /// follows through the handlers subscribed in the constructor.
        /// </summary>
        private readonly BoardManager _boardManager = BoardManager.Instance;

        /// <summary>
        /// Fixed position of the card, used for the default label "Board N".
        /// </summary>
        public int BoardIndex { get; }

        /// <summary>
        /// User-edited name; every change is saved through the parent (see OnLabelChanged).
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayLabel))]
        private string _label;

        /// <summary>
        /// Live connection owned by BoardManager, or null while disconnected; nearly every status
        /// and button property is derived from it, so each one is re-notified when it changes.
        /// </summary>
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
        private BoardConnection _connection;

        /// <summary>
        /// True only while ConnectAsync runs; it is reported to the parent so that other cards lock
        /// their Connect, Remove and port controls.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanConnect))]
        [NotifyPropertyChangedFor(nameof(CanDisconnect))]
        [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
        [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
        private bool _isConnecting;

        /// <summary>
        /// Time of the last successful connect, shown as text and saved in the config.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(LastConnectedText))]
        private DateTime? _lastConnected;

        /// <summary>
        /// Ports from the latest scan; RefreshPortsAsync clears and refills it on the UI thread.
        /// </summary>
        public ObservableCollection<PortInfo> AvailablePorts { get; } = new();

        /// <summary>
        /// The chosen port; a change updates the stored port and board id and saves the config.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanConnect))]
        [NotifyPropertyChangedFor(nameof(BoardTypeText))]
        private PortInfo? _selectedPort;

        /// <summary>
        /// Board id used when the selected port has no detected board; it is updated from detection
        /// and from the connect handshake.
        /// </summary>
        private string _storedBoardId = "uno";
        /// <summary>
        /// Port name to reselect after a rescan or an app restart; it is also saved when no port is
        /// selected.
        /// </summary>
        private string _storedPortName = "";

        // Restart tracking — lets ChoosePortDuringRestart match the board that is coming back.
        private string? _restartOriginalPortName;
        private string? _restartOriginalBoardId;

        /// <summary>
        /// Wait after a reset before the board is spoken to again: 2000 ms for a board without
        /// native USB, 15000 ms for a native-USB board.
        /// </summary>
        private const int RestartSettleMsAvr = 2000;
        private const int RestartSettleMsNativeUsb = 15000;
        /// <summary>
        /// After the settle wait, HandleSpiRestartAsync scans up to 3 times, waiting 1500 ms
        /// between scans, so it waits at most 3000 ms more plus the scan time before it gives up.
        /// </summary>
        private const int RestartPollAttempts = 3;
        private const int RestartPollIntervalMs = 1500;
        /// <summary>
        /// Set for the whole restart sequence, from disconnect through reconnect; it blocks
        /// Connect, Disconnect, Remove and port changes, and it changes how ports are picked and
        /// how Vref state is kept.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanConnect))]
        [NotifyPropertyChangedFor(nameof(CanDisconnect))]
        [NotifyPropertyChangedFor(nameof(CanRemove))]
        [NotifyPropertyChangedFor(nameof(CanChangePort))]
        [NotifyPropertyChangedFor(nameof(ShowConnectButton))]
        [NotifyPropertyChangedFor(nameof(ShowDisconnectButton))]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private bool _isRestarting;

        /// <summary>
        /// Set when a restart ends without a connection; it is cleared by the next successful
        /// connect.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private bool _restartFailed;

        /// <summary>
        /// Set by ShowConnectError and cleared by DismissConnectError, by a new connection, by a
        /// new port choice or by a new connect attempt.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(StatusText))]
        private bool _connectFailed;

        /// <summary>
        /// Text for the connect-error banner; its wording depends on the failure cause.
        /// </summary>
        [ObservableProperty]
        private string _connectErrorMessage = string.Empty;

        /// <summary>
        /// True only for the "not running SolviLia firmware" cause, which the view can use to offer
        /// flashing.
        /// </summary>
        [ObservableProperty]
        private bool _connectErrorShowFlashing;

        /// <summary>
        /// Vref currently shown; the Increment and Decrement commands change it locally, and only
        /// SetVref sends it to the board.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsVrefModified))]
        private double _vref = 5.0;

        /// <summary>
        /// Vref to restore on the next connect and to save while disconnected; a value of zero or
        /// below falls back to 5.0.
        /// </summary>
        private double _storedVref = 5.0;

        [ObservableProperty]
        private bool _showVrefWarning;

        /// <summary>
        /// True after a local Vref change that has not yet been accepted by the board; it is the
        /// CanExecute of SetVrefCommand.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(SetVrefCommand))]
        private bool _isVrefPendingSet;

        /// <summary>
        /// Set when the user dismisses the low-Vref warning, so that later SetVref calls do not
        /// show it again until the next connect or disconnect.
        /// </summary>
        private bool _vrefWarningAcknowledged;

        /// <summary>
        /// Compares the shown Vref with the board's default within 0.001 V, so rounding noise does
        /// not count: 3.3 against 5.0 is modified, while 4.9999 against 5.0 is not.
        /// </summary>
        public bool IsVrefModified => Connection != null && Math.Abs(Vref - Connection.Board.VrefDefault) > 0.001;

        public string StoredPortName => _storedPortName;

        /// <summary>
        /// Saved per-panel settings used while no live connection state exists; the constructor,
        /// ApplyPanelConfig and ClearPanelConfig replace them, and ConnectAsync turns them into
        /// initial panel states.
        /// </summary>
        private DioConfig _dioConfig = new();
        private AnalogConfig _analogConfig = new();
        private PwmConfig _pwmConfig = new();
        private SquareWaveConfig _squareWaveConfig = new();
        private DaqConfig _daqConfig = new();
        private SpiConfig _spiConfig = new();
        private I2cConfig _i2cConfig = new();
        private UartConfig _uartConfig = new();

        // Captured when Connection becomes null so restart/config paths can still
        // resolve a board definition.
        private BoardConnection? _lastKnownConnection;

        // Single Board Info window per card — opening the button again re-focuses
        // the existing window instead of spawning a second one.
        private BoardInfoWindow? _boardInfoWindow;

        // --- Computed properties ---

        public string DisplayLabel => string.IsNullOrWhiteSpace(Label) ? $"Board {BoardIndex}" : Label;

        public bool IsConnected => Connection != null;

        /// <summary>
        /// Active means this card's connection is the one the manager currently marks as active; it
        /// is re-notified through OnBoardManagerPropertyChanged.
        /// </summary>
        public bool IsActive => IsConnected && _boardManager.ActiveConnection == Connection;

        /// <summary>
        /// Connect needs a selected port that no other connection holds, no connect in progress
        /// anywhere, and no restart running on this card.
        /// </summary>
        public bool CanConnect => SelectedPort != null && !IsConnecting && !IsConnected && !IsRestarting
                                  && !_parent.IsAnyConnecting
                                  && !IsSelectedPortInUseByAnotherBoard();

        public bool CanDisconnect => IsConnected && !IsConnecting && !IsRestarting;

        public bool CanRemove => !_parent.IsAnyConnecting && !IsRestarting;

        public bool CanChangePort => !IsConnected && !_parent.IsAnyConnecting && !IsRestarting;

        public bool ShowConnectButton => !IsConnected && !IsConnecting && !IsRestarting;

        public bool ShowDisconnectButton => IsConnected && !IsConnecting && !IsRestarting;

        /// <summary>
        /// Priority order: restarting first, then restart failure, then connect failure, and only
        /// then the plain connected state.
        /// </summary>
        public string StatusText
        {
            get
            {
                if (IsRestarting) return "Restarting…";
                if (RestartFailed) return "Restart failed — click Connect to retry";
                if (ConnectFailed) return "Connection failed";
                return IsConnected ? "Connected" : "Disconnected";
            }
        }

        /// <summary>
        /// Formats the time as day.month.year with hours and minutes.
        /// </summary>
        public string LastConnectedText => LastConnected.HasValue
            ? $"Last: {LastConnected:dd.MM.yyyy HH:mm}"
            : "Never connected";

        public string BoardTypeText => Connection?.Board.DisplayName ?? "";

        /// <summary>
        /// Shortens the firmware string returned by the handshake for the card.
        /// </summary>
        public string FirmwareText
        {
            get
            {
                var version = Connection?.FirmwareVersion ?? "";
                if (string.IsNullOrEmpty(version)) return "";

                // Takes the text after "FW:" up to the first comma: "X, FW: 1.4.0, Y" gives "FW:
                // 1.4.0". Without that marker the string is cut to its first 16 characters.
                var fwIdx = version.IndexOf("FW:", StringComparison.OrdinalIgnoreCase);
                if (fwIdx >= 0)
                {
                    var after = version[(fwIdx + 3)..].Trim();
                    var comma = after.IndexOf(',');
                    var fw = comma >= 0 ? after[..comma] : after;
                    return $"FW: {fw}";
                }

                return version.Length > 16 ? version[..16] : version;
            }
        }

        // --- Constructor ---

        public BoardCardViewModel(BoardsPanelViewModel parent, int boardIndex, BoardConfig? config = null)
        {
            // A null config gives label "Board N", board id "uno", an empty port, never connected,
            // and default panel settings.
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

            // As in ApplyPanelConfig, a Vref of zero or below falls back to 5.0.
            _storedVref = config?.Vref > 0 ? config.Vref : 5.0;

            // Subscribes to the singleton manager; Cleanup must unsubscribe, or the manager keeps
            // the card alive and keeps calling it after the card is removed.
            _boardManager.Connections.CollectionChanged += OnConnectionsChanged;
            _boardManager.PropertyChanged += OnBoardManagerPropertyChanged;

            // Starts a port scan without awaiting it; the scan tries to reselect the stored port
            // name and otherwise selects the first Arduino port.
            RefreshPortsAsync(_storedPortName);
        }

        // --- Property change hooks ---

        partial void OnLabelChanged(string value)
        {
            // Each label change writes the whole config through the parent.
            _parent.SaveConfig();
        }

        /// <summary>
        /// A new connection clears both failure flags, so StatusText then reads "Connected".
        /// </summary>
        partial void OnConnectionChanged(BoardConnection oldValue, BoardConnection newValue)
        {
            if (newValue != null)
            {
                RestartFailed = false;
                ConnectFailed = false;
                return;
            }

            // The current Vref is kept in _storedVref for the next connect, also during a restart,
            // whose reconnect restores it. On a real disconnect the display returns to 5.0; during a
            // restart the rest of the Vref state is left as is.
            if (oldValue != null) _storedVref = Vref;
            if (oldValue != null && !IsRestarting)
            {
                _vref = 5.0;
                OnPropertyChanged(nameof(Vref));
                OnPropertyChanged(nameof(IsVrefModified));
                ShowVrefWarning = false;
                _vrefWarningAcknowledged = false;
                IsVrefPendingSet = false;
            }
        }

        /// <summary>
        /// Lets the parent recompute its shared connecting lock and refresh the other cards.
        /// </summary>
        partial void OnIsConnectingChanged(bool value)
        {
            _parent.OnBoardConnectingChanged();
        }

        /// <summary>
        /// Picking another port hides a previous connect error because it referred to the old port.
        /// </summary>
        partial void OnSelectedPortChanged(PortInfo? value)
        {
            if (ConnectFailed) DismissConnectError();

            if (value != null)
            {
                // Keeps the name and, when one was detected, the board id, so they survive a
                // rescan or a save while no port is selected.
                _storedPortName = value.PortName;
                if (value.DetectedBoard != null)
                    _storedBoardId = value.DetectedBoard.Id;
            }

            // Re-notifies BoardTypeText and saves the config through the parent.
            OnPropertyChanged(nameof(BoardTypeText));
            _parent.SaveConfig();
        }

        partial void OnVrefChanged(double value)
        {
            OnPropertyChanged(nameof(IsVrefModified));
        }

        // --- Event handlers ---

        private void OnConnectionsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Only removals matter here: when the manager drops this card's connection, the card
            // keeps it as the last known connection and shows itself as disconnected.
            if (e.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Remove && Connection != null)
            {
                foreach (BoardConnection removed in e.OldItems ?? System.Array.Empty<object>())
                {
                    if (removed != null && removed == Connection)
                    {
                        _lastKnownConnection = removed;
                        Connection = null;
                    }
                }
            }
            // Any change to the collection can free or take a port, so the Connect availability is
            // recomputed every time.
            OnPropertyChanged(nameof(CanConnect));
        }

        /// <summary>
        /// Compares port names case-insensitively and skips this card's own connection, so a
        /// connected card never blocks itself.
        /// </summary>
        private bool IsSelectedPortInUseByAnotherBoard()
        {
            if (SelectedPort == null) return false;
            var portName = SelectedPort.PortName;
            foreach (var other in _boardManager.Connections)
            {
                if (other == Connection) continue;
                if (string.Equals(other.Serial.PortName, portName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private void OnBoardManagerPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of the active connection affects this card's IsActive.
            if (e.PropertyName == nameof(BoardManager.ActiveConnection))
                OnPropertyChanged(nameof(IsActive));
        }

        // --- Commands ---

        /// <summary>
        /// Steps Vref up by 0.1 V, capped at 5.0 V. The new value is sent to the
        /// board with SetVref.
        /// </summary>
        [RelayCommand]
        private void IncrementVref()
        {
            // Rounds to one decimal after clamping, so repeated steps do not build up
            // floating-point error: 4.3 + 0.1 gives 4.4, and 4.95 + 0.1 is clamped to 5.0.
            Vref = Math.Round(Math.Min(Vref + 0.1, 5.0), 1);
            // Enables SetVref; the board keeps its previous value until that command runs.
            IsVrefPendingSet = true;
        }

        [RelayCommand]
        private void DecrementVref()
        {
            // Lower bound is 0.1 V, so Vref never reaches zero or below from this command.
            Vref = Math.Round(Math.Max(Vref - 0.1, 0.1), 1);
            IsVrefPendingSet = true;
        }

        /// <summary>
        /// Sends the shown Vref to the board and, once the board accepts it, passes it to the
        /// analog and DAQ panels.
        /// </summary>
        [RelayCommand(CanExecute = nameof(IsVrefPendingSet))]
        private async Task SetVrefAsync()
        {
            // Copies Connection to a local first, so a disconnect during the await cannot switch
            // the command to null.
            var conn = Connection;
            if (conn == null) return;

            try
            {
                // Formats with the invariant culture, so the value goes out as "3.3" and not "3,3"
                // on locales that use a decimal comma.
                var resp = await Task.Run(() => conn.Serial.SendCommand(FormattableString.Invariant($"CONF:ANALOG:VREF {Vref:F1}")));
                // An "[ERR]" reply leaves IsVrefPendingSet true, so the Set button stays enabled
                // and the user can retry.
                if (resp.StartsWith("[ERR]")) return;
                IsVrefPendingSet = false;

                // The panels receive the new reference only after the board has accepted it.
                conn.Analog.UpdateVref(Vref);
                conn.Daq.UpdateVref(Vref);

                // The warning shows only when Vref is below the board default, the board has
                // warning text, and it was not acknowledged since the last connect or disconnect
                // (a restart's reconnect keeps it).
                if (Vref < conn.Board.VrefDefault - 0.001
                    && !string.IsNullOrEmpty(conn.Board.VrefWarning)
                    && !_vrefWarningAcknowledged)
                {
                    ShowVrefWarning = true;
                }
                else
                {
                    ShowVrefWarning = false;
                }
            }
            catch { }
        }

        [RelayCommand]
        private void AcknowledgeVrefWarning()
        {
            // Dismissing the warning also suppresses it for later SetVref calls until the next
            // connect or disconnect.
            ShowVrefWarning = false;
            _vrefWarningAcknowledged = true;
        }

        /// <summary>
        /// Connects the selected port through BoardManager with the saved panel settings, then
        /// restores Vref; a failure outside a restart shows an error banner.
        /// </summary>
        [RelayCommand]
        private async Task ConnectAsync()
        {
            // Repeats the CanConnect checks, because the command can also be invoked from code, as
            // the restart path does.
            if (SelectedPort == null || IsConnecting || IsConnected) return;
            if (IsSelectedPortInUseByAnotherBoard()) return;
            // An expired license shows the trial dialog instead of connecting.
            if (Licensing.LicenseService.Status == Licensing.LicenseStatus.Expired) { ShowTrialExpiredDialog(); return; }

            if (ConnectFailed) DismissConnectError();

            // Setting this notifies the parent, which locks the other cards for the duration of
            // the connect.
            IsConnecting = true;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                var portName = SelectedPort.PortName;
                // Prefers the board detected on the port and falls back to the stored board id.
                var boardDef = SelectedPort.DetectedBoard
                               ?? BoardDefinitionService.Instance.GetByIdOrDefault(_storedBoardId);
                // On a reconnect (also after an SPI restart) the last connection's panel states
                // are what ToConfig reports, so they are what the panels come back with.
                if (_lastKnownConnection != null) ApplyPanelConfig(ToConfig());
                // Hydrate the manager-owned panel states from the saved config.
                Models.DioPanelState? initialDioState = ConfigService.RestoreDioPanelState(_dioConfig, boardDef);
                // Each panel state is rebuilt from its saved config; the analog, PWM and
                // square-wave states also take the board definition.
                Models.AnalogPanelState? initialAnalogState = ConfigService.RestoreAnalogPanelState(_analogConfig, boardDef);
                Models.PwmPanelState? initialPwmState = ConfigService.RestorePwmPanelState(_pwmConfig, boardDef);
                Models.SquareWavePanelState? initialSquareWaveState = ConfigService.RestoreSquareWavePanelState(_squareWaveConfig, boardDef);
                Models.DaqPanelState? initialDaqState = ConfigService.RestoreDaqPanelState(_daqConfig);
                Models.SpiPanelState? initialSpiState = ConfigService.RestoreSpiPanelState(_spiConfig);
                // Passed to the manager, which can use it to run the full restart handling for
                // this port.
                Func<Task> spiReconnectCallback = () => HandleSpiRestartAsync(portName);
                // The manager can report restart progress from a background thread, so the flag is
                // set through the dispatcher.
                Action<bool> spiSetRestartingCallback = restarting =>
                {
                    Application.Current?.Dispatcher.Invoke(() => IsRestarting = restarting);
                };
                // The connect itself runs off the UI thread; a null result means the connect
                // failed, and the manager keeps the failure cause in LastConnectFailure.
                var result = await Task.Run(() => _boardManager.Connect(
                    portName,
                    boardDef,
                    initialDioState,
                    initialAnalogState,
                    initialPwmState,
                    initialDaqState,
                    initialSquareWaveState,
                    initialSpiState,
                    spiReconnectCallback,
                    spiSetRestartingCallback,
                    _uartConfig));

                if (result != null)
                {
                    // I2C settings are applied only when the saved config differs from a disabled
                    // mode with no devices.
                    if (_i2cConfig.Mode != "Disabled" || _i2cConfig.Devices.Count > 0)
                        result.I2c.ApplyInitialConfig(_i2cConfig);

                    // Cleared so that ToConfig reads the new connection's states, not those of the
                    // earlier one.
                    _lastKnownConnection = null;
                    Connection = result;
                    // The handshake may have named another board than the port caption did.
                    _storedBoardId = result.Board.Id;
                    LastConnected = DateTime.Now;

                    var boardDefault = result.Board.VrefDefault;
                    // Restores the stored Vref only if it differs from the new board's default by
                    // more than 0.001 V: a stored 3.3 V on a 5.0 V board gives 3.3, and a stored
                    // 5.0 gives the board default.
                    double vrefToRestore = Math.Abs(_storedVref - boardDefault) > 0.001
                        ? _storedVref
                        : boardDefault;

                    // The backing field is written directly, so the Vref change hook does not run,
                    // and the two notifications follow by hand.
                    _vref = vrefToRestore;
                    OnPropertyChanged(nameof(Vref));
                    OnPropertyChanged(nameof(IsVrefModified));
                    // The reconnect of a restart keeps the acknowledgement given before it.
                    if (!IsRestarting) _vrefWarningAcknowledged = false;
                    ShowVrefWarning = false;

                    // Marks Vref as pending so the board receives it through SetVrefAsync right
                    // away, even when it equals the default.
                    IsVrefPendingSet = true;
                    await SetVrefAsync();

                    _parent.SaveConfig();
                }
                else if (!IsRestarting)
                {
                    // A failure during a restart shows no banner; HandleSpiRestartAsync reports it
                    // as RestartFailed instead.
                    ShowConnectError(_boardManager.LastConnectFailure, portName);
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex);
                // An exception after a successful connect, or during a restart, shows no connect
                // banner.
                if (!IsConnected && !IsRestarting)
                    ShowConnectError(BoardManager.ConnectFailureCause.Unknown, SelectedPort?.PortName);
            }
            finally
            {
                IsConnecting = false;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds the banner text for the failure cause; a blank port name becomes "the selected
        /// port".
        /// </summary>
        private void ShowConnectError(BoardManager.ConnectFailureCause cause, string? portName)
        {
            var portLabel = string.IsNullOrWhiteSpace(portName) ? "the selected port" : portName;
            string message;
            switch (cause)
            {
                case BoardManager.ConnectFailureCause.NotSolviLiaFirmware:
                    message = "This board isn't running SolviLia firmware yet. Flash it from Tools ▸ Flashing.";
                    break;
                case BoardManager.ConnectFailureCause.PortBusy:
                    message = $"{portLabel} is in use by another program. Close it and try again.";
                    break;
                case BoardManager.ConnectFailureCause.PortUnavailable:
                    message = $"No board responded on {portLabel}. Check the cable and that you picked the right port.";
                    break;
                default:
                    message = $"Couldn't connect on {portLabel}. Check the cable and try again.";
                    break;
            }

            ConnectErrorMessage = message;
            ConnectErrorShowFlashing = cause == BoardManager.ConnectFailureCause.NotSolviLiaFirmware;
            ConnectFailed = true;
        }

        [RelayCommand]
        private void DismissConnectError()
        {
            ConnectFailed = false;
            ConnectErrorMessage = string.Empty;
            ConnectErrorShowFlashing = false;
        }

        [RelayCommand]
        private void OpenFlashing()
        {
            // An expired license shows the trial dialog and stops before the flashing window
            // opens.
            if (Licensing.LicenseService.Status == Licensing.LicenseStatus.Expired) { TrialExpiredDialog.ShowIfExpired(); return; }
            var win = new FlashingWindow(BoardDefinitionService.Instance) { Owner = System.Windows.Application.Current?.MainWindow };
            win.ShowDialog();
        }

        [RelayCommand]
        private void Disconnect()
        {
            if (Connection == null) return;
            // The card does not clear Connection here; it follows from the manager's removal event
            // through OnConnectionsChanged.
            _boardManager.Disconnect(Connection);
        }

        /// <summary>
        /// After the user confirms, resets the board and puts the card back in a usable state
        /// without disconnecting.
        /// </summary>
        [RelayCommand]
        private async Task ResetBoardAsync()
        {
            var conn = Connection;
            if (conn == null) return;

            var dlg = new Views.ResetConfirmationDialog { Owner = System.Windows.Application.Current.MainWindow };
            if (dlg.ShowDialog() != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Panel and pin-claim state is torn down after the reset command is sent and
                // before the settle delay. It is rebuilt only after the board has had the restart
                // settle time to come back, the longer one for a native-USB board.
                await Task.Run(() => conn.Serial.SendCommand("*RST", RestartSettleMsAvr));

                // Releases the pin claims of every conflict-tracked tab, so panels rebuilt after
                // the reset can claim the pins again.
                foreach (var tab in BoardManager.PinConflictTabs)
                    conn.Conflicts.ReleaseAll(tab);

                // Pauses scheduled work and resets each panel's state before the board comes back,
                // so nothing talks to the board while it reboots.
                conn.Scheduler.PauseAll();
                conn.Daq.ResetForBoardReset();
                conn.Dio.ResetForBoardReset();
                conn.Analog.ResetForBoardReset();
                conn.Pwm.ResetForBoardReset();
                conn.SquareWave.ResetForBoardReset();
                conn.Spi.ResetForBoardReset();
                conn.I2c.ResetForBoardReset();
                conn.Uart.ResetForBoardReset();

                // The same settle times as for a restart: 15000 ms for a native-USB board, 2000 ms
                // otherwise.
                await Task.Delay(conn.Board.IsNativeUsb ? RestartSettleMsNativeUsb : RestartSettleMsAvr);

                // Once the board is up, the card resends DEBUG:ON, reads the SPI config stored on
                // the board back into the SPI panel and claims the UART and I2C pins again.
                await Task.Run(() => conn.Serial.SendCommand("DEBUG:ON"));
                var spiGetResponse = await Task.Run(() => conn.Serial.SendCommand("CONF:SPI:GET?", RestartSettleMsAvr));
                conn.Spi.ApplyEepromAfterReset(spiGetResponse);
                conn.Uart.ClaimScpiPins(conn.Board);

                foreach (int pin in conn.Board.I2cPins)
                    conn.Conflicts.TryClaim(pin, "I2C");

                // A reset returns the board to its default Vref, so the shown value is set to
                // match and then sent again to keep the panels in step.
                _vref = conn.Board.VrefDefault;
                OnPropertyChanged(nameof(Vref));
                OnPropertyChanged(nameof(IsVrefModified));
                ShowVrefWarning = false;

                IsVrefPendingSet = true;
                await SetVrefAsync();
            }
            catch { }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Shows the trial-expired dialog; ConnectAsync uses it when the license status reads
        /// expired.
        /// </summary>
        private void ShowTrialExpiredDialog()
        {
            Views.TrialExpiredDialog.ShowIfExpired();
        }

        /// <summary>
        /// Called when the board restarts on its own. Disconnects, waits for the
        /// board to come back, then reconnects.
        /// </summary>
        private async Task HandleSpiRestartAsync(string? portName)
        {
            // Capture the board identity before anything is touched: once
            // Disconnect() runs below, Connection is null.
            BoardDefinition def = Connection?.Board
                                  ?? _lastKnownConnection?.Board
                                  ?? BoardDefinitionService.Instance.GetByIdOrDefault(_storedBoardId);
            // Settle time and the board id to match are taken before the disconnect, from the live
            // connection, the last known one, or the stored board id, in that order.
            var originalBoardId = def.Id;
            int settleMs = def.IsNativeUsb ? RestartSettleMsNativeUsb : RestartSettleMsAvr;

            // State changes, the cursor and the disconnect run on the UI thread, since this method
            // can be called from the manager's thread.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                RestartFailed = false;
                IsRestarting = true;
                _restartOriginalPortName = portName;
                _restartOriginalBoardId = originalBoardId;
                Mouse.OverrideCursor = Cursors.Wait;
                // After this, Connection becomes null through the manager's removal event, which
                // is why the board was captured above.
                if (Connection != null)
                    _boardManager.Disconnect(Connection);
            });

            try
            {
                await Task.Delay(settleMs);

                // Native-USB boards (Leonardo/Micro/Pro Micro/SparkFun) can give the
                // OS visible cold-attach delay regardless of our wait budget; poll
                // briefly instead of giving up after a single 1.5s window.
                for (int attempt = 0; attempt < RestartPollAttempts; attempt++)
                {
                    // While IsRestarting is true, this scan picks the port with
                    // ChoosePortDuringRestart, which leaves SelectedPort null when it cannot match
                    // the board.
                    await RefreshPortsAsync(portName);
                    if (SelectedPort != null) break;
                    // Waits between attempts but not after the last one.
                    if (attempt < RestartPollAttempts - 1)
                        await Task.Delay(RestartPollIntervalMs);
                }

                // Runs even when no port was found. ConnectAsync then returns at once with
                // Connection null, and the finally block turns that into RestartFailed. It runs on
                // the UI thread, since it sets the cursor and bound state.
                await (Application.Current?.Dispatcher.Invoke(ConnectAsync) ?? ConnectAsync());
            }
            finally
            {
                // Runs on success, failure or exception. The restart fields are cleared so a later
                // plain port scan does not use them, and RestartFailed is set only when no
                // connection came back.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    var success = Connection != null;
                    IsRestarting = false;
                    _restartOriginalPortName = null;
                    _restartOriginalBoardId = null;
                    Mouse.OverrideCursor = null;
                    if (!success) RestartFailed = true;
                });
            }
        }

        /// <summary>
        /// The parent removes the card; errors are sent to the crash logger instead of escaping the
        /// command.
        /// </summary>
        [RelayCommand]
        private async Task RemoveAsync()
        {
            try
            {
                await _parent.RemoveBoardAsync(this);
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex);
            }
        }

        [RelayCommand]
        private void MakeActive()
        {
            // Makes this card's connection the manager's active one; the manager event then
            // updates IsActive on every card.
            if (IsConnected && Connection != null)
                _boardManager.ActiveConnection = Connection;
        }

        /// <summary>
        /// Opens the board info window. Only available when connected.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanOpenBoardInfo))]
        private void OpenBoardInfo()
        {
            // Singleton — re-activate if the window is already open.
            if (_boardInfoWindow != null)
            {
                _boardInfoWindow.Activate();
                return;
            }

            // Defensive guard — the CanExecute guard already prevents this.
            if (Connection == null)
                return;

            var vm = new BoardInfoViewModel(Connection, this);
            _boardInfoWindow = new BoardInfoWindow(vm);
            // Clearing the field when the window closes lets the next click open a new window.
            _boardInfoWindow.Closed += (_, _) => _boardInfoWindow = null;
            _boardInfoWindow.Show();
        }

        /// <summary>
        /// CanExecute of OpenBoardInfoCommand; it is re-queried whenever Connection changes.
        /// </summary>
        private bool CanOpenBoardInfo() => IsConnected;

        [RelayCommand]
        private async Task RefreshPortsForCardAsync()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                try
                {
                    // Tries to keep the current port, or the stored one when nothing is selected.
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

        /// <summary>
        /// Scans ports off the UI thread, then rebuilds AvailablePorts and picks a port on the UI
        /// thread.
        /// </summary>
        private async Task RefreshPortsAsync(string? preferPortName)
        {
            var ports = await Task.Run(SerialService.ScanPorts);
            Application.Current?.Dispatcher.Invoke(() =>
            {
                AvailablePorts.Clear();
                // Ports held by other connections; they are hidden only during a restart, so the
                // restarting board cannot attach to another board's port.
                var otherOwnedPorts = _boardManager.Connections
                    .Where(c => c != Connection)
                    .Select(c => c.Serial.PortName)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                foreach (var p in ports)
                {
                    if (IsRestarting && otherOwnedPorts.Contains(p.PortName)) continue;
                    AvailablePorts.Add(p);
                }

                // A restart selects only a port that matches the board (see
                // ChoosePortDuringRestart) and skips the Arduino fallback below.
                if (IsRestarting)
                {
                    SelectedPort = ChoosePortDuringRestart(preferPortName, otherOwnedPorts);
                    return;
                }

                // Outside a restart the preferred name must match exactly, letter case included;
                // without a match SelectedPort becomes null, and the next step may then pick the
                // first Arduino port.
                if (preferPortName != null)
                    SelectedPort = AvailablePorts.FirstOrDefault(p => p.PortName == preferPortName);

                if (SelectedPort == null)
                    SelectedPort = AvailablePorts.FirstOrDefault(p => p.IsArduino);
            });
        }

        /// <summary>
        /// Returns the port the restarting board most likely came back on, or null when there is no
        /// single clear match.
        /// </summary>
        private PortInfo? ChoosePortDuringRestart(string? preferPortName, HashSet<string> otherOwnedPorts)
        {
            // Takes the original port name first, ignoring letter case.
            if (!string.IsNullOrEmpty(preferPortName))
            {
                var byName = AvailablePorts.FirstOrDefault(p =>
                    p.PortName.Equals(preferPortName, StringComparison.OrdinalIgnoreCase));
                if (byName != null) return byName;
            }

            // Native-USB fallback: the port name can renumber across reset. Only
            // accept a new port if it's an Arduino-class device and matches the
            // board we expected to come back on; otherwise refuse to auto-attach.
            if (!string.IsNullOrEmpty(_restartOriginalBoardId))
            {
                var candidates = AvailablePorts.Where(p =>
                    p.IsArduino &&
                    !otherOwnedPorts.Contains(p.PortName) &&
                    p.DetectedBoard != null &&
                    p.DetectedBoard.Id.Equals(_restartOriginalBoardId, StringComparison.OrdinalIgnoreCase)).ToList();
                // More than one matching candidate is as ambiguous as none: if two free ports both
                // show the expected board id, the method returns null.
                if (candidates.Count == 1) return candidates[0];
            }
            return null;
        }

        // --- Config ---

        public BoardConfig ToConfig()
        {
            var conn = Connection ?? _lastKnownConnection;
            var dioConfig = conn?.DioState != null
                ? ConfigService.CaptureDioConfig(conn.DioState, conn.Board)
                : _dioConfig;
            var analogConfig = conn?.AnalogState != null
                ? ConfigService.CaptureAnalogConfig(conn.AnalogState, conn.Board)
                : _analogConfig;
            var pwmConfig = conn?.PwmState != null
                ? ConfigService.CapturePwmConfig(conn.PwmState, conn.Board)
                : _pwmConfig;
            var squareWaveConfig = conn?.SquareWaveState != null
                ? ConfigService.CaptureSquareWaveConfig(conn.SquareWaveState)
                : _squareWaveConfig;
            var daqConfig = conn?.DaqState != null
                ? ConfigService.CaptureDaqConfig(conn.DaqState)
                : _daqConfig;
            var spiConfig = conn?.SpiState != null
                ? ConfigService.CaptureSpiConfig(conn.SpiState)
                : _spiConfig;
            var i2cConfig = conn?.I2c != null
                ? conn.I2c.CaptureConfig()
                : _i2cConfig;
            // Disconnect detaches the UART panel back to its default channel, so a gone connection's
            // settings are the ones captured before that.
            var uartConfig = Connection?.Uart != null
                ? Connection.Uart.CaptureConfig()
                : conn?.Uart?.DetachedConfig ?? _uartConfig;
            // Port and board id fall back to the stored values when no port is selected; Vref is
            // the shown value while connected and the stored value otherwise.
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

        /// <summary>
        /// Only identity and port, without panel settings or Vref, for the session list.
        /// </summary>
        public SessionBoardEntry ToSessionEntry()
        {
            return new SessionBoardEntry
            {
                Label = Label,
                PortName = SelectedPort?.PortName ?? _storedPortName,
                BoardId = SelectedPort?.DetectedBoard?.Id ?? _storedBoardId,
                LastConnected = LastConnected,
            };
        }

        /// <summary>
        /// Resets the stored panel settings and Vref to defaults; the live connection state is left
        /// as it is.
        /// </summary>
        public void ClearPanelConfig()
        {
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

        /// <summary>
        /// Replaces the stored panel settings and Vref with those of the given config; ConnectAsync
        /// uses it to take the last connection's states before it rebuilds the panels.
        /// </summary>
        public void ApplyPanelConfig(BoardConfig config)
        {
            _storedVref = config.Vref > 0 ? config.Vref : 5.0;
            // ToConfig would otherwise still read the states of the connection before this config.
            _lastKnownConnection = null;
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
        /// Called by the parent when its connecting lock changes, since these properties read it.
        /// </summary>
        public void OnParentLockChanged()
        {
            OnPropertyChanged(nameof(CanConnect));
            OnPropertyChanged(nameof(CanRemove));
            OnPropertyChanged(nameof(CanChangePort));
        }

        /// <summary>
        /// Detaches the card from the manager events and closes its Board Info window; it is needed
        /// before the card is dropped.
        /// </summary>
        public void Cleanup()
        {
            _boardManager.Connections.CollectionChanged -= OnConnectionsChanged;
            _boardManager.PropertyChanged -= OnBoardManagerPropertyChanged;
            _boardInfoWindow?.Close();
            _boardInfoWindow = null;
        }
    }
}
