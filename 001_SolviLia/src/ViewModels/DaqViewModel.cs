/*
 * Runs a serial data-acquisition panel. It builds the analog channel choices from the connected
 * board, sends DAQ:TIMEOUT and DAQ:START, pauses the scheduler's jobs, and feeds samples from
 * DaqStreamService into a DaqGraphHelper until a stop. It can then export the capture as CSV or as
 * a PDF report. Initialize must run before a start can succeed: it supplies the connection, the
 * scheduler and the frequency list, then rebuilds the channel lists from the connection's saved
 * DaqState or from defaults. Stream callbacks are marshalled onto the WPF dispatcher before they
 * touch bound state. The _suppressChannelRebuild flag keeps the two channel-change handlers from
 * rebuilding each other's lists in a loop.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SolviLia.Helpers;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels;

public partial class DaqViewModel : ObservableObject
{
    /// <summary>
    /// Raised with true once streaming has begun and with false from each stop path, so other
    /// panels can react to DAQ owning the port.
    /// </summary>
    public event Action<bool>? IsDaqRunningChanged;

    private readonly BoardManager _boardManager = BoardManager.Instance;
    /// <summary>
    /// Starts as the GraphHelper instance but can be swapped by SetGraphHelper; every graph call
    /// and both exports go through this field, and the calls use null-conditional access.
    /// </summary>
    private DaqGraphHelper _graphHelper;
    private readonly DaqStreamService _stream = new();
    /// <summary>
    /// Null until Initialize; start and stop then skip pausing and resuming jobs.
    /// </summary>
    private SerialScheduler? _scheduler;
    private BoardConnection? _currentConnection;
    /// <summary>
    /// Job names returned by PauseAll at start, handed back to ResumeAll when the acquisition ends.
    /// </summary>
    private HashSet<string> _preAcquisitionPausedJobs = new();
    /// <summary>
    /// True while selections are set in code, so OnSelectedChannel1Changed and
    /// OnSelectedChannel2Changed return at once instead of rebuilding the opposite list.
    /// </summary>
    private bool _suppressChannelRebuild;
    // Channels, labels and frequency of the last capture, which the exports describe.
    private DaqPanelState _captured = new();

    private DioViewModel? _dioViewModel;
    private AnalogViewModel? _analogViewModel;
    private I2cViewModel? _i2cViewModel;
    private UartViewModel? _uartViewModel;

    /// <summary>
    /// Every "A&lt;n&gt;" label for the board, unfiltered; the two visible lists are derived from
    /// it by leaving out the other list's selection.
    /// </summary>
    private readonly List<string> _allChannelOptions = new();

    public ObservableCollection<string> AvailableChannel1Options { get; } = new();
    public ObservableCollection<string> AvailableChannel2Options { get; } = new();
    public ObservableCollection<int> FrequencyOptions { get; } = new();
    /// <summary>
    /// Seconds are sent as the DAQ:TIMEOUT argument; the constructor selects the 60-second entry.
    /// </summary>
    public ObservableCollection<DaqTimeoutPreset> TimeoutPresets { get; } = new()
    {
        new DaqTimeoutPreset("30 sec", 30),
        new DaqTimeoutPreset("1 min", 60),
        new DaqTimeoutPreset("5 min", 300),
        new DaqTimeoutPreset("10 min", 600),
        new DaqTimeoutPreset("15 min", 900),
        new DaqTimeoutPreset("20 min", 1200),
        new DaqTimeoutPreset("30 min", 1800),
    };

    [ObservableProperty] private string _selectedChannel1 = "A0";
    [ObservableProperty] private string _selectedChannel2 = "None";
    [ObservableProperty] private int _selectedFrequency;
    [ObservableProperty] private DaqTimeoutPreset _selectedTimeoutPreset;
    [ObservableProperty] private string _channel1Label = "";
    [ObservableProperty] private string _channel2Label = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(VrefDisplay))] private double _vref = 5.0;
    [ObservableProperty] private bool _isYAxisFullScale = true;
    [ObservableProperty] private bool _isYAxisAutoscale = false;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CanExport))] private bool _isRunning;
    [ObservableProperty] private string _statusText = "Select a board to begin";
    [ObservableProperty] private int _sampleCount;
    [ObservableProperty] private bool _sampleCounterVisible;
    [ObservableProperty] private bool _isChannelSelectorOpen;

    public ObservableCollection<DaqGraphChannelItem> GraphChannelItems { get; } = new();
    public ObservableCollection<CsvSeparatorOption> CsvSeparatorOptions { get; } = new()
    {
        new("Tab", '\t', "tab"),
        new("Semicolon (;)", ';', "semicolon"),
        new("Comma (,)", ',', "comma"),
    };
    /// <summary>
    /// Set to the Tab option in the constructor; its Separator char goes to ExportToCsv.
    /// </summary>
    [ObservableProperty] private CsvSeparatorOption _selectedCsvSeparator;

    public string VrefDisplay => $"VREF: {Vref:F2} V";

    /// <summary>
    /// Manual mode means both flags are false. The backing fields are written and notified by hand,
    /// and a call made while already in manual mode does nothing.
    /// </summary>
    public void EnterYAxisManualMode()
    {
        if (!_isYAxisFullScale && !_isYAxisAutoscale) return;
        _isYAxisFullScale = false;
        _isYAxisAutoscale = false;
        OnPropertyChanged(nameof(IsYAxisFullScale));
        OnPropertyChanged(nameof(IsYAxisAutoscale));
        _graphHelper?.SetYAxisManual();
    }

    /// <summary>
    /// Computed from the items, so it is re-raised by hand whenever GraphChannelItems is rebuilt or
    /// a trace is toggled.
    /// </summary>
    public string ChannelSelectorLabel => $"Channels ({GraphChannelItems.Count(i => i.IsSelected)})";

    [RelayCommand] private void ToggleChannelSelector() => IsChannelSelectorOpen = !IsChannelSelectorOpen;

    public DaqGraphHelper GraphHelper { get; } = new();

    /// <summary>
    /// The stream events are wired once here and stay wired for the object's lifetime.
    /// </summary>
    public DaqViewModel()
    {
        _selectedCsvSeparator = CsvSeparatorOptions[0];
        _selectedTimeoutPreset = TimeoutPresets.First(p => p.Seconds == 60);
        _graphHelper = GraphHelper;
        _stream.OnSample += OnSample;
        _stream.OnStopped += OnStreamStopped;
    }

    /// <summary>
    /// Replaces the helper used for drawing and export; the GraphHelper property keeps the instance
    /// created at construction.
    /// </summary>
    public void SetGraphHelper(DaqGraphHelper helper) => _graphHelper = helper;

    /// <summary>
    /// FrequencyOptions is filled before RebuildChannelOptions, because RestoreState keeps a saved
    /// frequency only if it appears in this list.
    /// </summary>
    public void Initialize(BoardConnection conn, SerialScheduler scheduler)
    {
        _scheduler = scheduler;
        _currentConnection = conn;
        FrequencyOptions.Clear();
        foreach (var freq in conn.Board.DaqFrequencyOptions)
            FrequencyOptions.Add(freq);
        RebuildChannelOptions();
    }

    /// <summary>
    /// StartDaqAsync reads these to find conflicting activity; before this is called, each check
    /// sees null and counts as inactive.
    /// </summary>
    public void SetViewModels(DioViewModel dio, AnalogViewModel analog, I2cViewModel i2c, UartViewModel uart)
    {
        _dioViewModel = dio;
        _analogViewModel = analog;
        _i2cViewModel = i2c;
        _uartViewModel = uart;
    }

    /// <summary>
    /// The graph helper gets the new value immediately; a capture already streaming keeps the Vref
    /// given to the stream at start.
    /// </summary>
    public void UpdateVref(double vref) { Vref = vref; _graphHelper?.SetVref(vref); }

    // ---- Channel options ----

    private void RebuildChannelOptions()
    {
        // A running capture is stopped before its channel lists are cleared.
        if (IsRunning) ForceStop();

        // SelectedChannel1 and SelectedChannel2 are assigned below, and the cross-rebuild handlers
        // must not repopulate lists halfway through this rebuild.
        _suppressChannelRebuild = true;
        try
        {
            _allChannelOptions.Clear();
            AvailableChannel1Options.Clear();
            AvailableChannel2Options.Clear();
            // "None" is always the first entry of the channel 2 list.
            AvailableChannel2Options.Add("None");
            GraphChannelItems.Clear();
            OnPropertyChanged(nameof(ChannelSelectorLabel));
            SampleCounterVisible = false;
            SampleCount = 0;

            // The return still passes through finally, but the restore and status steps below are
            // skipped, so StatusText stays "No board connected".
            if (_currentConnection is null)
            {
                StatusText = "No board connected";
                SelectedChannel1 = "A0";
                SelectedChannel2 = "None";
                return;
            }

            foreach (var ch in _currentConnection.Board.AnalogChannels)
            {
                // Board channel 3 becomes "A3"; ParseChannelNumber turns such labels back into
                // numbers.
                var label = $"A{ch}";
                _allChannelOptions.Add(label);
                AvailableChannel1Options.Add(label);
                AvailableChannel2Options.Add(label);
            }
        }
        finally
        {
            _suppressChannelRebuild = false;
        }

        // Settings saved on the connection by FlushToConnection take priority over defaults.
        var saved = _currentConnection?.DaqState;
        if (saved is not null)
            RestoreState(saved);
        else
            ApplyDefaults();

        StatusText = $"{_currentConnection?.Board.DisplayName} — DAQ ready";
        // CanStart depends on the connection and on the channel 1 selection, both of which may
        // have changed here.
        StartDaqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Channel 1 gets the first option, channel 2 gets "None", and the frequency gets the board
    /// default, or 100 when there is no connection. RebuildChannel2Options then drops the new
    /// channel 1 from the second list; all of it runs with the handlers suppressed.
    /// </summary>
    private void ApplyDefaults()
    {
        _suppressChannelRebuild = true;
        try
        {
            SelectedChannel1 = AvailableChannel1Options.FirstOrDefault() ?? "A0";
            SelectedChannel2 = "None";
            Channel1Label = "";
            Channel2Label = "";
            SelectedFrequency = _currentConnection?.Board.DaqFrequencyDefault ?? 100;
            RebuildChannel2Options();
        }
        finally
        {
            _suppressChannelRebuild = false;
        }
    }

    /// <summary>
    /// Example: with A0–A3 and channel 2 = A1, the list becomes A0, A2, A3. A selection of A2 is
    /// kept, and one no longer listed falls back to the first entry.
    /// </summary>
    private void RebuildChannel1Options()
    {
        var current = SelectedChannel1;
        AvailableChannel1Options.Clear();
        foreach (var ch in _allChannelOptions)
        {
            if (ch != SelectedChannel2)
                AvailableChannel1Options.Add(ch);
        }
        if (AvailableChannel1Options.Contains(current))
            SelectedChannel1 = current;
        else if (AvailableChannel1Options.Count > 0)
            SelectedChannel1 = AvailableChannel1Options[0];
    }

    /// <summary>
    /// Same filtering against channel 1, except that "None" is always kept and is also the fallback
    /// when the old selection is gone.
    /// </summary>
    private void RebuildChannel2Options()
    {
        var current = SelectedChannel2;
        AvailableChannel2Options.Clear();
        AvailableChannel2Options.Add("None");
        foreach (var ch in _allChannelOptions)
        {
            if (ch != SelectedChannel1)
                AvailableChannel2Options.Add(ch);
        }
        if (current is not null && AvailableChannel2Options.Contains(current))
            SelectedChannel2 = current;
        else
            SelectedChannel2 = "None";
    }

    // ---- DAQ start / stop ----

    [RelayCommand(CanExecute = nameof(CanStart))]
    private async Task StartDaqAsync()
    {
        // Any unexpected exception goes to CrashLogger.Handle with false instead of escaping the
        // async command.
        try
        {
            var conn = _currentConnection;
            if (conn is null) return;

            // ---- Prompt if any UI-driven command is still active ----
            var active = new List<string>();
            if (_dioViewModel?.AutoReadEnabled ?? false) active.Add("DIO auto-read");
            if (_analogViewModel?.AutoReadEnabled ?? false) active.Add("Analog auto-read");
            if (_i2cViewModel?.IsStarted ?? false) active.Add("I2C");
            bool uartOpen = _uartViewModel?.Channels.Any(ch => ch.IsOpen) ?? false;
            if (uartOpen) active.Add("UART");

            if (active.Count > 0)
            {
                var names = string.Join(", ", active);
                // Chooses the singular or plural wording, for example "I2C is" versus "I2C, UART
                // are".
                var verb = active.Count == 1 ? "is" : "are";
                var result = MessageBox.Show(
                    $"{names} {verb} currently active.\n\n" +
                    $"DAQ requires exclusive serial access. Stop {(active.Count == 1 ? "it" : "them")} and start DAQ?",
                    "Confirm DAQ Start",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                // Declining leaves every activity running and sends nothing to the board.
                if (result != MessageBoxResult.Yes)
                    return;

                // Cease the UI activities that would otherwise collide with DAQ
                if (_dioViewModel?.AutoReadEnabled ?? false)
                    _dioViewModel.AutoReadEnabled = false;
                if (_analogViewModel?.AutoReadEnabled ?? false)
                    _analogViewModel.AutoReadEnabled = false;
                if (_i2cViewModel?.IsStarted ?? false)
                {
                    if (_i2cViewModel.StopCommand is { } asyncCmd)
                        await asyncCmd.ExecuteAsync(null);
                    else
                        _i2cViewModel.StopCommand.Execute(null);
                }
                if (uartOpen)
                {
                    // Works on a snapshot list of the open channels and closes each one.
                    foreach (var ch in _uartViewModel!.Channels.Where(c => c.IsOpen).ToList())
                        ch.CloseForDisconnect();
                }
            }

            // Channel 2 is -1 when "None" is chosen, which selects the single-channel command
            // below.
            var timeoutSec = SelectedTimeoutPreset.Seconds;
            var ch1Num = ParseChannelNumber(SelectedChannel1);
            var ch2Num = SelectedChannel2 == "None" ? -1 : ParseChannelNumber(SelectedChannel2);
            // An unparsable channel 1 aborts before any serial traffic.
            if (ch1Num < 0) { StatusText = "Invalid channel 1 selection"; return; }

            // Example: A0 and A2 at 100 Hz gives "DAQ:START 0,2,100"; A0 alone gives "DAQ:START
            // 0,100".
            var startCmd = ch2Num >= 0
                ? $"DAQ:START {ch1Num},{ch2Num},{SelectedFrequency}"
                : $"DAQ:START {ch1Num},{SelectedFrequency}";

            StatusText = "Starting DAQ…";

            try
            {
                // Serial writes run on the thread pool. The timeout goes through SendCommand with
                // a 1000 argument; the start command is logged by hand and written with WriteRaw.
                await Task.Run(() =>
                {
                    conn.Serial.SendCommand($"DAQ:TIMEOUT {timeoutSec}", 1000, logTxRx: true);
                    conn.Serial.AppendLog("TX: " + startCmd);
                    conn.Serial.WriteRaw(startCmd);
                });
            }
            catch (Exception ex)
            {
                StatusText = $"Start failed: {ex.Message}";
                // Returning here happens before jobs are paused or any state changes, so there is
                // nothing to undo.
                return;
            }

            // Jobs are paused only after the start commands were written; without a scheduler an
            // empty set is stored, so ResumeAll has nothing to do later.
            _preAcquisitionPausedJobs = _scheduler?.PauseAll() ?? new HashSet<string>();

            _graphHelper?.Clear();
            _graphHelper?.SetChannels(ch1Num, ch2Num);
            _graphHelper?.SetLabels(Channel1Label, Channel2Label);
            _graphHelper?.SetVref(Vref);
            // Autoscale wins over full scale; when neither is set, the graph is put in manual
            // mode.
            if (IsYAxisAutoscale)
                _graphHelper?.SetYAxisAutoscale();
            else if (IsYAxisFullScale)
                _graphHelper?.SetYAxisFullScale();
            else
                _graphHelper?.SetYAxisManual();
            _graphHelper?.Start();
            // Snapshot for the exports; CaptureState parses the current selections the same way as
            // above.
            _captured = CaptureState();
            // Trace items use positions 1 and 2, not analog channel numbers.
            RebuildGraphChannelItems(ch1Num, ch2Num);

            SampleCount = 0;
            SampleCounterVisible = true;
            IsRunning = true;
            StartDaqCommand.NotifyCanExecuteChanged();
            StopDaqCommand.NotifyCanExecuteChanged();
            IsDaqRunningChanged?.Invoke(true);
            StatusText = $"DAQ streaming: A{ch1Num}{(ch2Num >= 0 ? $",A{ch2Num}" : "")} @ {SelectedFrequency}Hz | Timeout: {timeoutSec}s";
            // The stream starts last, once IsRunning is true, because OnStreamStopped ignores a
            // stop that arrives while IsRunning is false.
            _stream.Start(conn.Serial, Vref);
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
        }
    }

    [RelayCommand(CanExecute = nameof(CanStop))]
    private async Task StopDaqAsync()
    {
        try
        {
            await StopInternalAsync(userInitiated: true);
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
        }
    }

    /// <summary>
    /// DAQ:STOP is written on the calling thread. The stream stop is awaited on the thread pool
    /// before scheduler jobs resume, since DAQ is described to the user as needing exclusive serial
    /// access.
    /// </summary>
    private async Task StopInternalAsync(bool userInitiated)
    {
        var conn = _currentConnection;
        if (conn is null) return;

        conn.Serial.AppendLog("TX: DAQ:STOP");
        conn.Serial.WriteRaw("DAQ:STOP");

        await Task.Run(() => _stream.Stop(conn.Serial));
        _scheduler?.ResumeAll(_preAcquisitionPausedJobs);
        _graphHelper?.Stop();

        IsRunning = false;
        StartDaqCommand.NotifyCanExecuteChanged();
        StopDaqCommand.NotifyCanExecuteChanged();
        IsDaqRunningChanged?.Invoke(false);

        // Only a user stop writes the summary; other callers leave StatusText as it is.
        if (userInitiated)
        {
            // Duration comes from the helper's capture timestamps; for example, 12:00:00.0 to
            // 12:00:07.5 shows 7.5s.
            var elapsed = _graphHelper != null
                ? (_graphHelper.CaptureEndTime - _graphHelper.CaptureStartTime).TotalSeconds
                : 0d;
            StatusText = $"DAQ stopped — {SampleCount} samples captured ({elapsed:F1}s)";
        }

        // Raised again now that the graph has stopped, since CanExport also depends on HasData.
        OnPropertyChanged(nameof(CanExport));
    }

    /// <summary>
    /// Synchronous stop used while rebuilding the channel lists. Each serial step sits in its own
    /// try, so a failed write still lets the stream stop and the scheduler resume.
    /// </summary>
    private void ForceStop()
    {
        var conn = _currentConnection;
        try { conn?.Serial.AppendLog("TX: DAQ:STOP"); } catch { }
        try { conn?.Serial.WriteRaw("DAQ:STOP"); } catch { }
        try { _stream.Stop(conn?.Serial); } catch { }
        _scheduler?.ResumeAll(_preAcquisitionPausedJobs);
        _graphHelper?.Stop();
        IsRunning = false;
        StartDaqCommand.NotifyCanExecuteChanged();
        StopDaqCommand.NotifyCanExecuteChanged();
        IsDaqRunningChanged?.Invoke(false);
    }

    /// <summary>
    /// Does nothing when idle. Otherwise it sends DAQ:STOP, stops the stream and the graph, and
    /// shows "Reset".
    /// </summary>
    internal void ResetForBoardReset()
    {
        if (!IsRunning) return;
        var conn = _currentConnection;
        try { conn?.Serial.AppendLog("TX: DAQ:STOP"); } catch { }
        try { conn?.Serial.WriteRaw("DAQ:STOP"); } catch { }
        try { _stream.Stop(conn?.Serial); } catch { }
        _graphHelper?.Stop();
        IsRunning = false;
        StartDaqCommand.NotifyCanExecuteChanged();
        StopDaqCommand.NotifyCanExecuteChanged();
        IsDaqRunningChanged?.Invoke(false);
        StatusText = "Reset";
    }

    // ---- Sample handler ----

    private void OnSample(double ch1V, double? ch2V)
    {
        // The sample reaches the graph on the thread that raised it. The counter and status go
        // through BeginInvoke, which does not block that thread.
        _graphHelper?.PushSample(ch1V, ch2V);

        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            SampleCount++;
            // The status is refreshed on every tenth sample (10, 20, 30…) instead of on each
            // sample.
            if (SampleCount % 10 == 0)
            {
                var elapsed = _graphHelper?.ElapsedSeconds ?? 0d;
                StatusText = $"DAQ streaming @ {SelectedFrequency}Hz — {SampleCount} samples | {elapsed:F1}s";
            }
        });
    }

    /// <summary>
    /// Invoke waits for the dispatcher to run the handler.
    /// </summary>
    private void OnStreamStopped(bool wasTimeout)
    {
        Application.Current?.Dispatcher.Invoke(async () =>
        {
            // When another stop path has already cleared IsRunning, this returns without resuming
            // jobs a second time.
            if (!IsRunning) return;
            _scheduler?.ResumeAll(_preAcquisitionPausedJobs);
            _graphHelper?.Stop();
            IsRunning = false;
            StartDaqCommand.NotifyCanExecuteChanged();
            StopDaqCommand.NotifyCanExecuteChanged();
            IsDaqRunningChanged?.Invoke(false);
            var elapsed = _graphHelper != null
                ? (_graphHelper.CaptureEndTime - _graphHelper.CaptureStartTime).TotalSeconds
                : 0d;
            // wasTimeout, reported by the stream, selects the auto-stop wording; the counts are
            // the same either way.
            StatusText = wasTimeout
                ? $"DAQ auto-stopped (timeout) — {SampleCount} samples ({elapsed:F1}s)"
                : $"DAQ stopped — {SampleCount} samples captured ({elapsed:F1}s)";
            OnPropertyChanged(nameof(CanExport));
            await Task.CompletedTask;
        });
    }

    /// <summary>
    /// A new channel 1 removes itself from the channel 2 list. The flag stops the resulting channel
    /// 2 assignment from rebuilding list 1 in turn. CanStart is re-checked because it tests
    /// SelectedChannel1.
    /// </summary>
    partial void OnSelectedChannel1Changed(string value)
    {
        if (_suppressChannelRebuild) return;
        _suppressChannelRebuild = true;
        try { RebuildChannel2Options(); }
        finally { _suppressChannelRebuild = false; }
        StartDaqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Mirror of the channel 1 handler; CanStart does not look at channel 2, so no re-check
    /// follows.
    /// </summary>
    partial void OnSelectedChannel2Changed(string value)
    {
        if (_suppressChannelRebuild) return;
        _suppressChannelRebuild = true;
        try { RebuildChannel1Options(); }
        finally { _suppressChannelRebuild = false; }
    }

    /// <summary>
    /// The two scale flags act like radio buttons. Turning one on clears the other through its
    /// backing field, and turning one off does nothing.
    /// </summary>
    partial void OnIsYAxisFullScaleChanged(bool value)
    {
        if (!value) return;
        _isYAxisAutoscale = false;
        OnPropertyChanged(nameof(IsYAxisAutoscale));
        _graphHelper?.SetYAxisFullScale();
    }

    partial void OnIsYAxisAutoscaleChanged(bool value)
    {
        if (!value) return;
        _isYAxisFullScale = false;
        OnPropertyChanged(nameof(IsYAxisFullScale));
        _graphHelper?.SetYAxisAutoscale();
    }

    // ---- Graph channel visibility ----

    public void SetGraphTraceVisibility(int channelIndex, bool visible)
    {
        _graphHelper?.SetTraceVisibility(channelIndex, visible);
        OnPropertyChanged(nameof(ChannelSelectorLabel));
    }

    // ---- Build graph channel items after DAQ start ----

    private void RebuildGraphChannelItems(int ch1, int ch2)
    {
        GraphChannelItems.Clear();
        var label1 = string.IsNullOrEmpty(Channel1Label) ? $"A{ch1}" : $"A{ch1} — {Channel1Label}";
        GraphChannelItems.Add(new DaqGraphChannelItem(1, label1, this));

        if (ch2 >= 0)
        {
            var label2 = string.IsNullOrEmpty(Channel2Label) ? $"A{ch2}" : $"A{ch2} — {Channel2Label}";
            GraphChannelItems.Add(new DaqGraphChannelItem(2, label2, this));
        }

        OnPropertyChanged(nameof(ChannelSelectorLabel));
    }

    // ---- Export CSV ----

    [RelayCommand]
    private void ExportCsv()
    {
        var conn = _currentConnection;
        // Without captured data or a connection the command returns silently, before any dialog
        // opens.
        if (_graphHelper is null || !_graphHelper.HasData || conn is null) return;

        var dlg = new SaveFileDialog
        {
            Title = "Export DAQ Data",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"DAQ_{DateTime.Now:yyyyMMdd_HHmmss}.csv"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Channel numbers and frequency come from the start-time snapshot; board, port,
            // firmware and Vref are read as they are now.
            _graphHelper.ExportToCsv(
                dlg.FileName,
                conn.Board.DisplayName,
                conn.Board.Id,
                conn.Serial.PortName,
                conn.FirmwareVersion,
                Vref,
                _captured.Channel1,
                _captured.Channel2,
                _captured.FrequencyHz,
                _graphHelper.CaptureStartTime,
                _graphHelper.CaptureEndTime,
                SelectedCsvSeparator.Separator);

            StatusText = $"CSV exported — {Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            StatusText = $"CSV export failed: {ex.Message}";
        }
    }

    // ---- Export PDF ----

    [RelayCommand]
    private void ExportPdf()
    {
        var conn = _currentConnection;
        if (_graphHelper is null || !_graphHelper.HasData || conn is null) return;

        var dlg = new SaveFileDialog
        {
            Title = "Export DAQ Report as PDF",
            Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            DefaultExt = ".pdf",
            FileName = $"DAQ_{conn.Board.DisplayName.Replace(" ", "")}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf"
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // A 1600×600 render; an empty byte array is treated as a rendering failure and stops
            // the export before a file is written.
            var imgBytes = _graphHelper.RenderToBitmap(1600, 600);
            if (imgBytes.Length == 0)
            {
                StatusText = "PDF export failed: could not render graph image";
                return;
            }

            var ch1Num = _captured.Channel1;
            var ch2Num = _captured.Channel2;
            var dual = ch2Num >= 0;
            var start = _graphHelper.CaptureStartTime;
            var end = _graphHelper.CaptureEndTime;
            // Same display format as the graph items, but taken from the snapshot's labels.
            var ch1Display = string.IsNullOrEmpty(_captured.Channel1Label) ? $"A{ch1Num}" : $"A{ch1Num} — {_captured.Channel1Label}";
            var ch2Display = dual
                ? (string.IsNullOrEmpty(_captured.Channel2Label) ? $"A{ch2Num}" : $"A{ch2Num} — {_captured.Channel2Label}")
                : "None";

            // QuestPDF builds a single A4 landscape page. A column of header lines is followed by
            // the graph image scaled to fit and a grey footer.
            Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape());
                    page.Margin(1.5f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontFamily("Arial").FontSize(10));

                    page.Content().Column(col =>
                    {
                        col.Item().Text("SolviLia — DAQ Report").Bold().FontSize(16);
                        col.Item().PaddingTop(4).Text($"Board: {conn.Board.DisplayName} — {conn.Serial.PortName} — FW: {conn.FirmwareVersion}");
                        col.Item().PaddingTop(2).Text($"VREF: {Vref:F2} V");
                        col.Item().Text("Mode: " + (dual ? "dual" : "single") + $" channel | Channel 1: {ch1Display}" + (dual ? $" | Channel 2: {ch2Display}" : ""));
                        col.Item().Text($"Frequency: {_captured.FrequencyHz} Hz");
                        col.Item().Text($"Capture Start: {start:yyyy-MM-dd HH:mm:ss.fff}");
                        col.Item().Text($"Capture End:   {end:yyyy-MM-dd HH:mm:ss.fff}");
                        // The sample total is the current SampleCount, which stops changing once
                        // the stream has stopped.
                        col.Item().Text($"Duration: {(end - start).TotalSeconds:F1}s — Total Samples: {SampleCount}");
                        col.Item().PaddingTop(8).Image(imgBytes).FitArea();
                        col.Item().PaddingTop(6).Text($"Generated by SolviLia — {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                            .FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                    });
                });
            }).GeneratePdf(dlg.FileName);

            StatusText = $"PDF exported — {Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            StatusText = $"PDF export failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Only a stopped capture with data can be exported.
    /// </summary>
    public bool CanExport => !IsRunning && _graphHelper?.HasData == true;

    /// <summary>
    /// Requires an open serial port, no running capture, and a channel 1 other than "None".
    /// </summary>
    private bool CanStart() => IsConnected && !IsRunning && SelectedChannel1 != "None";
    private bool CanStop() => IsRunning;
    public bool IsConnected => _currentConnection?.Serial.IsOpen == true;

    // ---- State capture / restore ----

    public DaqPanelState CaptureState() => new()
    {
        Channel1 = ParseChannelNumber(SelectedChannel1),
        Channel2 = SelectedChannel2 == "None" ? -1 : ParseChannelNumber(SelectedChannel2),
        Channel1Label = Channel1Label,
        Channel2Label = Channel2Label,
        FrequencyHz = SelectedFrequency,
        TimeoutSec = SelectedTimeoutPreset.Seconds,
    };

    /// <summary>
    /// The frequency must be in FrequencyOptions, which Initialize fills first; otherwise the board
    /// default is used, or 100 with no connection.
    /// </summary>
    public void RestoreState(DaqPanelState state)
    {
        // Frequency: use saved value if valid for this board, else board default
        SelectedFrequency = FrequencyOptions.Contains(state.FrequencyHz)
            ? state.FrequencyHz
            : _currentConnection?.Board.DaqFrequencyDefault ?? 100;

        // Example: a saved 120 s picks "1 min" (60 away) over "5 min" (180 away); a saved 45 s is
        // equally close to 30 and 60, and the earlier "30 sec" wins.
        SelectedTimeoutPreset = FindNearestTimeoutPreset(state.TimeoutSec);

        // Channels: restore if exist on this board, else fallback to first available
        var ch1Label = $"A{state.Channel1}";
        // A saved channel missing on this board falls back to the first available one.
        var resolvedCh1 = _allChannelOptions.Contains(ch1Label)
            ? ch1Label
            : _allChannelOptions.FirstOrDefault() ?? "A0";

        var ch2Label = $"A{state.Channel2}";
        // Channel 2 becomes "None" when it was unset, equal to channel 1, or absent on this board.
        var resolvedCh2 = state.Channel2 >= 0 && state.Channel2 != state.Channel1
            && _allChannelOptions.Contains(ch2Label)
            ? ch2Label
            : "None";

        // Both lists are filled from the resolved values before selecting, so each selection
        // already exists in its list when it is assigned.
        AvailableChannel1Options.Clear();
        foreach (var ch in _allChannelOptions)
            if (ch != resolvedCh2) AvailableChannel1Options.Add(ch);
        AvailableChannel2Options.Clear();
        AvailableChannel2Options.Add("None");
        foreach (var ch in _allChannelOptions)
            if (ch != resolvedCh1) AvailableChannel2Options.Add(ch);

        // The handlers are suppressed so assigning both channels does not rebuild the lists just
        // built.
        _suppressChannelRebuild = true;
        try
        {
            Channel1Label = state.Channel1Label;
            Channel2Label = state.Channel2Label;
            SelectedChannel1 = resolvedCh1;
            SelectedChannel2 = resolvedCh2;
        }
        finally
        {
            _suppressChannelRebuild = false;
        }

        StartDaqCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Stores the current settings on the connection; RebuildChannelOptions restores them from
    /// DaqState later.
    /// </summary>
    public void FlushToConnection()
    {
        if (_currentConnection is null) return;
        _currentConnection.DaqState = CaptureState();
    }

    /// <summary>
    /// Does nothing when idle. Otherwise it sends DAQ:STOP and stops the stream and the graph, each
    /// serial step in its own try, with no status text.
    /// </summary>
    internal void ShutdownForDisconnect()
    {
        if (!IsRunning) return;

        var conn = _currentConnection;
        try { conn?.Serial.AppendLog("TX: DAQ:STOP"); } catch { }
        try { conn?.Serial.WriteRaw("DAQ:STOP"); } catch { }
        try { _stream.Stop(conn?.Serial); } catch { }

        _graphHelper?.Stop();
        IsRunning = false;
        StartDaqCommand.NotifyCanExecuteChanged();
        StopDaqCommand.NotifyCanExecuteChanged();
        IsDaqRunningChanged?.Invoke(false);
    }

    /// <summary>
    /// "A3" gives 3 and "a12" gives 12; all leading A/a characters are trimmed, so "AA3" also gives
    /// 3. Empty, "None" or "B1" give -1.
    /// </summary>
    private static int ParseChannelNumber(string label)
    {
        if (string.IsNullOrEmpty(label) || label == "None") return -1;
        return int.TryParse(label.TrimStart('A', 'a'), out var n) ? n : -1;
    }

    /// <summary>
    /// Picks the preset with the smallest absolute gap; OrderBy is stable, so ties go to the preset
    /// listed first.
    /// </summary>
    private DaqTimeoutPreset FindNearestTimeoutPreset(int seconds)
        => TimeoutPresets.OrderBy(p => Math.Abs(p.Seconds - seconds)).First();
}
