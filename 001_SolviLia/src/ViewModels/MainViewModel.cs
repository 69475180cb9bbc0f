/*
 * The main window's view model. It follows whichever board connection the shared board manager
 * marks as active. For that board it re-raises the pass-through properties of its feature view
 * models, mirrors its log into a console list capped at 5000 entries, tracks its DAQ running flag,
 * and saves and restores its selected tab. It also watches board cards for restart and label
 * changes, disconnects boards lost over USB and shows an alert for them, copies license status
 * into bindable flags, and exports the console to a semicolon-separated file. Most event handlers
 * marshal their UI updates onto the dispatcher thread.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolviLia.Licensing;
using SolviLia.Services;
using SolviLia.ViewModels.Sequencer;

namespace SolviLia.ViewModels
{
    public partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Shared singleton instance; every Active* pass-through property reads its
        /// ActiveConnection on each get, so they only refresh when the constructor's handler raises
        /// PropertyChanged for them.
        /// </summary>
        private readonly BoardManager _boardManager = BoardManager.Instance;

        public BoardsPanelViewModel BoardsPanel { get; }
        public SequencerViewModel Sequencer { get; }
        public ObservableCollection<string> LogEntries { get; } = new();

        [ObservableProperty]
        private int _selectedTabIndex;
        /// <summary>
        /// The connection whose tab was last shown. The ActiveConnection handler compares against
        /// it to ignore repeated notifications for the same board, and uses it to know where to
        /// save the outgoing tab index.
        /// </summary>
        private BoardConnection _lastActiveConnection;
        /// <summary>
        /// True only while a newly active board's stored tab index is being restored, so
        /// OnSelectedTabIndexChanged does not treat the restore as a user tab switch.
        /// </summary>
        private bool _suppressTabSave;

        [ObservableProperty]
        private bool _autoScrollEnabled = true;

        [ObservableProperty]
        private bool _isDaqRunning;

        [ObservableProperty]
        private bool _isBoardRestarting;

        [ObservableProperty]
        private bool _isTrialMode;

        [ObservableProperty]
        private bool _isLicensed;

        [ObservableProperty]
        private bool _isTrialExpired;

        [ObservableProperty]
        private int _daysRemainingInTrial;

        [ObservableProperty]
        private string _hardwareIdDisplay = string.Empty;

        [ObservableProperty]
        private string _licenseTypeDisplay = string.Empty;

        /// <summary>App version string shown in the side panel (e.g. "v2.1")</summary>
        public string AppVersion
        {
            get
            {
                var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                return v is null ? "v?" : $"v{v.Major}.{v.Minor}";
            }
        }

        [ObservableProperty]
        private bool _boardInteractionEnabled;

        /// <summary>
        /// Board whose LogEntries collection is mirrored, kept together with its handler so the
        /// handler can be detached when the active board changes.
        /// </summary>
        private BoardConnection _trackedLogBoard;
        private System.Collections.Specialized.NotifyCollectionChangedEventHandler _boardLogHandler;

        /// <summary>
        /// DAQ view model whose running-state event is currently subscribed, kept with its handler
        /// for later detaching.
        /// </summary>
        private DaqViewModel _trackedDaq;
        private Action<bool> _daqRunningHandler;

        // ---- Per-board ViewModels (pass-through to ActiveConnection) ----
        public DioViewModel ActiveDio => _boardManager.ActiveConnection?.Dio;
        public AnalogViewModel ActiveAnalog => _boardManager.ActiveConnection?.Analog;
        public PwmViewModel ActivePwm => _boardManager.ActiveConnection?.Pwm;
        public SquareWaveViewModel ActiveSquareWave => _boardManager.ActiveConnection?.SquareWave;
        public DaqViewModel ActiveDaq => _boardManager.ActiveConnection?.Daq;
        public I2cViewModel ActiveI2c => _boardManager.ActiveConnection?.I2c;
        public SpiViewModel ActiveSpi => _boardManager.ActiveConnection?.Spi;
        /// <summary>
        /// Unlike the other pass-throughs, which return null without an active board, UART falls
        /// back to a standalone instance so its bindings always have a target.
        /// </summary>
        public UartViewModel ActiveUart => _boardManager.ActiveConnection?.Uart ?? _uartFallback;

        private readonly UartViewModel _uartFallback = new UartViewModel();

        public bool HasActiveBoard => _boardManager.ActiveConnection != null;

        public string ActiveBoardName => _boardManager.ActiveConnection?.Board.DisplayName ?? "";
        public string ActiveBoardPort => _boardManager.ActiveConnection?.Serial.PortName ?? "";

        /// <summary>Optional user-assigned label from the boards panel (empty if none).</summary>
        public string ActiveBoardLabel
        {
            get
            {
                var conn = _boardManager.ActiveConnection;
                if (conn is null) return "";
                // The label is found by matching the card's connection to the active one; a
                // missing card or a whitespace-only label both give an empty string.
                var card = BoardsPanel.Boards.FirstOrDefault(b => b.Connection == conn);
                if (card is null || string.IsNullOrWhiteSpace(card.Label)) return "";
                return card.Label;
            }
        }

        public MainViewModel()
        {
            BoardsPanel = new BoardsPanelViewModel();
            Sequencer = new SequencerViewModel(BoardsPanel);

            RefreshLicenseState();

            // Runs the whole active-board switch; steps run synchronously on the UI thread in this
            // order: save the old tab, notify bindings, restore the new tab, rebuild the log,
            // retarget DAQ tracking.
            _boardManager.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(BoardManager.ActiveConnection)) return;
                var conn = _boardManager.ActiveConnection;
                if (conn == _lastActiveConnection) return;
                var oldConn = _lastActiveConnection;
                _lastActiveConnection = conn;

                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // The outgoing tab is saved only if the old connection is still registered, so
                    // a board that has already been removed is not written to.
                    if (oldConn != null && _boardManager.Connections.Contains(oldConn))
                        oldConn.SelectedTabIndex = SelectedTabIndex;

                    OnPropertyChanged(nameof(ActiveDio));
                    OnPropertyChanged(nameof(ActiveAnalog));
                    OnPropertyChanged(nameof(ActivePwm));
                    OnPropertyChanged(nameof(ActiveSquareWave));
                    OnPropertyChanged(nameof(ActiveDaq));
                    OnPropertyChanged(nameof(ActiveI2c));
                    OnPropertyChanged(nameof(ActiveSpi));
                    OnPropertyChanged(nameof(ActiveUart));
                    OnPropertyChanged(nameof(HasActiveBoard));
                    OnPropertyChanged(nameof(ActiveBoardName));
                    OnPropertyChanged(nameof(ActiveBoardPort));
                    OnPropertyChanged(nameof(ActiveBoardLabel));

                    _suppressTabSave = true;
                    // A null connection, meaning no active board, falls back to tab 0.
                    try { SelectedTabIndex = conn?.SelectedTabIndex ?? 0; }
                    finally { _suppressTabSave = false; }

                    SyncLogToBoard(conn);
                    TrackDaqRunning(conn);
                });
            };

            // Cards added later get the handler and removed cards lose it; the loop below hooks
            // cards already present, which this event never reports.
            BoardsPanel.Boards.CollectionChanged += (_, e) =>
            {
                if (e.NewItems != null)
                    foreach (BoardCardViewModel b in e.NewItems)
                        b.PropertyChanged += OnBoardCardPropertyChanged;
                if (e.OldItems != null)
                    foreach (BoardCardViewModel b in e.OldItems)
                        b.PropertyChanged -= OnBoardCardPropertyChanged;
            };
            foreach (var b in BoardsPanel.Boards)
                b.PropertyChanged += OnBoardCardPropertyChanged;

            _boardManager.LogMessage += msg =>
            {
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    LogEntries.Add(msg);
                    // Trimming from the front keeps the newest 5000 entries; the 5001st addition
                    // removes the oldest.
                    while (LogEntries.Count > 5000)
                        LogEntries.RemoveAt(0);
                });
            };

            UsbWatcherService.Instance.BoardsLost += OnBoardsLost;
        }

        partial void OnSelectedTabIndexChanged(int value)
        {
            // Without this guard, restoring a tab would run the same write-back as a user switch;
            // user switches are stored on the active connection so returning to that board reopens
            // the same tab.
            if (_suppressTabSave) return;
            var conn = _boardManager.ActiveConnection;
            if (conn != null)
                conn.SelectedTabIndex = value;
        }

        private void SyncLogToBoard(BoardConnection conn)
        {
            // Unsubscribe from previous board's LogEntries
            if (_trackedLogBoard != null && _boardLogHandler != null)
                _trackedLogBoard.LogEntries.CollectionChanged -= _boardLogHandler;

            // The console is cleared and refilled from the new board's existing history before
            // live additions are attached.
            LogEntries.Clear();
            _trackedLogBoard = conn;
            if (conn == null) return;

            foreach (var entry in conn.LogEntries)
                LogEntries.Add(entry);

            // Only added items are copied; removals or resets on the board's collection are not
            // reflected, and the same 5000-entry cap applies.
            _boardLogHandler = (_, args) =>
            {
                if (args.NewItems == null) return;
                foreach (string item in args.NewItems)
                {
                    LogEntries.Add(item);
                    while (LogEntries.Count > 5000)
                        LogEntries.RemoveAt(0);
                }
            };
            conn.LogEntries.CollectionChanged += _boardLogHandler;
        }

        private void TrackDaqRunning(BoardConnection conn)
        {
            if (_trackedDaq != null && _daqRunningHandler != null)
                _trackedDaq.IsDaqRunningChanged -= _daqRunningHandler;

            // Detaching first, then clearing the handler, ensures at most one DAQ subscription
            // exists at a time.
            _trackedDaq = conn?.Daq;
            _daqRunningHandler = null;

            if (_trackedDaq == null)
            {
                IsDaqRunning = false;
                return;
            }

            // The current state is read immediately, so the flag is correct even before the first
            // change event arrives.
            IsDaqRunning = _trackedDaq.IsRunning;
            _daqRunningHandler = isRunning =>
                Application.Current?.Dispatcher.Invoke(() => IsDaqRunning = isRunning);
            _trackedDaq.IsDaqRunningChanged += _daqRunningHandler;
        }

        private void OnBoardCardPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BoardCardViewModel.IsRestarting))
            {
                // The flag is recomputed across all cards, so it stays true while any card is
                // still restarting after another finishes.
                Application.Current?.Dispatcher.Invoke(() =>
                    IsBoardRestarting = BoardsPanel.Boards.Any(b => b.IsRestarting));
                return;
            }

            if (e.PropertyName is nameof(BoardCardViewModel.Label) or nameof(BoardCardViewModel.Connection))
            {
                // Only a change on the card bound to the active connection refreshes the displayed
                // label.
                if (sender is BoardCardViewModel card && card.Connection == _boardManager.ActiveConnection)
                    Application.Current?.Dispatcher.Invoke(() => OnPropertyChanged(nameof(ActiveBoardLabel)));
            }
        }

        private void OnBoardsLost(System.Collections.Generic.IReadOnlyList<BoardConnection> lost)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Boards whose card reports IsRestarting at the moment of loss are recorded here
                // and later left out of the alert.
                var suppressedAlert = new System.Collections.Generic.HashSet<BoardConnection>();
                foreach (var conn in lost)
                {
                    var card = BoardsPanel.Boards.FirstOrDefault(b => b.Connection == conn);
                    if (card != null && card.IsRestarting)
                        suppressedAlert.Add(conn);
                }

                // Only connections still registered are handled; ToList takes a snapshot first
                // because handling a disconnect may modify Connections.
                foreach (var conn in lost.Where(c => BoardManager.Instance.Connections.Contains(c)).ToList())
                    BoardManager.Instance.HandleUnexpectedDisconnect(conn);

                var names = lost.Where(c => !suppressedAlert.Contains(c))
                                .Select(c => c.DisplayName)
                                .ToList();
                // No dialog appears when every lost board was restarting or the list is empty.
                if (names.Count == 0) return;

                // One board gets a single sentence; several get a bulleted list with one name per
                // line.
                string msg = names.Count == 1
                    ? $"Board ‘{names[0]}’ was unexpectedly disconnected."
                    : $"The following boards were unexpectedly disconnected:\n\n" +
                      string.Join("\n", names.Select(n => $"  • {n}"));

                System.Windows.MessageBox.Show(
                    msg, "USB Disconnect",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            });
        }

        /// <summary>
        /// Public so it can be called again after the license changes; BoardInteractionEnabled is
        /// true only for Trial or Licensed, so Expired and any other status disable board
        /// interaction.
        /// </summary>
        public void RefreshLicenseState()
        {
            IsTrialMode = LicenseService.Status == LicenseStatus.Trial;
            IsLicensed = LicenseService.Status == LicenseStatus.Licensed;
            IsTrialExpired = LicenseService.Status == LicenseStatus.Expired;
            DaysRemainingInTrial = LicenseService.DaysRemainingInTrial;
            HardwareIdDisplay = LicenseService.HardwareId;
            LicenseTypeDisplay = LicenseService.LicenseTypeDisplay;
            BoardInteractionEnabled = LicenseService.Status is LicenseStatus.Trial or LicenseStatus.Licensed;
        }

        [RelayCommand]
        private void ClearLog() => LogEntries.Clear();

        [RelayCommand]
        private void ExportLog()
        {
            var dlg = new SaveFileDialog
            {
                Title = "Export Console Log",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = $"SolviLia_Log_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
            };

            // The dialog returns null or false on cancel, and nothing is written in that case.
            if (dlg.ShowDialog() != true) return;

            try
            {
                // An existing file is overwritten, not appended to, and written as UTF-8.
                using var writer = new StreamWriter(dlg.FileName, false, System.Text.Encoding.UTF8);
                writer.WriteLine("Timestamp;Direction;Content");

                foreach (var entry in LogEntries)
                {
                    string timestamp = "";
                    string direction = "";
                    string content = "";

                    // An entry like "[12:00:01] TX: abc" splits into timestamp "[12:00:01]",
                    // direction TX and content "abc"; without "] " the timestamp is empty and the
                    // whole entry is classified.
                    int tsEnd = entry.IndexOf("] ");
                    var rest = tsEnd >= 0 ? entry[(tsEnd + 2)..] : entry;
                    timestamp = tsEnd >= 0 ? entry[..(tsEnd + 1)] : "";

                    if (rest.StartsWith("TX: "))
                    { direction = "TX"; content = rest[4..]; }
                    else if (rest.StartsWith("RX: "))
                    { direction = "RX"; content = rest[4..]; }
                    else if (rest.StartsWith("DAQ ← "))
                    { direction = "DAQ"; content = rest[6..]; }
                    else if (rest.StartsWith("[ERR]"))
                    { direction = "ERR"; content = rest; }
                    else
                    { direction = "INFO"; content = rest; }

                    // Content is quoted only when it contains the separator, with embedded quotes
                    // doubled: a;"b" becomes "a;""b""".
                    if (content.Contains(';'))
                        content = $"\"{content.Replace("\"", "\"\"")}\"";

                    writer.WriteLine($"{timestamp};{direction};{content}");
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Export failed: {ex.Message}",
                    "Export Error",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }
    }
}
