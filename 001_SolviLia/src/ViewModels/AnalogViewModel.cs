/*
 * Drives the analog tab of one connected board. It builds one AnalogChannelState per board analog
 * channel, restores labels, formulas and enabled flags from the connection's saved
 * AnalogPanelState, and claims each enabled channel's pin in the conflict service under TabName.
 * Voltages arrive either from manual reads sent on a worker thread or from a scheduler job keyed
 * "analog-autoread", and both are parsed into channel-number-to-voltage maps. Those maps update
 * the channel list and, while recording, the graph helper, which follows up to six selected
 * channels. Initialize must run before reads work, and CaptureAnalogState or FlushToConnection
 * hand the tab state back to the connection.
 */
namespace SolviLia.ViewModels;

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using SolviLia.Helpers;
using SolviLia.Services;
using SolviLia.Models;

/// <summary>
/// ViewModel for the Analog tab. Tab-local state; auto-read driven by
/// SerialScheduler. One BoardConnection → one serial port.
/// </summary>
public partial class AnalogViewModel : ObservableObject
{
    /// <summary>
    /// Owner key for every pin claim and release in the conflict service; RebuildChannelList calls
    /// ReleaseAll with it to drop every pin this tab holds.
    /// </summary>
    public const string TabName = "Analog";

    private readonly BoardManager _boardManager = BoardManager.Instance;
    /// <summary>
    /// Starts as the shared instance and is replaced by the connection's own conflict service in
    /// Initialize, so claims go to whichever service the current connection provides.
    /// </summary>
    private PinConflictService _conflicts = PinConflictService.Instance;
    /// <summary>
    /// Raised while this class itself flips IsEnabled, when it reverts a blocked claim or restores
    /// saved channels, so that the IsEnabled handler skips its claim and release step for that
    /// change.
    /// </summary>
    private bool _suppressConflictCheck;

    // ───── Collections ─────
    public AnalogGraphHelper GraphHelper { get; } = new AnalogGraphHelper();

    /// <summary>
    /// The helper every graph call actually uses; the constructor points it at GraphHelper and
    /// SetGraphHelper can swap it, so each use is null-conditional.
    /// </summary>
    private AnalogGraphHelper? _graphHelper;
    /// <summary>
    /// Set by Initialize; until then the auto-read calls do nothing.
    /// </summary>
    private SerialScheduler? _scheduler;
    /// <summary>
    /// Number of channels selected when the recording started; it only feeds the status text.
    /// </summary>
    private int _graphChannelCount;
    // The interval the last recording ran at, which the exports report.
    private AutoReadInterval? _graphInterval;
    /// <summary>
    /// One entry per analog channel of the current board, refilled by RebuildChannelList.
    /// </summary>
    public ObservableCollection<AnalogChannelState> Channels { get; } = new();

    // ───── State ─────
    [ObservableProperty] private bool _autoReadEnabled;
    [ObservableProperty] private bool _showEnabledOnly;
    [ObservableProperty] private string _statusText = "Select a board to begin";
    [ObservableProperty] private bool _isGraphRunning;
    [ObservableProperty] private bool _isChannelSelectorOpen;
    /// <summary>
    /// IsYAxisFullScale and IsYAxisAutoscale are never true together, and both false means manual.
    /// Their change handlers act only on a switch to true and write the other flag's backing field
    /// directly, so the two handlers do not call each other.
    /// </summary>
    [ObservableProperty] private bool _isYAxisFullScale = true;
    private SolviLia.Services.BoardConnection? _currentConnection;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(VrefDisplay))] private double _vref = 5.0;
    [ObservableProperty] private bool _isGraphCollapsed = true;
    [ObservableProperty] private bool _isYAxisAutoscale;
    /// <summary>
    /// Changing this value while auto-read runs retimes the scheduler job live; otherwise
    /// StartAutoRead reads it when it registers the job.
    /// </summary>
    [ObservableProperty] private AutoReadInterval _selectedAutoReadInterval;
    [ObservableProperty] private CsvSeparatorOption _selectedCsvSeparator;

    /// <summary>
    /// The Voltage and Converted graph modes each remember their own Y-axis mode string. The values
    /// are "FullScale", "Autoscale" or "Manual", and ApplyYAxisModeStr treats anything else as full
    /// scale.
    /// </summary>
    private string _voltageYAxisMode = "FullScale";
    private string _convertedYAxisMode = "FullScale";

    /// <summary>
    /// With Vref 3.3 this reads "VREF: 3.3 V"; the attribute on Vref raises its change
    /// notification.
    /// </summary>
    public string VrefDisplay => $"VREF: {Vref:F1} V";

    // ───── Graph channel selector ─────

    public string ChannelSelectorLabel =>
        $"Channels ({GraphChannelItems.Count(i => i.IsSelected)})";

    /// <summary>
    /// One item per enabled channel; OnChannelSelectionChanged limits how many can be selected.
    /// </summary>
    public ObservableCollection<AnalogGraphChannelItem> GraphChannelItems { get; } = new();

    /// <summary>
    /// Index 0 is both the default and the fallback when a saved interval in milliseconds matches
    /// no entry.
    /// </summary>
    public ObservableCollection<AutoReadInterval> AutoReadIntervals { get; } = new()
    {
        new AutoReadInterval("1 s", 1_000),
        new AutoReadInterval("10 s", 10_000),
        new AutoReadInterval("60 s", 60_000),
    };

    /// <summary>
    /// ConfigKey is the value saved in panel state, and Separator is the character passed to the
    /// CSV export and post-processing.
    /// </summary>
    public ObservableCollection<CsvSeparatorOption> CsvSeparatorOptions { get; } = new()
    {
        new CsvSeparatorOption("Tab", '\t', "tab"),
        new CsvSeparatorOption("Semicolon (;)", ';', "semicolon"),
        new CsvSeparatorOption("Comma (,)", ',', "comma"),
    };

    public AnalogViewModel()
    {
        _selectedAutoReadInterval = AutoReadIntervals[0];
        _selectedCsvSeparator = CsvSeparatorOptions[0];
        _graphHelper = GraphHelper;
    }

    public void SetGraphHelper(AnalogGraphHelper helper) => _graphHelper = helper;

    /// <summary>
    /// The scheduler and connection are stored before RebuildChannelList because it reads
    /// _currentConnection and _conflicts and may start auto-read through the scheduler.
    /// </summary>
    public void Initialize(BoardConnection conn, SerialScheduler scheduler)
    {
        _scheduler = scheduler;
        _currentConnection = conn;
        _conflicts = conn.Conflicts;
        RebuildChannelList();
    }

    // ───── Computed Properties ─────

    public bool IsGraphNotRunning => !IsGraphRunning;
    /// <summary>
    /// HasGraphData is not an observable field, so its change is raised by hand wherever the graph
    /// starts, stops or is cleared.
    /// </summary>
    public bool HasGraphData => _graphHelper?.HasData ?? false;
    public bool CanExportGraph => !IsGraphRunning && HasGraphData;

    public bool IsConnected => _currentConnection?.Serial.IsOpen == true;
    /// <summary>
    /// Uses IsActive, not IsEnabled, matching the set of channels that the read commands are built
    /// from.
    /// </summary>
    public bool HasAnyActive => Channels.Any(c => c.IsActive);
    /// <summary>
    /// Manual reads are blocked while auto-read owns the polling; the read commands check
    /// AutoReadEnabled again themselves.
    /// </summary>
    public bool CanManualRead => IsConnected && !AutoReadEnabled;
    public bool CanChangeAutoReadInterval => IsConnected && !IsGraphRunning;

    // ───── Property change handlers ─────

    partial void OnAutoReadEnabledChanged(bool value)
    {
        // Graph samples come only from auto-read replies, so switching auto-read off stops a
        // running recording first.
        if (!value && IsGraphRunning)
        {
            _graphHelper?.Stop();
            IsGraphRunning = false;
            StatusText = "Graph stopped — auto-read disabled";
        }
        if (value)
            StartAutoRead();
        else
            StopAutoRead();
        NotifyAllStates();
    }

    partial void OnShowEnabledOnlyChanged(bool value)
    {
        UpdateChannelVisibility();
    }

    partial void OnVrefChanged(double value)
    {
        _graphHelper?.SetVref(value);
    }

    /// <summary>
    /// These computed properties all depend on IsGraphRunning and would otherwise show stale values
    /// in bindings.
    /// </summary>
    partial void OnIsGraphRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGraphNotRunning));
        OnPropertyChanged(nameof(HasGraphData));
        OnPropertyChanged(nameof(CanExportGraph));
        OnPropertyChanged(nameof(CanChangeAutoReadInterval));
        NotifyAllStates();
    }

    /// <summary>
    /// A switch to false is ignored, because the other mode's handler or EnterYAxisManualMode has
    /// already cleared this flag. The helper is switched and the choice is saved for the current
    /// graph mode.
    /// </summary>
    partial void OnIsYAxisFullScaleChanged(bool value)
    {
        if (!value) return;
        _isYAxisAutoscale = false;
        OnPropertyChanged(nameof(IsYAxisAutoscale));
        _graphHelper?.SetYAxisFullScale();
        SaveCurrentYAxisMode("FullScale");
    }

    partial void OnIsYAxisAutoscaleChanged(bool value)
    {
        if (!value) return;
        _isYAxisFullScale = false;
        OnPropertyChanged(nameof(IsYAxisFullScale));
        _graphHelper?.SetYAxisAutoscale();
        SaveCurrentYAxisMode("Autoscale");
    }

    /// <summary>
    /// Only a live job is retimed, under the same key that StartAutoRead registers.
    /// </summary>
    partial void OnSelectedAutoReadIntervalChanged(AutoReadInterval value)
    {
        if (AutoReadEnabled)
            _scheduler?.UpdateInterval("analog-autoread", value.Milliseconds);
    }

    // ───── Y-Axis mode ─────

    /// <summary>Called by user dragging a Y-axis edge to manual lock.</summary>
    public void EnterYAxisManualMode()
    {
        // Already manual, so nothing changes and no notifications are raised.
        if (!_isYAxisFullScale && !_isYAxisAutoscale) return;
        _isYAxisFullScale = false;
        _isYAxisAutoscale = false;
        OnPropertyChanged(nameof(IsYAxisFullScale));
        OnPropertyChanged(nameof(IsYAxisAutoscale));
        _graphHelper?.SetYAxisManual();
        SaveCurrentYAxisMode("Manual");
    }

    /// <summary>
    /// Used when the graph mode changes. It sets both flags through their backing fields and
    /// notifies afterwards, and it does not save, because the string already came from the per-mode
    /// store.
    /// </summary>
    private void ApplyYAxisModeStr(string modeStr)
    {
        switch (modeStr)
        {
            case "Autoscale":
                _isYAxisFullScale = false;
                _isYAxisAutoscale = true;
                _graphHelper?.SetYAxisAutoscale();
                break;
            case "Manual":
                _isYAxisFullScale = false;
                _isYAxisAutoscale = false;
                _graphHelper?.SetYAxisManual();
                break;
            default: // "FullScale"
                _isYAxisFullScale = true;
                _isYAxisAutoscale = false;
                _graphHelper?.SetYAxisFullScale();
                break;
        }
        OnPropertyChanged(nameof(IsYAxisFullScale));
        OnPropertyChanged(nameof(IsYAxisAutoscale));
    }

    /// <summary>
    /// Any graph mode other than "Converted" stores into the Voltage slot.
    /// </summary>
    private void SaveCurrentYAxisMode(string mode)
    {
        // Each graph mode keeps its own Y-axis setting
        if (SelectedGraphMode == "Converted")
            _convertedYAxisMode = mode;
        else
            _voltageYAxisMode = mode;
    }

    private void UpdateChannelVisibility()
    {
        // A channel is hidden only while the enabled-only filter is on and the channel is
        // disabled.
        foreach (var ch in Channels)
            ch.IsVisible = !ShowEnabledOnly || ch.IsEnabled;
    }

    private void NotifyAllStates()
    {
        OnPropertyChanged(nameof(HasAnyActive));
        OnPropertyChanged(nameof(CanManualRead));
        OnPropertyChanged(nameof(IsGraphNotRunning));
        OnPropertyChanged(nameof(CanChangeAutoReadInterval));
    }

    private void RebuildChannelList()
    {
        var conn = _currentConnection;
        // Release lab-level pin reservations from this tab before rebuilding
        _conflicts.ReleaseAll(TabName);
        Channels.Clear();
        StopAutoRead();
        AutoReadEnabled = false;
        ShowEnabledOnly = false;

        // Without a connection the tab resets to defaults and nothing is restored.
        if (conn == null)
        {
            StatusText = "No board connected";
            GraphChannelItems.Clear();
            OnPropertyChanged(nameof(ChannelSelectorLabel));
            Vref = 5.0;
            return;
        }

        // Null for a connection whose analog state has never been captured, and then every channel
        // keeps its defaults.
        var saved = conn.AnalogState;

        foreach (int ch in conn.Board.AnalogChannels)
        {
            var state = new AnalogChannelState(ch);

            if (saved != null)
            {
                // Snapshots are matched by channel number, so a channel missing from the snapshot
                // keeps its defaults.
                var snap = saved.Channels.FirstOrDefault(s => s.ChannelNumber == ch);
                if (snap != null)
                {
                    state.IsEnabled = snap.IsEnabled;
                    state.CustomLabel = snap.CustomLabel;
                    state.IsFormulaEnabled = snap.IsFormulaEnabled;
                    state.FormulaExpression = snap.FormulaExpression;
                    state.FormulaUnit = snap.FormulaUnit;
                    // Validation runs only for a non-empty expression, so that IsFormulaValid
                    // reflects the restored formula.
                    if (!string.IsNullOrEmpty(snap.FormulaExpression))
                        state.ValidateFormula();
                }
            }

            // Monitor IsEnabled and IsFormulaEnabled changes for auto-read trigger + graph channel rebuild + conflict check
            state.PropertyChanged += (s, e) =>
            {
                // Enabling a channel claims its pin, rebuilds the graph items and updates the
                // auto-read command. Toggling a formula refreshes the CSV columns of a running
                // graph.
                if (e.PropertyName == "IsEnabled")
                {
                    var st = (AnalogChannelState)s!;

                    // ── Pin conflict check ──
                    if (!_suppressConflictCheck && conn is not null)
                    {
                        // A negative pin means the channel has no pin mapping, and then it skips
                        // conflict tracking.
                        int pin = conn.Board.GetAnalogChannelPin(st.ChannelNumber);
                        if (pin >= 0)
                        {
                            if (st.IsEnabled)
                            {
                                // The claim fails when another tab owns the pin. The revert runs
                                // with suppression on, so if it raises its own change event, that
                                // pass skips the conflict block but still refreshes states and
                                // auto-read. The outer pass then returns early.
                                if (!_conflicts.TryClaim(pin, TabName))
                                {
                                    // Block: revert and warn
                                    string owner = _conflicts.GetOwner(pin) ?? "another tab";
                                    st.HasConflict = true;
                                    st.ConflictMessage = $"⚠ {st.ChannelLabel} is in use by {owner}";
                                    StatusText = $"{st.ChannelLabel}: blocked — in use by {owner}";
                                    _suppressConflictCheck = true;
                                    st.IsEnabled = false;
                                    _suppressConflictCheck = false;
                                    return; // don't restart auto-read/rebuild
                                }
                                st.HasConflict = false;
                                st.ConflictMessage = "";
                            }
                            else
                            {
                                // Disabling releases only this tab's claim and clears any earlier
                                // conflict mark.
                                _conflicts.Release(pin, TabName);
                                st.HasConflict = false;
                                st.ConflictMessage = "";
                            }
                        }
                    }

                    NotifyAllStates();
                    UpdateChannelVisibility();
                    // Passing the current selection keeps the checked channels that are still
                    // enabled, and the item of a channel just disabled disappears.
                    RebuildGraphChannelItems(GetSelectedChannelNumbers());
                    // With no active channels left, the job is paused. Otherwise StartAutoRead
                    // registers the job again under the same key with a command rebuilt from the
                    // new channel set.
                    if (AutoReadEnabled)
                    {
                        var newCmd = BuildAnalogReadCommand();
                        if (string.IsNullOrEmpty(newCmd))
                            _scheduler?.PauseJob("analog-autoread");
                        else
                            StartAutoRead();
                    }
                }
                else if (e.PropertyName == "IsFormulaEnabled" || e.PropertyName == "IsFormulaValid")
                {
                    // Rebuild CSV column set if graph is running
                    if (IsGraphRunning)
                    {
                        // The formula state decides the export columns, so a running graph gets
                        // its channel list reapplied.
                        var sel = GetSelectedChannelNumbers();
                        _graphHelper?.SetChannels(sel, Channels.ToList());
                    }
                }
            };

            Channels.Add(state);
        }

        // Restored channels were enabled before the handler above was attached, so their pins are
        // claimed here, as DIO does for its pins.
        _suppressConflictCheck = true;
        foreach (var st in Channels.Where(c => c.IsEnabled))
        {
            int pin = conn.Board.GetAnalogChannelPin(st.ChannelNumber);
            // A claim that fails here leaves the channel disabled and marked with the owner's
            // name, or "another tab" when no owner is known.
            if (pin >= 0 && !_conflicts.TryClaim(pin, TabName))
            {
                st.IsEnabled = false;
                st.HasConflict = true;
                st.ConflictMessage = $"⚠ {st.ChannelLabel} is in use by {_conflicts.GetOwner(pin) ?? "another tab"}";
            }
        }
        _suppressConflictCheck = false;

        // Apply saved panel state
        if (saved != null)
        {
            ShowEnabledOnly = saved.ShowEnabledOnly;
            IsGraphCollapsed = saved.GraphCollapsed;
            // The interval is matched by milliseconds and the separator by ConfigKey; values that
            // match nothing fall back to the first option.
            SelectedAutoReadInterval = AutoReadIntervals.FirstOrDefault(i => i.Milliseconds == saved.AutoReadIntervalMs)
                                       ?? AutoReadIntervals[0];
            SelectedCsvSeparator = CsvSeparatorOptions.FirstOrDefault(o => o.ConfigKey == saved.CsvSeparator)
                                   ?? CsvSeparatorOptions[0];
            // Auto-read restarts only after the channels and pins are restored, so the handler
            // builds its command from the restored enabled set.
            if (saved.AutoReadEnabled) AutoReadEnabled = true;
            SelectedGraphMode = !string.IsNullOrEmpty(saved.GraphMode) ? saved.GraphMode : "Voltage";
            // Only enabled channels get items, so a saved selection naming a channel that is now
            // disabled is dropped.
            RebuildGraphChannelItems(saved.GraphChannels);
        }
        else
        {
            SelectedGraphMode = "Voltage";
            RebuildGraphChannelItems();
        }

        // Restore per-mode Y-axis modes
        if (saved != null)
        {
            _voltageYAxisMode = !string.IsNullOrEmpty(saved.VoltageYAxisMode) ? saved.VoltageYAxisMode : "FullScale";
            _convertedYAxisMode = !string.IsNullOrEmpty(saved.ConvertedYAxisMode) ? saved.ConvertedYAxisMode : "FullScale";
        }
        else
        {
            _voltageYAxisMode = "FullScale";
            _convertedYAxisMode = "FullScale";
        }
        // Apply the current mode's Y-axis setting
        string ymode = SelectedGraphMode == "Converted" ? _convertedYAxisMode : _voltageYAxisMode;
        // Any string other than "Autoscale" or "Manual", including an unknown one, means full
        // scale.
        _isYAxisFullScale = ymode != "Autoscale" && ymode != "Manual";
        _isYAxisAutoscale = ymode == "Autoscale";
        OnPropertyChanged(nameof(IsYAxisFullScale));
        OnPropertyChanged(nameof(IsYAxisAutoscale));
        _graphHelper?.SetVref(Vref);
        _graphHelper?.SetGraphMode(SelectedGraphMode);
        switch (ymode)
        {
            case "Autoscale": _graphHelper?.SetYAxisAutoscale(); break;
            case "Manual": _graphHelper?.SetYAxisManual(); break;
            default: _graphHelper?.SetYAxisFullScale(); break;
        }

        StatusText = $"{conn.Board.DisplayName} — {Channels.Count} analog channels";
        UpdateChannelVisibility();
        NotifyAllStates();
    }

    public void UpdateVref(double vref)
    {
        Vref = vref;
        _graphHelper?.SetVref(vref);
    }

    /// <summary>
    /// The buffer size is written as the same 50000 that StartGraph applies, and both per-mode
    /// Y-axis strings are saved regardless of the current mode.
    /// </summary>
    public AnalogPanelState CaptureAnalogState()
    {
        return new AnalogPanelState
        {
            Channels = Channels.Select(c => new AnalogPanelState.ChannelSnapshot(
                c.ChannelNumber, c.IsEnabled, c.CustomLabel,
                c.IsFormulaEnabled, c.FormulaExpression, c.FormulaUnit
            )).ToList(),
            AutoReadEnabled = AutoReadEnabled,
            AutoReadIntervalMs = SelectedAutoReadInterval.Milliseconds,
            ShowEnabledOnly = ShowEnabledOnly,
            GraphChannels = GetSelectedChannelNumbers(),
            GraphBufferSize = 50000,
            GraphCollapsed = IsGraphCollapsed,
            CsvSeparator = SelectedCsvSeparator.ConfigKey,
            GraphMode = SelectedGraphMode,
            VoltageYAxisMode = _voltageYAxisMode,
            ConvertedYAxisMode = _convertedYAxisMode,
        };
    }

    public void FlushToConnection()
    {
        // Does nothing without a connection; RebuildChannelList reads this state back from
        // AnalogState.
        if (_currentConnection is not null)
            _currentConnection.AnalogState = CaptureAnalogState();
    }

    // ───── Graph Channel Selector Logic ─────

    private void RebuildGraphChannelItems(List<int>? selectedChannels = null)
    {
        // A null list leaves every item unchecked, and channels that are not enabled get no item.
        GraphChannelItems.Clear();
        foreach (var ch in Channels.Where(c => c.IsEnabled))
        {
            bool selected = selectedChannels?.Contains(ch.ChannelNumber) == true;
            GraphChannelItems.Add(new AnalogGraphChannelItem(ch, this, selected));
        }
        OnChannelSelectionChanged();
    }

    public void OnChannelSelectionChanged()
    {
        // With 6 items checked, every unchecked item becomes unselectable; with 5, all of them
        // stay selectable. A list that arrives with more than six checked keeps them all, and only
        // further additions are blocked.
        var selectedCount = GraphChannelItems.Count(i => i.IsSelected);
        foreach (var item in GraphChannelItems)
        {
            // Channels already selected are always selectable (to allow deselection)
            // Channels not selected are only selectable when count < 6
            item.IsSelectable = item.IsSelected || selectedCount < 6;
        }
        OnPropertyChanged(nameof(ChannelSelectorLabel));
    }

    private List<int> GetSelectedChannelNumbers()
    {
        // The order follows GraphChannelItems, which follows the order of Channels.
        return GraphChannelItems.Where(i => i.IsSelected).Select(i => i.Channel.ChannelNumber).ToList();
    }

    // ───── Commands ─────

    [RelayCommand]
    private void ToggleGraph()
    {
        if (IsGraphRunning)
            StopGraph();
        else
            StartGraph();
    }

    [RelayCommand]
    private void ToggleGraphCollapse()
    {
        IsGraphCollapsed = !IsGraphCollapsed;
    }

    [RelayCommand]
    private void ToggleChannelSelector()
    {
        IsChannelSelectorOpen = !IsChannelSelectorOpen;
    }

    [RelayCommand]
    private void ClearGraph()
    {
        _graphHelper?.Clear();
        // While recording, the status line is left to the auto-read updates, and the data flags
        // only change once the graph stops.
        if (!IsGraphRunning)
        {
            StatusText = "Graph cleared";
            OnPropertyChanged(nameof(HasGraphData));
            OnPropertyChanged(nameof(CanExportGraph));
        }
    }

    [RelayCommand]
    private void ExportGraph()
    {
        var conn = _currentConnection;
        // Nothing is exported without recorded data or a connection.
        if (_graphHelper is null || !_graphHelper.HasData || conn is null) return;

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Analog Graph Data",
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"Analog_Graph_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // Check if any graph channel has a formula — need pre-computation step
            bool hasAnyFormula = Channels.Any(c => c.IsFormulaEnabled && c.IsFormulaValid);

            if (!hasAnyFormula)
            {
                // The interval reported is the one stored when the recording started, not the
                // current selection.
                _graphHelper.ExportToCsv(
                    dlg.FileName,
                    conn.Board.DisplayName, conn.Board.Id,
                    conn.Serial.PortName, conn.FirmwareVersion,
                    Vref, _graphHelper.CaptureStartTime, _graphHelper.CaptureEndTime,
                    _graphInterval!.Milliseconds, SelectedCsvSeparator.Separator);
            }
            else
            {
                // Export raw CSV to temp, then post-process to add converted columns
                string tempPath = System.IO.Path.GetTempFileName();
                try
                {
                    _graphHelper.ExportToCsv(
                        tempPath,
                        conn.Board.DisplayName, conn.Board.Id,
                        conn.Serial.PortName, conn.FirmwareVersion,
                        Vref, _graphHelper.CaptureStartTime, _graphHelper.CaptureEndTime,
                        _graphInterval!.Milliseconds, SelectedCsvSeparator.Separator);

                    PostProcessCsvWithFormulas(tempPath, dlg.FileName, SelectedCsvSeparator.Separator);
                }
                finally
                {
                    // A failed delete of the temporary file is ignored, so that cleanup cannot
                    // replace the export's result.
                    try { System.IO.File.Delete(tempPath); } catch { }
                }
            }

            StatusText = $"Exported — {System.IO.Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            StatusText = $"Export failed: {ex.Message}";
        }
    }

    [RelayCommand]
    private void ExportPdf()
    {
        var conn = _currentConnection;
        if (_graphHelper is null || !_graphHelper.HasData || conn is null) return;

        // Spaces and slashes are removed from the board name so that it fits into the default file
        // name.
        string boardName = conn.Board.DisplayName.Replace(" ", "").Replace("/", "");
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Analog Graph as PDF",
            Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
            DefaultExt = ".pdf",
            FileName = $"Analog_Graph_{boardName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
        };

        if (dlg.ShowDialog() != true) return;

        try
        {
            // An empty byte array means rendering failed, and the PDF is then not created.
            var graphImage = _graphHelper.RenderToBitmap(1600, 600);
            if (graphImage.Length == 0)
            {
                StatusText = "PDF export failed: could not render graph image";
                return;
            }

            var selectedItems = GraphChannelItems.Where(i => i.IsSelected).ToList();
            var channelLines = selectedItems.Select(i =>
                string.IsNullOrEmpty(i.Channel.CustomLabel) ? i.Channel.ChannelLabel : $"{i.Channel.ChannelLabel} ({i.Channel.CustomLabel})").ToList();

            string boardType = conn.Board.Id;
            string comPort = conn.Serial.PortName;
            string firmware = conn.FirmwareVersion;
            var start = _graphHelper.CaptureStartTime;
            var end = _graphHelper.CaptureEndTime;
            double durationSec = (end - start).TotalSeconds;
            int totalSamples = _graphHelper.TotalPoints;
            string intervalLabel = _graphInterval!.Label;
            DateTime generatedAt = DateTime.Now;

            // The page is A4 landscape with the run metadata above the rendered graph and a footer
            // with the generation time.
            QuestPDF.Fluent.Document.Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(QuestPDF.Helpers.PageSizes.A4.Landscape());
                    page.Margin(1.5f, QuestPDF.Infrastructure.Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));

                    page.Content().Column(col =>
                    {
                        col.Item().Text("SolviLia — Analog Graph Report")
                           .FontSize(16).Bold();

                        col.Item().PaddingTop(4).Text($"Board: {conn.Board.DisplayName} ({boardType}) — {comPort} — FW: {firmware}");
                        col.Item().PaddingTop(2).Text($"VREF: {Vref:F2} V");
                        col.Item().Text($"Capture Start: {start:yyyy-MM-dd HH:mm:ss.fff}");
                        col.Item().Text($"Capture End:   {end:yyyy-MM-dd HH:mm:ss.fff}");
                        col.Item().Text($"Duration: {durationSec:F1}s — Interval: {intervalLabel} — Total Samples: {totalSamples}");
                        col.Item().Text($"Channels ({channelLines.Count}): {string.Join(", ", channelLines!)}");

                        col.Item().PaddingTop(8).Image(graphImage).FitArea();

                        col.Item().PaddingTop(6)
                           .Text($"Generated by SolviLia — {generatedAt:yyyy-MM-dd HH:mm:ss}")
                           .FontSize(9).FontColor(QuestPDF.Helpers.Colors.Grey.Medium);
                    });
                });
            }).GeneratePdf(dlg.FileName);

            StatusText = $"PDF exported — {System.IO.Path.GetFileName(dlg.FileName)}";
        }
        catch (Exception ex)
        {
            StatusText = $"PDF export failed: {ex.Message}";
        }
    }

    public void SetGraphTraceVisibility(int channelNumber, bool visible)
    {
        _graphHelper?.SetTraceVisibility(channelNumber, visible);
    }

    /// <summary>
    /// Post-processes the raw analog graph CSV to add converted columns for formula-enabled channels.
    /// Each formula channel keeps its raw voltage column (suffixed " (V)")
    /// and gets a new column, e.g. "A0 (°C)", with the converted value per sample.
    /// </summary>
    private void PostProcessCsvWithFormulas(string sourcePath, string destPath, char sep)
    {
        // Keyed by channel number so that header columns can be looked up by the number parsed
        // from their names.
        var formulaChannels = Channels.Where(c => c.IsFormulaEnabled && c.IsFormulaValid)
            .ToDictionary(c => c.ChannelNumber);

        var lines = System.IO.File.ReadAllLines(sourcePath, System.Text.Encoding.UTF8);

        // Find header line (first non-comment line)
        int headerIdx = -1;
        // The header is the first line that does not start with '#'; the metadata lines before it
        // are copied unchanged.
        for (int i = 0; i < lines.Length; i++)
        {
            if (!lines[i].StartsWith('#'))
            {
                headerIdx = i;
                break;
            }
        }
        // A file made only of '#' lines has no header, so it is copied as it is.
        if (headerIdx < 0)
        {
            // No data lines, just copy as-is
            System.IO.File.Copy(sourcePath, destPath, overwrite: true);
            return;
        }

        // Parse header to find which columns are formula channels
        var headerCols = lines[headerIdx].Split(sep);
        // Per header column, this records the parsed channel and whether it gets a converted
        // column; data rows are matched to it by index.
        var colInfo = new (int ch, bool isFormula)[headerCols.Length];
        var newHeaderCols = new List<string>();
        for (int c = 0; c < headerCols.Length; c++)
        {
            var colName = headerCols[c];
            // Try to parse channel number from column name (e.g. "A0 (Voltage)" → A0 → 0)
            int ch = ParseAnalogColumnChannel(colName);
            bool isFormula = ch >= 0 && formulaChannels.ContainsKey(ch);
            colInfo[c] = (ch, isFormula);

            if (isFormula)
            {
                var chDef = formulaChannels[ch];
                // Keep original column, marked as voltage
                newHeaderCols.Add($"{colName} (V)");
                // Add converted column
                string unit = string.IsNullOrWhiteSpace(chDef.FormulaUnit) ? "converted" : chDef.FormulaUnit;
                newHeaderCols.Add($"{colName} ({unit})");
            }
            else
            {
                newHeaderCols.Add(colName);
            }
        }

        // Write output
        using var writer = new System.IO.StreamWriter(destPath, false, System.Text.Encoding.UTF8);

        // Copy comment lines
        for (int i = 0; i < headerIdx; i++)
            writer.WriteLine(lines[i]);

        // Write new header
        writer.WriteLine(string.Join(sep.ToString(), newHeaderCols));

        // Process data lines
        var sb = new System.Text.StringBuilder();
        for (int i = headerIdx + 1; i < lines.Length; i++)
        {
            var line = lines[i];
            // Blank lines are dropped from the output.
            if (string.IsNullOrWhiteSpace(line)) continue;

            var origCols = line.Split(sep);
            sb.Clear();
            for (int c = 0; c < origCols.Length; c++)
            {
                if (c > 0) sb.Append(sep);
                sb.Append(origCols[c]);

                // Cells beyond the header's width get no converted column.
                var (ch, isFormula) = c < colInfo.Length ? colInfo[c] : (-1, false);
                if (isFormula && formulaChannels.TryGetValue(ch, out var chDef))
                {
                    sb.Append(sep);
                    // Parse raw voltage value
                    if (double.TryParse(origCols[c], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double rawV))
                    {
                        double? converted = chDef.TryEvaluateFormula(rawV);
                        sb.Append(converted.HasValue
                            ? converted.Value.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)
                            : "");
                    }
                    else
                    {
                        sb.Append("");
                    }
                }
            }
            writer.WriteLine(sb.ToString());
        }
    }

    /// <summary>Parses the channel number from a column name like "A0 (Voltage)" → 0.</summary>
    private static int ParseAnalogColumnChannel(string header)
    {
        // Column names: "A0 (Voltage)", "A0 (°C)", "A5 (°F)"
        if (string.IsNullOrEmpty(header) || header[0] != 'A') return -1;
        // "A12 (°F)" gives 12, while "Time" or "A (x)" give -1 because the name has no 'A' or no
        // digits after it.
        int i = 1;
        while (i < header.Length && char.IsDigit(header[i])) i++;
        if (i == 1) return -1;
        // A run of digits too long for an int also gives -1.
        if (!int.TryParse(header.Substring(1, i - 1), out int ch)) return -1;
        return ch;
    }

    // ───── Graph Lifecycle ─────

    private void StartGraph()
    {
        var selChannels = GetSelectedChannelNumbers();
        // At least one channel has to be selected before recording starts.
        if (selChannels.Count == 0)
        {
            StatusText = "Select at least one channel to start graph";
            return;
        }
        // The helper is fully configured, with channels, buffer, Vref, graph mode and Y-axis mode,
        // before Start is called.
        _graphHelper?.SetChannels(selChannels, Channels.ToList());
        _graphHelper?.SetBufferSize(50_000);
        _graphHelper?.SetVref(Vref);
        _graphHelper?.SetGraphMode(SelectedGraphMode);
        if (IsYAxisAutoscale)
            _graphHelper?.SetYAxisAutoscale();
        else if (IsYAxisFullScale)
            _graphHelper?.SetYAxisFullScale();
        else
            _graphHelper?.SetYAxisManual();
        _graphHelper?.Start();
        _graphChannelCount = selChannels.Count;
        // The interval is stored so that the exports report the rate this recording used even if
        // the selection changes later.
        _graphInterval = SelectedAutoReadInterval;
        IsGraphRunning = true;

        // Set read interval from graph selector, then ensure autoread is running
        if (!AutoReadEnabled)
        {
            AutoReadEnabled = true;
        }
        else
        {
            StartAutoRead();
        }
        StatusText = $"Graph recording: {_graphChannelCount} ch @ {SelectedAutoReadInterval.Label} — started {DateTime.Now:HH:mm:ss}";
    }

    private void StopGraph(string? message = null)
    {
        // The helper is stopped first, so that the point count and capture times in the status are
        // final; a given message, such as "Reset", replaces the summary.
        _graphHelper?.Stop();
        IsGraphRunning = false;
        int points = _graphHelper?.TotalPoints ?? 0;
        var dur = _graphHelper != null
            ? (_graphHelper.CaptureEndTime - _graphHelper.CaptureStartTime).TotalSeconds
            : 0;
        StatusText = message ?? $"Graph stopped — {points} pts ({dur:F1}s)";
        OnPropertyChanged(nameof(HasGraphData));
        OnPropertyChanged(nameof(CanExportGraph));
    }

    public ObservableCollection<string> AvailableUnits { get; } = new()
    {
        // Voltage
        "V", "mV",
        // Current
        "A", "mA",
        // Resistance
        "Ω", "kΩ", "MΩ",
        // Temperature
        "°C", "°F", "K",
        // Percentage
        "%",
        // Frequency
        "Hz", "kHz",
        // RPM
        "RPM",
        // Pressure
        "Pa", "kPa", "bar", "psi",
        // Force
        "N",
        // Weight
        "kg", "g",
        // Distance
        "m", "cm", "mm",
        // Light
        "lx",
        // Sound
        "dB",
    };

    partial void OnSelectedGraphModeChanged(string value)
    {
        // The Y-axis mode stored for the new graph mode is restored without being saved again.
        _graphHelper?.SetGraphMode(value);

        // Restore per-mode Y-axis mode
        string ymode = value == "Converted" ? _convertedYAxisMode : _voltageYAxisMode;
        ApplyYAxisModeStr(ymode);
    }

    // ───── Read Commands ─────

    [RelayCommand]
    private async Task ReadAllAsync()
    {
        try
        {
            var conn = _currentConnection;
            if (conn == null || AutoReadEnabled) return;
            // Only active channels are read; an empty set makes ReadEnabledChannelsSync return
            // nothing, which shows as "no data received".
            var enabledChannels = Channels.Where(c => c.IsActive).ToArray();

            var enabledNums = enabledChannels.Select(c => c.ChannelNumber).ToArray();
            // The total count decides between the ALL command and the MULTIPLE command.
            int totalCount = conn.Board.AnalogChannels.Length;

            try
            {
                // Serial I/O runs on a worker thread, and the await resumes here, so the channel
                // updates happen where the command was started.
                var values = await Task.Run(() => ReadEnabledChannelsSync(conn, enabledNums, totalCount));
                if (values.Count > 0)
                {
                    UpdateChannelValues(values);
                    StatusText = $"Read {values.Count} channels";
                }
                else
                {
                    StatusText = "Read error: no data received";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
            }
        }
        catch (Exception ex)
        {
            // Errors outside the inner handling go to CrashLogger with false as its second
            // argument, and the status line is not changed.
            CrashLogger.Handle(ex, false);
        }
    }

    [RelayCommand]
    private async Task ReadChannelAsync(AnalogChannelState ch)
    {
        try
        {
            // IsBusy stops a second read of the same channel while one is still waiting for a
            // reply.
            if (!ch.IsActive || ch.IsBusy || AutoReadEnabled) return;
            var conn = _currentConnection;
            if (conn == null) return;

            ch.IsBusy = true;
            try
            {
                var response = await Task.Run(() =>
                    conn.Serial.SendCommand($"GET:ANALOG#{ch.ChannelNumber}?"));

                // The board returns just the voltage number, e.g. "0.000"
                if (double.TryParse(response, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double voltage))
                {
                    ch.Voltage = voltage;
                    StatusText = $"A{ch.ChannelNumber} = {voltage:F3} V";
                }
                else
                {
                    StatusText = $"Read error: {response}";
                }
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
            }
            finally
            {
                // Cleared in finally, so that a failed read does not leave the channel stuck as
                // busy.
                ch.IsBusy = false;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
        }
    }

    [RelayCommand]
    private async Task ResetAsync()
    {
        try
        {
            var conn = _currentConnection;
            if (conn == null) return;

            // Auto-read is switched off before the reset, so that the scheduler job stops sending
            // reads around "*RST".
            if (AutoReadEnabled) AutoReadEnabled = false;

            try
            {
                await Task.Run(() => conn.Serial.SendCommand("*RST"));
                // NaN marks a channel as having no reading after the reset.
                foreach (var ch in Channels) ch.Voltage = double.NaN;
                StatusText = "Reset — all channels cleared";
            }
            catch (Exception ex)
            {
                StatusText = $"Error: {ex.Message}";
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Handle(ex, false);
        }
    }

    /// <summary>Resets all analog state for a board reset.</summary>
    internal void ResetForBoardReset()
    {
        // A running graph is stopped with the status "Reset" before auto-read is turned off.
        if (IsGraphRunning) StopGraph("Reset");
        if (AutoReadEnabled) AutoReadEnabled = false;
        foreach (var ch in Channels)
        {
            // Each change of IsEnabled here goes through the channel handler, which releases the
            // pin that this tab claimed.
            ch.IsEnabled = false;
            ch.Voltage = double.NaN;
            ch.CustomLabel = "";
            ch.FormulaExpression = "";
            ch.FormulaUnit = "";
        }
        ShowEnabledOnly = false;
        _graphHelper?.Clear();
        StatusText = "Reset";
        NotifyAllStates();
    }

    // ───── Auto-Read ─────

    [ObservableProperty] private string _selectedGraphMode = "Voltage";

    private void StartAutoRead()
    {
        // An empty command means no channel is active, so no job is registered; a later change to
        // IsEnabled registers it.
        var cmd = BuildAnalogReadCommand();
        if (string.IsNullOrEmpty(cmd))
        {
            StatusText = "Auto-read enabled — waiting for channels to be enabled";
            return;
        }
        StatusText = $"Auto-read: every {SelectedAutoReadInterval.Label}";
        // The job key is shared with PauseJob and UpdateInterval. Only the ALL command waits for
        // the reply's terminator.
        _scheduler?.RegisterJob("analog-autoread",
            cmd, SelectedAutoReadInterval.Milliseconds, 1000,
            OnAnalogAutoReadResponse, waitForTerminator: !cmd.Contains("MULTIPLE"));
    }

    private void StopAutoRead()
    {
        // The job is paused, not removed; StartAutoRead registers it again under the same key.
        _scheduler?.PauseJob("analog-autoread");
    }

    private string BuildAnalogReadCommand()
    {
        // If channels 0 to 5 exist and only 1 and 3 are active, the result is "GET:ANALOG:MULTIPLE
        // #1,3?". All six active gives "GET:ANALOG:ALL?", and none gives an empty string.
        var enabled = Channels.Where(c => c.IsActive).ToList();
        if (enabled.Count == 0) return "";
        if (enabled.Count == Channels.Count)
            return "GET:ANALOG:ALL?";
        return $"GET:ANALOG:MULTIPLE #{string.Join(",", enabled.Select(c => c.ChannelNumber))}?";
    }

    private void OnAnalogAutoReadResponse(string response)
    {
        // Error replies and replies with no 'A' channel token are dropped without a status change.
        if (response.StartsWith("[ERR]") || !response.Contains("A"))
            return;

        var values = ParseAllToDict(response);
        if (values.Count == 0) return;

        // Graph data is pushed straight to the helper, while the channel values and status go
        // through the WPF dispatcher; without a current application, the UI update is skipped.
        if (IsGraphRunning && _graphHelper is not null)
            _graphHelper.PushAutoReadData(values);

        System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            UpdateChannelValues(values);
            if (IsGraphRunning && _graphHelper is not null)
            {
                StatusText = $"Graph recording: {_graphChannelCount} ch @ {SelectedAutoReadInterval.Label} — {_graphHelper.TotalPoints} pts since {_graphHelper.CaptureStartTime:HH:mm:ss}";
            }
        });
    }

    /// <summary>Sends the correct analog read command for enabled channels and parses the response.</summary>
    private static Dictionary<int, double> ReadEnabledChannelsSync(BoardConnection conn, int[] enabledChannelNumbers, int totalChannelCount)
    {
        // ALL waits for the reply terminator and MULTIPLE is sent without one. An error reply or
        // one with no 'A' token yields an empty map.
        if (enabledChannelNumbers.Length == 0) return new();

        if (enabledChannelNumbers.Length == totalChannelCount)
        {
            // All channels → GET:ANALOG:ALL?
            var allResp = conn.Serial.SendCommand("GET:ANALOG:ALL?");
            if (!allResp.StartsWith("[ERR]") && allResp.Contains("A"))
                return ParseAllToDict(allResp);
        }
        else
        {
            // Subset → GET:ANALOG:MULTIPLE #0,1,2 (no pin prefix)
            var chList = string.Join(",", enabledChannelNumbers);
            var multiResp = conn.Serial.SendCommandNoTerminator(
                $"GET:ANALOG:MULTIPLE #{chList}?");
            if (!multiResp.StartsWith("[ERR]") && multiResp.Contains("A"))
                return ParseAllToDict(multiResp);
        }

        return new();
    }

    private static Dictionary<int, double> ParseAllToDict(string response)
    {
        var result = new Dictionary<int, double>();
        // "A0:1.234,A1:0.500" gives {0: 1.234, 1: 0.5}. Parts that are not exactly
        // "A<number>:<value>" are skipped, and a repeated channel keeps its last value.
        foreach (var part in response.Split(','))
        {
            var kv = part.Split(':');
            if (kv.Length == 2 && kv[0].StartsWith('A') &&
                int.TryParse(kv[0][1..], out int ch) &&
                double.TryParse(kv[1], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double v))
            {
                result[ch] = v;
            }
        }
        return result;
    }

    private void UpdateChannelValues(Dictionary<int, double> values)
    {
        foreach (var (chNum, voltage) in values)
        {
            var ch = Channels.FirstOrDefault(c => c.ChannelNumber == chNum);
            // Only active channels take a value, so a reply for a channel disabled in the meantime
            // is ignored.
            if (ch != null && ch.IsActive) ch.Voltage = voltage;
        }
    }
}
