/*
 * Drives a firmware-flashing screen: it lists serial ports and board definitions, shows the
 * bundled and on-board firmware versions, and runs three jobs through FlashingService: flash the
 * bundled hex, flash a user-chosen hex, or wipe EEPROM and reflash. The hooks for port, board,
 * custom path and flashing state all reach NotifyAllCanExecute, so the Can* gates and the relay
 * commands are re-checked whenever those inputs change. A run creates the token source that Cancel
 * signals and marshals service callbacks onto the UI dispatcher. A 50 ms timer steps the progress
 * bar toward the last reported percentage, and each run ends by clearing IsFlashing and disposing
 * the token source.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels
{
    public partial class FlashingViewModel : ObservableObject
    {
        /// <summary>
        /// Read only once, in the constructor, to fill AvailableBoards.
        /// </summary>
        private readonly BoardDefinitionService _boardDefinitionService;
        /// <summary>
        /// Non-null only between the start and end of a run; Cancel reads it and does nothing when
        /// it is null.
        /// </summary>
        private System.Threading.CancellationTokenSource? _cts;
        /// <summary>
        /// Last percentage reported by the service. FlashProgress moves toward it one step per
        /// timer tick, so a jump from 0 to 40 takes 40 ticks, about two seconds, to show in full.
        /// </summary>
        private int _targetProgress;
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so OnProgressTick can set bound
        /// properties directly.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _progressTimer;

        /// <summary>
        /// Each field generates a public property with change notification and the OnXChanged
        /// partial hooks implemented below.
        /// </summary>
        [ObservableProperty] private PortInfo? _selectedPort;
        [ObservableProperty] private BoardDefinition? _selectedBoard;
        [ObservableProperty] private string _currentFirmwareVersion = "—";
        [ObservableProperty] private string _bundledFirmwareVersion = "—";
        [ObservableProperty] private string? _bundledHexPath;
        [ObservableProperty] private string _customHexPath = "";
        [ObservableProperty] private string _statusText = "Idle";
        [ObservableProperty] private int _flashProgress;
        [ObservableProperty] private bool _isFlashing;
        [ObservableProperty] private string _logText = "";

        /// <summary>
        /// The match is on the exact status strings assigned in this class, mark characters
        /// included. Any other status, such as Idle or a success message, falls to the default
        /// brush. A new brush is built on every read.
        /// </summary>
        public SolidColorBrush StatusBrush => StatusText switch
        {
            "Failed ✗"  => new SolidColorBrush(Color.FromRgb(0xF4, 0x47, 0x47)),
            "Cancelled" => new SolidColorBrush(Color.FromRgb(0x90, 0x90, 0xB0)),
            _           => new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0)),
        };

        /// <summary>
        /// RefreshPorts clears and refills this collection in place.
        /// </summary>
        public ObservableCollection<PortInfo>         AvailablePorts { get; } = new();
        public ObservableCollection<BoardDefinition>  AvailableBoards { get; } = new();
        /// <summary>
        /// The run callbacks keep this collection to at most 500 lines.
        /// </summary>
        public ObservableCollection<string>           LogLines { get; } = new();

        /// <summary>
        /// The Can* properties are computed, not stored, so they only update in the view when
        /// NotifyAllCanExecute raises them.
        /// </summary>
        public bool CanCheckVersion =>
            SelectedPort != null && !IsFlashing;

        /// <summary>
        /// File.Exists runs at each evaluation, so a file removed after selection disables the
        /// command only once the gates are next re-checked.
        /// </summary>
        public bool CanFlashOfficial =>
            SelectedPort != null && SelectedBoard != null &&
            BundledHexPath != null && System.IO.File.Exists(BundledHexPath) &&
            !IsFlashing;

        public bool CanFlashCustom =>
            SelectedPort != null && SelectedBoard != null &&
            !string.IsNullOrEmpty(CustomHexPath) && System.IO.File.Exists(CustomHexPath) &&
            !IsFlashing;

        /// <summary>
        /// Recovery needs a wipe hex for the selected board, looked up by board id.
        /// </summary>
        public bool CanRecover =>
            SelectedPort != null && SelectedBoard != null &&
            FlashingService.WipeHexExists(SelectedBoard.Id) && !IsFlashing;

        public bool CanCancel => IsFlashing;

        public FlashingViewModel(BoardDefinitionService boardDefinitionService)
        {
            _boardDefinitionService = boardDefinitionService;

            _progressTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = System.TimeSpan.FromMilliseconds(50)
            };
            // The timer is started only when a run begins and is stopped at its end.
            _progressTimer.Tick += OnProgressTick;

            // Boards are copied once; nothing in this class refills this collection later.
            foreach (var b in _boardDefinitionService.Boards) AvailableBoards.Add(b);
            // Called directly rather than through the command. SelectedPort is still null here, so
            // no port is reselected.
            RefreshPorts();
        }

        /// <summary>
        /// Every hook except the status hook exists to re-check the command gates.
        /// </summary>
        partial void OnSelectedPortChanged(PortInfo? value) => NotifyAllCanExecute();

        partial void OnSelectedBoardChanged(BoardDefinition? value) => OnBoardChanged(value);

        partial void OnCustomHexPathChanged(string value) => NotifyAllCanExecute();

        /// <summary>
        /// StatusBrush is derived from StatusText and raises no notification of its own, so it is
        /// raised here.
        /// </summary>
        partial void OnStatusTextChanged(string value) => OnPropertyChanged(nameof(StatusBrush));

        partial void OnIsFlashingChanged(bool value) => NotifyAllCanExecute();

        /// <summary>
        /// A null board resets all three version and path fields. Otherwise the bundled path is set
        /// even if the file is missing, and the on-board version is cleared because an earlier
        /// reading belonged to the previous board.
        /// </summary>
        private void OnBoardChanged(BoardDefinition? board)
        {
            if (board == null)
            {
                BundledHexPath = null;
                BundledFirmwareVersion = "—";
                CurrentFirmwareVersion = "—";
                NotifyAllCanExecute();
                return;
            }

            // A missing file still gives a path here; CanFlashOfficial then fails on File.Exists,
            // while the label shows Not found.
            BundledHexPath = FlashingService.GetHexPath(board.Id);
            BundledFirmwareVersion = FlashingService.HexExists(board.Id)
                ? FlashingService.GetBundledVersion(board.Id)
                : "Not found";
            CurrentFirmwareVersion = "—";

            NotifyAllCanExecute();
        }

        /// <summary>
        /// Raises both the bindable Can* properties and each command's CanExecuteChanged, since
        /// buttons may bind to either.
        /// </summary>
        private void NotifyAllCanExecute()
        {
            OnPropertyChanged(nameof(CanCheckVersion));
            OnPropertyChanged(nameof(CanFlashOfficial));
            OnPropertyChanged(nameof(CanFlashCustom));
            OnPropertyChanged(nameof(CanRecover));
            OnPropertyChanged(nameof(CanCancel));
            RefreshPortsCommand.NotifyCanExecuteChanged();
            CheckVersionCommand.NotifyCanExecuteChanged();
            BrowseCustomHexCommand.NotifyCanExecuteChanged();
            FlashOfficialCommand.NotifyCanExecuteChanged();
            FlashCustomCommand.NotifyCanExecuteChanged();
            RecoverCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
        }

        /// <summary>
        /// Moves up by at most one per tick and never moves down, so a lower reported value leaves
        /// the bar where it is.
        /// </summary>
        private void OnProgressTick(object? sender, EventArgs e)
        {
            if (FlashProgress < _targetProgress)
                FlashProgress++;
        }

        [RelayCommand]
        private void RefreshPorts()
        {
            // Read before Clear, which makes the port list's binding write null into SelectedPort.
            var selectedName = SelectedPort?.PortName;
            // `found` must be a List, since Find below is List.Find.
            var found = SerialService.ScanPorts();
            AvailablePorts.Clear();
            foreach (var p in found) AvailablePorts.Add(p);

            // Find returns null when the old port is gone or none was selected, which leaves no
            // selection.
            SelectedPort = found.Find(p => p.PortName == selectedName);
        }

        /// <summary>
        /// The command is disabled while a run is in progress or no port is chosen.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanCheckVersion))]
        private async Task CheckVersionAsync()
        {
            try
            {
                // Guards the case where the selection is cleared between the CanExecute check and
                // this call.
                if (SelectedPort == null) return;
                StatusText = "Checking…";
                // The value the service returns is shown as the board's current version.
                CurrentFirmwareVersion = await FlashingService.CheckFirmwareVersionAsync(SelectedPort.PortName);
                StatusText = "Idle";
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex, false);
            }
        }

        [RelayCommand]
        private void BrowseCustomHex()
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Select firmware hex file",
                Filter = "Hex files (*.hex)|*.hex|All files (*.*)|*.*"
            };
            // ShowDialog returns a nullable bool, so only an explicit true sets the path; setting
            // it fires the custom-path hook, which re-checks CanFlashCustom.
            if (dlg.ShowDialog() == true)
                CustomHexPath = dlg.FileName;
        }

        [RelayCommand(CanExecute = nameof(CanFlashOfficial))]
        private async Task FlashOfficialAsync()
        {
            try
            {
                // The null check repeats the gate because the path can change after CanExecute was
                // evaluated.
                if (BundledHexPath != null)
                    await ExecuteFlashAsync(BundledHexPath);
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex, false);
            }
        }

        [RelayCommand(CanExecute = nameof(CanFlashCustom))]
        private async Task FlashCustomAsync()
        {
            try
            {
                await ExecuteFlashAsync(CustomHexPath);
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex, false);
            }
        }

        [RelayCommand(CanExecute = nameof(CanCancel))]
        private void Cancel() => _cts?.Cancel();

        [RelayCommand(CanExecute = nameof(CanRecover))]
        private async Task RecoverAsync()
        {
            if (SelectedPort == null || SelectedBoard == null) return;

            // If the main window is missing or its DataContext is not a MainViewModel, vm and
            // configFile are null and the simpler confirmation below is shown.
            var vm = System.Windows.Application.Current.MainWindow?.DataContext as MainViewModel;
            var configFile = vm?.BoardsPanel?.CurrentConfigFile;

            if (configFile != null)
            {
                var result = System.Windows.MessageBox.Show(
                    "Running recovery will erase all saved SPI and I2C configuration on the board.\n" +
                    "Your current panel config file will not be affected, but unsaved changes will be lost.\n" +
                    "Save your config before continuing?\n\n" +
                    "Yes = Save and Continue\nNo = Continue Without Saving\nCancel = Abort recovery",
                    "Save Config Before Recovery?",
                    System.Windows.MessageBoxButton.YesNoCancel,
                    System.Windows.MessageBoxImage.Warning);

                if (result == System.Windows.MessageBoxResult.Cancel) return;
                // The save command runs before the wipe starts, and its outcome is not checked
                // here.
                if (result == System.Windows.MessageBoxResult.Yes)
                    vm?.BoardsPanel.SavePanelConfigCommand.Execute(null);
            }
            else
            {
                var confirm = System.Windows.MessageBox.Show(
                    "This will erase all EEPROM data on the board and reflash the official firmware.\n" +
                    "This cannot be undone. Continue?",
                    "Confirm Recovery",
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning);

                if (confirm != System.Windows.MessageBoxResult.Yes) return;
            }

            // The same start-up order as ExecuteFlashAsync. Setting IsFlashing disables the other
            // commands and enables Cancel through its change hook.
            _cts = new System.Threading.CancellationTokenSource();
            IsFlashing = true;
            FlashProgress = 0;
            _targetProgress = 0;
            StatusText = "Wiping EEPROM...";
            LogLines.Clear();
            LogText = "";
            _progressTimer.Start();

            var cancelToken = _cts.Token;
            bool cancelled = false;
            bool success;

            try
            {
                // Callbacks may arrive off the UI thread, so each one marshals through the
                // dispatcher. onPhase2Timeout returns the user's Yes as true, meaning carry on
                // flashing; onPhase2Disconnected only reports the error.
                success = await FlashingService.RecoverAsync(
                    SelectedPort.PortName,
                    SelectedBoard.FlashMcu,
                    SelectedBoard.FlashProgrammer,
                    SelectedBoard.FlashBaud,
                    SelectedBoard.Id,
                    SelectedBoard.FlashExtraFlags,
                    SelectedBoard.EepromWipeTimeoutSeconds,
                    onProgress: pct => System.Windows.Application.Current.Dispatcher.Invoke(() => _targetProgress = pct),
                    onLog: line => System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        LogLines.Add(line);
                        if (LogLines.Count > 500) { LogLines.RemoveAt(0); LogText = string.Join("\n", LogLines); }
                        else LogText = LogText.Length == 0 ? line : LogText + "\n" + line;
                    }),
                    onStatusUpdate: status => System.Windows.Application.Current.Dispatcher.Invoke(() => StatusText = status),
                    onPhase2Timeout: async () => await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        System.Windows.MessageBox.Show(
                            "EEPROM wipe confirmation not received from the board.\n" +
                            "The LED on pin 13 should be blinking rapidly if the wipe completed.\n" +
                            "Proceed to flash firmware anyway?",
                            "Confirmation Timeout",
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes),
                    onPhase2Disconnected: async () => await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                        System.Windows.MessageBox.Show(
                            "The board was disconnected during the EEPROM wipe.\n" +
                            "Reconnect the board and try again.",
                            "Board Disconnected",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error)),
                    cancelToken);
            }
            catch (OperationCanceledException)
            {
                // The flag is what later picks the Cancelled status over Failed.
                success = false;
                cancelled = true;
            }
            catch (Exception ex)
            {
                // Any other error, such as a port or process failure, ends the run as failed.
                CrashLogger.Handle(ex, false);
                success = false;
            }

            // Every branch stops the timer. Only success sets the bar straight to 100 instead of
            // waiting for the ticks to catch up.
            if (cancelled)
            {
                _progressTimer.Stop(); StatusText = "Cancelled";
            }
            else if (success)
            {
                _progressTimer.Stop(); _targetProgress = 100; FlashProgress = 100;
                StatusText = "Recovery complete. Board is ready.";
            }
            else
            {
                _progressTimer.Stop(); StatusText = "Failed ✗";
            }

            // Clearing IsFlashing re-enables the commands through its hook; the token source is
            // disposed and cleared so Cancel becomes a no-op.
            IsFlashing = false;
            _cts.Dispose();
            _cts = null;
        }

        /// <summary>
        /// Shared by the official and custom flash commands, which differ only in the hex path they
        /// pass.
        /// </summary>
        private async Task ExecuteFlashAsync(string hexPath)
        {
            // Returns before any state is touched, so the view stays idle if the selection was
            // cleared.
            if (SelectedPort == null || SelectedBoard == null) return;

            _cts = new System.Threading.CancellationTokenSource();
            IsFlashing    = true;
            FlashProgress = 0;
            _targetProgress = 0;
            StatusText    = "Flashing…";
            LogLines.Clear();
            LogText = "";
            _progressTimer.Start();

            var cancelToken = _cts.Token;
            bool success;
            bool cancelled = false;

            try
            {
                // Unlike recovery, this call passes no board id, wipe timeout or phase-two
                // callbacks.
                success = await FlashingService.FlashAsync(
                    SelectedPort.PortName,
                    SelectedBoard.FlashMcu,
                    SelectedBoard.FlashProgrammer,
                    SelectedBoard.FlashBaud,
                    hexPath,
                    onProgress: pct => System.Windows.Application.Current.Dispatcher.Invoke(() =>
                        _targetProgress = pct),
                    onLog: line => System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Same 500-line cap as the recovery log: past it, the oldest line goes and
                        // the text is rebuilt from the rest.
                        LogLines.Add(line);
                        if (LogLines.Count > 500)
                        {
                            LogLines.RemoveAt(0);
                            LogText = string.Join("\n", LogLines);
                        }
                        else
                        {
                            LogText = LogText.Length == 0 ? line : LogText + "\n" + line;
                        }
                    }),
                    cancelToken,
                    SelectedBoard.FlashExtraFlags);
            }
            catch (OperationCanceledException)
            {
                // Cancellation lands here rather than in the general catch, because
                // OperationCanceledException is caught first.
                success   = false;
                cancelled = true;
            }
            catch (Exception ex)
            {
                // Any other error, such as a port or process failure, ends the run as failed.
                CrashLogger.Handle(ex, false);
                success = false;
            }

            if (cancelled)
            {
                _progressTimer.Stop();
                StatusText = "Cancelled";
            }
            else if (success)
            {
                // The bar is set straight to 100 because the timer stops here and would not reach
                // it.
                _progressTimer.Stop();
                _targetProgress = 100;
                FlashProgress   = 100;
                StatusText = "Done ✓";
            }
            else
            {
                _progressTimer.Stop();
                StatusText = "Failed ✗";
            }

            // Re-enables the commands, and once _cts is null a later Cancel has no effect.
            IsFlashing = false;
            _cts.Dispose();
            _cts = null;
        }
    }
}
