/*
 * Drives the Digital I/O tab for one board connection. It builds a PinState for each digital pin
 * of the board, restores saved settings from the connection's DioState, and sends serial commands
 * to configure, write, read and reset pins. Enabling a pin claims it through the connection's
 * conflict service, and a refused claim switches the pin back off. Auto-read registers a recurring
 * "dio-autoread" job on the SerialScheduler; its replies are parsed into pin values and, while
 * recording, passed to the graph helper. Initialize must run before any command does work,
 * FlushToConnection writes a snapshot back to the connection, and Detach removes the claim-change
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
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

namespace SolviLia.ViewModels
{
    /// <summary>
    /// ViewModel for the Digital I/O tab.
    ///
    /// DIO state lives on BoardConnection — survives tab switches.
    /// The ViewModel reads/writes from BoardConnection.DioState on
    /// board change and tab refresh.
    ///
    /// State snapshot captures:
    /// - Pin configs (enabled, direction, values, custom labels)
    /// - Auto-read enabled and interval, show enabled only, channel selection
    /// - Graph collapsed state and buffer size
    /// - CSV separator
    ///
    /// Graph data is NOT persisted.
    /// </summary>
    public partial class DioViewModel : ObservableObject
    {
        private readonly BoardManager _boardManager = BoardManager.Instance;
        /// <summary>
        /// Starts as the shared PinConflictService.Instance so the constructor has an event to
        /// subscribe to; Initialize replaces it with the connection's own service and moves the
        /// handler across.
        /// </summary>
        private PinConflictService _conflicts = PinConflictService.Instance;
        private const string TabName = "Digital I/O";
        /// <summary>
        /// The constructor points this at GraphHelper, and SetGraphHelper can replace it. Graph
        /// commands, exports and HasGraphData all go through this field, not through the
        /// GraphHelper property.
        /// </summary>
        private DioGraphHelper? _graphHelper;
        private SerialScheduler? _scheduler;
        /// <summary>
        /// The number of channels chosen when recording started. The status lines keep showing it
        /// even if the channel selection changes during recording.
        /// </summary>
        private int _graphChannelCount;
        // The interval the last recording ran at, which the exports report.
        private AutoReadInterval? _graphInterval;
        /// <summary>
        /// Kept in a field so the same delegate instance can be removed again. A newly written
        /// lambda would not match the subscribed one, and the -= would leave the handler attached.
        /// </summary>
        private readonly Action<int, string?> _pinClaimChangedHandler;
        /// <summary>
        /// True while a bulk command is in progress. CanWriteAll and CanBulkConfig read it, and
        /// every bulk command returns at once while it is set, so two bulk commands never overlap.
        /// </summary>
        private bool _bulkOperationRunning;
        /// <summary>
        /// While true, the per-pin PropertyChanged handler skips claiming and releasing on
        /// IsEnabled changes. Code can then switch a pin off after a refused claim without
        /// releasing a pin that another tab owns.
        /// </summary>
        private bool _suppressConflictCheck;
        /// <summary>
        /// Null until Initialize runs; every command that talks to the board returns early while it
        /// is null.
        /// </summary>
        private BoardConnection? _currentConnection;

        /// <summary>
        /// Status line for the tab; nearly every command reports its outcome here instead of
        /// throwing.
        /// </summary>
        [ObservableProperty] private string _statusText = "Select a board to begin";
        [ObservableProperty] private bool _autoReadEnabled;
        [ObservableProperty] private bool _showEnabledOnly;
        [ObservableProperty] private bool _isGraphRunning;
        [ObservableProperty] private bool _isGraphCollapsed = true;
        [ObservableProperty] private bool _isChannelSelectorOpen;
        [ObservableProperty] private AutoReadInterval _selectedAutoReadInterval;
        [ObservableProperty] private CsvSeparatorOption _selectedCsvSeparator;

        public DioGraphHelper GraphHelper { get; } = new();
        public ObservableCollection<PinState> Pins { get; } = new();

        /// <summary>
        /// A computed property, so the toolkit raises no change for it. OnChannelSelectionChanged
        /// and RebuildPinList raise it by hand. With two channels ticked it reads "Channels (2)".
        /// </summary>
        public string ChannelSelectorLabel
            => $"Channels ({GraphChannelItems.Count(i => i.IsSelected)})";
        public ObservableCollection<GraphChannelItem> GraphChannelItems { get; } = new();

        // ── Derived state ───────────────────────────────────────────

        public bool IsGraphNotRunning => !IsGraphRunning;
        /// <summary>
        /// These computed properties get no automatic notifications. NotifyAllStates, the
        /// IsGraphRunning hook and the graph commands raise their changes by name.
        /// </summary>
        public bool HasGraphData => _graphHelper?.HasData ?? false;
        public bool CanExportGraph => !IsGraphRunning && HasGraphData;
        /// <summary>
        /// Reads the serial port's open state at each call. Nothing here raises a change for
        /// IsConnected itself; the Can* properties built on it are re-raised by NotifyAllStates.
        /// </summary>
        public bool IsConnected => _currentConnection?.Serial.IsOpen ?? false;
        public bool HasAnyActive => Pins.Any(p => p.IsActive);
        public bool HasAnyActiveOutput => Pins.Any(p => p.IsActive && p.IsOutput);
        public bool CanWriteAll => IsConnected && HasAnyActiveOutput && !_bulkOperationRunning;
        /// <summary>
        /// Manual reads are offered only while auto-read is off, and ReadPinAsync applies the same
        /// rule.
        /// </summary>
        public bool CanManualRead => IsConnected && !AutoReadEnabled;
        /// <summary>
        /// The interval is locked while recording, so the _graphInterval captured at start stays
        /// the one the samples were taken at.
        /// </summary>
        public bool CanChangeAutoReadInterval => IsConnected && !IsGraphRunning;
        public bool CanBulkConfig => IsConnected && HasAnyActive && !_bulkOperationRunning && !IsGraphRunning;
        /// <summary>
        /// HasAnyActive guards these two, because All over an empty sequence is true; with no
        /// active pin both are false.
        /// </summary>
        public bool AllActiveAreInput => HasAnyActive && Pins.Where(p => p.IsActive).All(p => !p.IsOutput);
        public bool AllActiveAreOutput => HasAnyActive && Pins.Where(p => p.IsActive).All(p => p.IsOutput);

        // ── Settings-backed dropdown options ────────────────────────

        public ObservableCollection<AutoReadInterval> AutoReadIntervals { get; } = new()
        {
            new("1 s", 1000),
            new("10 s", 10000),
            new("60 s", 60000),
        };

        /// <summary>
        /// Each option carries a display label, the separator character given to the CSV export,
        /// and the key string that CaptureDioState saves and RebuildPinList matches when restoring.
        /// </summary>
        public ObservableCollection<CsvSeparatorOption> CsvSeparatorOptions { get; } = new()
        {
            new("Tab", '\t', "tab"),
            new("Semicolon (;)", ';', "semicolon"),
            new("Comma (,)", ',', "comma"),
        };

        // ── Constructor ─────────────────────────────────────────────

        public DioViewModel()
        {
            // The backing fields are set directly so the generated change hooks do not run during
            // construction, before a scheduler exists.
            _selectedAutoReadInterval = AutoReadIntervals[0];
            _selectedCsvSeparator = CsvSeparatorOptions[0];
            _graphHelper = GraphHelper;

            // Claim changes are handled through the UI dispatcher with a blocking Invoke, so
            // RefreshConflictForPin reads Pins on the UI thread. When Application.Current is null,
            // the update is skipped.
            _pinClaimChangedHandler = (pin, newOwner) =>
            {
                Application.Current?.Dispatcher.Invoke(() =>
                    RefreshConflictForPin(pin, newOwner));
            };
            // Until Initialize runs, the handler listens on the shared singleton service.
            _conflicts.PinClaimChanged += _pinClaimChangedHandler;
        }

        /// <summary>
        /// The connection's conflict service holds this handler in its event. Without
        /// detaching, it keeps this ViewModel alive and keeps calling it.
        /// </summary>
        public void Detach()
        {
            // Removing a handler that is not subscribed is a no-op for C# events, so calling this
            // more than once does no harm.
            _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
        }
        /// <summary>
        /// The replacement helper is used only for recording, clearing, trace visibility and
        /// exports; the GraphHelper property keeps returning the first instance.
        /// </summary>
        public void SetGraphHelper(DioGraphHelper helper) => _graphHelper = helper;

        // ── Connection-driven initialization ────────────────────────

        public void Initialize(BoardConnection conn, SerialScheduler scheduler)
        {
            // Initialize may run again when the board changes. The scheduler and connection are
            // stored first, because RebuildPinList reads both.
            _scheduler = scheduler;
            _currentConnection = conn;
            // The handler comes off the previous service before the switch, so repeated calls
            // leave exactly one subscription and the old service's events stop reaching this
            // ViewModel.
            _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
            _conflicts = conn.Conflicts;
            _conflicts.PinClaimChanged += _pinClaimChangedHandler;
            // The rebuild has to follow the service switch, because it releases and re-claims pins
            // on _conflicts.
            RebuildPinList();
        }

        // ── Property change hooks ───────────────────────────────────

        partial void OnAutoReadEnabledChanged(bool value)
        {
            // Graph samples come from auto-read replies, so turning auto-read off stops a running
            // recording first and says why in the status line.
            if (!value && IsGraphRunning)
            {
                _graphHelper?.Stop();
                IsGraphRunning = false;
                StatusText = "Graph stopped — auto-read disabled";
            }
            // Turning auto-read on registers the job with the current pin set and interval.
            // Turning it off only pauses the job.
            if (value) StartAutoRead();
            else StopAutoRead();
            NotifyAllStates();
        }

        partial void OnShowEnabledOnlyChanged(bool value) => UpdatePinVisibility();

        /// <summary>
        /// IsGraphRunning feeds many computed properties, so every dependent is re-raised here;
        /// IsGraphNotRunning and CanChangeAutoReadInterval are also raised again inside
        /// NotifyAllStates.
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
        /// The scheduler is changed only while auto-read is on. Otherwise the next StartAutoRead
        /// picks up the selected interval when it registers the job.
        /// </summary>
        partial void OnSelectedAutoReadIntervalChanged(AutoReadInterval value)
        {
            if (AutoReadEnabled)
                _scheduler?.UpdateInterval("dio-autoread", value.Milliseconds);
        }

        // ── Visibility + state helpers ──────────────────────────────

        private void UpdatePinVisibility()
        {
            // With ShowEnabledOnly off, every pin is visible. With it on, only enabled pins are,
            // so a disabled reserved pin is hidden too.
            foreach (var p in Pins)
                p.IsVisible = !ShowEnabledOnly || p.IsEnabled;
        }

        /// <summary>
        /// Re-raises every computed property that depends on pin activity, direction, bulk state or
        /// recording. Call it after any change to those inputs so the buttons' enabled states
        /// refresh.
        /// </summary>
        private void NotifyAllStates()
        {
            OnPropertyChanged(nameof(HasAnyActive));
            OnPropertyChanged(nameof(HasAnyActiveOutput));
            OnPropertyChanged(nameof(CanWriteAll));
            OnPropertyChanged(nameof(CanManualRead));
            OnPropertyChanged(nameof(CanBulkConfig));
            OnPropertyChanged(nameof(AllActiveAreInput));
            OnPropertyChanged(nameof(AllActiveAreOutput));
            OnPropertyChanged(nameof(IsGraphNotRunning));
            OnPropertyChanged(nameof(CanChangeAutoReadInterval));
        }

        // ── Pin list ─────────────────────────────────────────────────

        private void RebuildPinList()
        {
            // Every claim this tab holds is dropped first; the re-claim loop below takes back the
            // pins that stay enabled.
            _conflicts.ReleaseAll(TabName);
            var conn = _currentConnection;

            // Old PinState objects still carry their handlers but leave the list, so later changes
            // to them affect nothing shown.
            Pins.Clear();
            // The job is paused directly because setting AutoReadEnabled to false runs its hook
            // only when the value was true.
            StopAutoRead();
            AutoReadEnabled = false;
            ShowEnabledOnly = false;  // Start unchecked; restored from saved state

            // Without a connection, the pin list and channel list stay empty and only the status
            // and label are updated.
            if (conn == null)
            {
                StatusText = "No board connected";
                GraphChannelItems.Clear();
                OnPropertyChanged(nameof(ChannelSelectorLabel));
                return;
            }

            // Null when the connection has no saved snapshot yet; every pin then keeps its
            // PinState defaults.
            var saved = conn.DioState;

            foreach (var pinNum in conn.Board.DigitalPins)
            {
                // Reserved and PWM flags come from the board definition for each pin number.
                var ps = new PinState(pinNum,
                    isReserved: conn.Board.IsReservedPin(pinNum),
                    isPwm: conn.Board.IsPwmPin(pinNum));

                if (saved != null)
                {
                    // Snapshots are matched by pin number, so a snapshot entry with no matching
                    // board pin is ignored and a pin with no entry keeps its defaults.
                    var snap = saved.Pins.FirstOrDefault(s => s.PinNumber == pinNum);
                    if (snap is not null)
                    {
                        // These values are restored before the PropertyChanged handler is
                        // attached, so restoring IsEnabled claims nothing; claiming happens in the
                        // loop after all pins exist.
                        ps.IsEnabled = snap.IsEnabled;
                        ps.IsOutput = snap.IsOutput;
                        ps.Value = snap.Value;
                        ps.CustomLabel = snap.CustomLabel;
                    }
                }

                // Changes to IsEnabled, IsOutput or IsActive refresh the derived properties.
                // Changes to IsEnabled also handle claims, visibility, graph channels and the
                // auto-read command.
                ps.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(ps.IsEnabled)
                        || e.PropertyName == nameof(ps.IsOutput)
                        || e.PropertyName == nameof(ps.IsActive))
                    {
                        // Claim logic runs only for user-driven enable changes. Nested or
                        // restoring changes come in with the suppress flag set.
                        if (e.PropertyName == nameof(ps.IsEnabled) && !_suppressConflictCheck)
                        {
                            if (ps.IsEnabled)
                            {
                                // Pin toggled ON: try to claim
                                if (!_conflicts.TryClaim(ps.PinNumber, TabName))
                                {
                                    // Switching the pin back off raises this handler again inside
                                    // this call. The suppress flag makes that nested call skip the
                                    // release but still refresh states, visibility and channels.
                                    _suppressConflictCheck = true;
                                    ps.IsEnabled = false;
                                    _suppressConflictCheck = false;
                                    // The owner name comes from the conflict service; when it has
                                    // none, the message uses a generic phrase.
                                    var owner = _conflicts.GetOwner(ps.PinNumber) ?? "another tab";
                                    ps.HasConflict = true;
                                    ps.ConflictMessage = $"⚠ Pin {ps.PinLabel} is in use by {owner}";
                                    // The nested call has already refreshed everything for the
                                    // reverted pin, so the rest of this handler is skipped.
                                    return;
                                }
                                else
                                {
                                    // A successful claim clears any warning left from an earlier
                                    // refused attempt.
                                    ps.HasConflict = false;
                                    ps.ConflictMessage = "";
                                }
                            }
                            else
                            {
                                // Pin toggled OFF: release
                                _conflicts.Release(ps.PinNumber, TabName);
                                // Releasing also clears the warning, since a switched-off pin no
                                // longer competes for the claim.
                                ps.HasConflict = false;
                                ps.ConflictMessage = "";
                            }
                        }
                        // Runs for direction and activity changes too, so the Write All and
                        // bulk-config buttons follow each pin edit.
                        NotifyAllStates();
                        if (e.PropertyName == nameof(ps.IsEnabled))
                        {
                            // The current channel selection is passed to the rebuild, so ticks on
                            // pins that stay enabled survive; a newly enabled pin starts unticked.
                            UpdatePinVisibility();
                            RebuildGraphChannelItems(GetSelectedPinNumbers());
                            // Only start/stop auto-read if user enabled it.
                            // Do NOT auto-enable when pins are enabled.
                            if (AutoReadEnabled)
                            {
                                // The read command depends on which pins are active, so it is
                                // rebuilt. With no active pin the job is paused, and otherwise
                                // StartAutoRead registers the job again with the new pin list.
                                var cmd = BuildDioReadCommand();
                                if (string.IsNullOrEmpty(cmd))
                                    _scheduler?.PauseJob("dio-autoread");
                                else
                                    StartAutoRead();
                            }
                        }
                    }
                };
                // Pins keep the board's DigitalPins order, which CaptureDioState,
                // BuildDioReadCommand and the graph channel list all follow.
                Pins.Add(ps);
            }

            // Re-claim saved pins that were previously tracked by this tab
            _suppressConflictCheck = true;

            // Reserved pins are never claimed, even if a snapshot marked them enabled.
            foreach (var p in Pins.Where(p => p.IsEnabled && !p.IsReserved))
            {
                // The suppress flag is set across this loop, so switching a pin off after a
                // refused claim does not release the other tab's claim.
                if (!_conflicts.TryClaim(p.PinNumber, TabName))
                {
                    p.IsEnabled = false;
                    var owner = _conflicts.GetOwner(p.PinNumber) ?? "another panel";
                    p.HasConflict = true;
                    p.ConflictMessage = $"⚠ Pin {p.PinLabel} is in use by {owner}";
                }
            }

            // From here on, IsEnabled changes again go through normal claiming.
            _suppressConflictCheck = false;

            if (saved != null)
            {
                // Set after the pins exist, so its hook applies visibility to the full list.
                ShowEnabledOnly = saved.ShowEnabledOnly;
                IsGraphCollapsed = saved.GraphCollapsed;

                // Re-resolve selected objects from the option collections
                SelectedAutoReadInterval = AutoReadIntervals
                    .FirstOrDefault(i => i.Milliseconds == saved.AutoReadIntervalMs)
                    ?? AutoReadIntervals[0];
                // Like the interval above, the saved key is matched back to an instance from its
                // own collection so the dropdown binds to a member it contains; an unknown value
                // falls back to the first option.
                SelectedCsvSeparator = CsvSeparatorOptions
                    .FirstOrDefault(o => o.ConfigKey == saved.CsvSeparator)
                    ?? CsvSeparatorOptions[0];

                // Set after the interval and pins are restored, so the hook's StartAutoRead uses
                // the restored interval and the restored active pins.
                if (saved.AutoReadEnabled) AutoReadEnabled = true;
                // Saved channel numbers become ticks only for pins that are now enabled and not
                // reserved; others are dropped, because no item exists for them.
                RebuildGraphChannelItems(saved.GraphChannels);
            }
            else
            {
                // Without saved state, every enabled pin is listed and none is ticked.
                RebuildGraphChannelItems();
            }
            // Lazy DIO init: configure saved output pins only on first display
            if (conn.NeedsInitialDioConfig)
            {
                // The flag is cleared before the call, so a later rebuild does not configure the
                // pins again. The call is not awaited: the status set below is shown first and
                // then replaced by progress messages.
                conn.NeedsInitialDioConfig = false;
                ApplySavedConfigToBoardAsync(conn);
            }

            StatusText = $"{conn.Board.DisplayName} — {Pins.Count} digital pins";
            UpdatePinVisibility();
            NotifyAllStates();
        }

        /// <summary>
        /// Only clears warnings. A claim by another owner leaves the pin's display as it is, and a
        /// pin number not in the list is ignored.
        /// </summary>
        private void RefreshConflictForPin(int pinNumber, string? newOwner)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if (pin is null) return;

            // A null owner means the pin was freed; either that or a claim by this tab ends the
            // conflict shown on the pin.
            if (newOwner == null || newOwner == TabName)
            {
                if (pin.HasConflict) { pin.HasConflict = false; pin.ConflictMessage = ""; }
            }
            // No else — conflict display only set by our own action
        }

        // ── State persistence on BoardConnection ────────────────────

        /// <summary>
        /// Captures the full DIO state for writing to BoardConnection.
        /// </summary>
        public DioPanelState CaptureDioState()
        {
            // One snapshot per pin, reserved pins included. The buffer size written is always
            // 50000, the same value StartGraph gives the graph helper.
            return new DioPanelState
            {
                Pins = Pins.Select(p => new DioPanelState.PinSnapshot(
                    p.PinNumber, p.IsEnabled, p.IsOutput, p.Value, p.CustomLabel)).ToList(),
                AutoReadEnabled = AutoReadEnabled,
                AutoReadIntervalMs = SelectedAutoReadInterval.Milliseconds,
                ShowEnabledOnly = ShowEnabledOnly,
                GraphChannels = GetSelectedPinNumbers(),
                GraphBufferSize = 50000,
                GraphCollapsed = IsGraphCollapsed,
                CsvSeparator = SelectedCsvSeparator.ConfigKey,
            };
        }

        /// <summary>
        /// Flush current UI state to BoardConnection.
        /// </summary>
        public void FlushToConnection()
        {
            // Without a connection there is nowhere to write the snapshot, and the call does
            // nothing.
            if (_currentConnection is not null)
                _currentConnection.DioState = CaptureDioState();
        }

        /// <summary>
        /// Lists only enabled, non-reserved pins. A null selection means nothing is ticked. The cap
        /// on selectable items is reapplied at the end.
        /// </summary>
        private void RebuildGraphChannelItems(List<int>? selectedPins = null)
        {
            GraphChannelItems.Clear();
            foreach (var p in Pins.Where(p => !p.IsReserved && p.IsEnabled))
            {
                bool sel = selectedPins?.Contains(p.PinNumber) ?? false;
                GraphChannelItems.Add(new GraphChannelItem(p, this, sel));
            }
            // Recomputes selectability and the label for the new items.
            OnChannelSelectionChanged();
        }

        /// <summary>
        /// Allows at most six ticked channels. With six ticked, every unticked item becomes
        /// unselectable, and unticking one makes them all selectable again.
        /// </summary>
        public void OnChannelSelectionChanged()
        {
            int selCount = GraphChannelItems.Count(i => i.IsSelected);
            foreach (var item in GraphChannelItems)
                item.IsSelectable = item.IsSelected || selCount < 6;
            OnPropertyChanged(nameof(ChannelSelectorLabel));
        }

        /// <summary>
        /// Pin numbers of ticked channels, in channel-list order.
        /// </summary>
        private List<int> GetSelectedPinNumbers() =>
            GraphChannelItems.Where(i => i.IsSelected).Select(i => i.Pin.PinNumber).ToList();

        // ── Graph control (commands) ─────────────────────────────

        [RelayCommand]
        private void ToggleGraph()
        {
            // One command starts or stops recording, depending on the current state.
            if (IsGraphRunning) StopGraph();
            else StartGraph();
        }

        [RelayCommand]
        private void ToggleGraphCollapse() { IsGraphCollapsed = !IsGraphCollapsed; }

        [RelayCommand]
        private void ToggleChannelSelector() { IsChannelSelectorOpen = !IsChannelSelectorOpen; }

        /// <summary>
        /// Clearing while recording leaves the status line to the recording updates, and the export
        /// flags stay false until recording stops.
        /// </summary>
        [RelayCommand]
        private void ClearGraph()
        {
            _graphHelper?.Clear();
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
            // Needs recorded data and a live connection; otherwise the command does nothing, not
            // even open a dialog.
            var conn = _currentConnection;
            if (_graphHelper is null || !_graphHelper.HasData || conn is null) return;
            var b = conn.Board;
            var sfd = new SaveFileDialog
            {
                Title = "Export Graph Data",
                Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                DefaultExt = ".csv",
                FileName = $"DIO_Graph_{DateTime.Now:yyyyMMdd_HHmmss}.csv",
            };
            // A cancelled dialog returns without changing the status.
            if (sfd.ShowDialog() != true) return;
            try
            {
                // The reported interval is _graphInterval from the last StartGraph, not the
                // current selection. Board and port details are read at export time from the
                // connection.
                _graphHelper.ExportToCsv(sfd.FileName, b.DisplayName, b.Id,
                    conn.Serial.PortName, conn.FirmwareVersion,
                    _graphHelper.CaptureStartTime, _graphHelper.CaptureEndTime,
                    _graphInterval!.Milliseconds, SelectedCsvSeparator.Separator);
                // Only the file name, not the full path, is shown in the status.
                StatusText = $"Exported — {Path.GetFileName(sfd.FileName)}";
            }
            catch (Exception ex) { StatusText = $"Export failed: {ex.Message}"; }
        }

        [RelayCommand]
        private void ExportPdf()
        {
            // Same preconditions as the CSV export: data must exist and a connection must be set.
            var conn = _currentConnection;
            if (_graphHelper is null || !_graphHelper.HasData || conn is null) return;
            // Spaces and slashes are removed from the board name for the file name, so "Nano /
            // Every" becomes "NanoEvery".
            var boardName = conn.Board.DisplayName.Replace(" ", "").Replace("/", "");
            var sfd = new SaveFileDialog
            {
                Title = "Export Graph as PDF",
                Filter = "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*",
                DefaultExt = ".pdf",
                FileName = $"DIO_Graph_{boardName}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf",
            };
            if (sfd.ShowDialog() != true) return;
            try
            {
                // The graph is rendered to a 1600×600 image as bytes; an empty array is treated as
                // a rendering failure and no file is written.
                var graphImage = _graphHelper.RenderToBitmap(1600, 600);
                if (graphImage.Length == 0) { StatusText = "PDF export failed: could not render graph image"; return; }
                // One line per ticked channel: the pin label, the custom label in parentheses when
                // it is set, then OUT or IN taken from the channel item.
                var channelLines = GraphChannelItems.Where(i => i.IsSelected)
                    .Select(i => (string.IsNullOrEmpty(i.Pin.CustomLabel)
                        ? i.Pin.PinLabel : $"{i.Pin.PinLabel} ({i.Pin.CustomLabel})") +
                        $" [{(i.IsOutput ? "OUT" : "IN")}]").ToList();
                // Report values are copied into locals before the document is built, so the layout
                // lambdas read fixed values.
                var boardType = conn.Board.Id;
                var comPort = conn.Serial.PortName;
                var firmware = conn.FirmwareVersion;
                var start = _graphHelper.CaptureStartTime;
                var end = _graphHelper.CaptureEndTime;
                // Duration in seconds from the helper's capture times, printed to one decimal
                // place.
                var durationSec = (end - start).TotalSeconds;
                var totalSamples = _graphHelper.TotalPoints;
                var intervalLabel = _graphInterval!.Label;
                var generatedAt = DateTime.Now;
                // A single A4 landscape page: a title, capture details, the channel list, the
                // graph image and a footer. GeneratePdf writes it to the chosen path, and any
                // failure lands in the catch.
                Document.Create(container => container.Page(page =>
                {
                    page.Size(PageSizes.A4.Landscape()); page.Margin(1.5f, Unit.Centimetre);
                    page.DefaultTextStyle(x => x.FontSize(10).FontFamily("Arial"));
                    page.Content().Column(col =>
                    {
                        col.Item().Text("SolviLia — DIO Graph Report").FontSize(16).Bold();
                        col.Item().PaddingTop(4).Text($"Board: {conn.Board.DisplayName} ({boardType}) — {comPort} — FW: {firmware}");
                        col.Item().PaddingTop(2).Text($"Capture Start: {start:yyyy-MM-dd HH:mm:ss.fff}");
                        col.Item().Text($"Capture End:   {end:yyyy-MM-dd HH:mm:ss.fff}");
                        col.Item().Text($"Duration: {durationSec:F1}s — Interval: {intervalLabel} — Total Samples: {totalSamples}");
                        col.Item().Text($"Channels ({channelLines.Count}): {string.Join(", ", channelLines)}");
                        // FitArea scales the image to fit the remaining page space.
                        col.Item().PaddingTop(8).Image(graphImage).FitArea();
                        col.Item().PaddingTop(6).Text($"Generated by SolviLia — {generatedAt:yyyy-MM-dd HH:mm:ss}").FontSize(9).FontColor(Colors.Grey.Medium);
                    });
                }))
                .GeneratePdf(sfd.FileName);
                // The status reports success only after GeneratePdf returns.
                StatusText = $"PDF exported — {Path.GetFileName(sfd.FileName)}";
            }
            catch (Exception ex) { StatusText = $"PDF export failed: {ex.Message}"; }
        }

        /// <summary>
        /// Passes a channel's show or hide choice to the active graph helper; with no helper it
        /// does nothing.
        /// </summary>
        public void SetGraphTraceVisibility(int pinNumber, bool visible)
            => _graphHelper?.SetTraceVisibility(pinNumber, visible);

        /// <summary>
        /// At least one channel must be ticked; otherwise the status explains this and nothing
        /// starts.
        /// </summary>
        private void StartGraph()
        {
            var selectedPins = GetSelectedPinNumbers();
            if (selectedPins.Count == 0)
            {
                StatusText = "Select at least one channel to start graph";
                return;
            }

            // The helper gets the ticked pin numbers and a copy of the full pin list.
            _graphHelper?.SetChannels(selectedPins, Pins.ToList());
            // Set buffer before Start() so it takes effect
            _graphHelper?.SetBufferSize(50000);
            // Recording starts on the helper before IsGraphRunning is set, so the auto-read
            // replies that follow are accepted.
            _graphHelper?.Start();
            // The channel count and interval are frozen here. The status lines and exports use
            // these values even if the selection changes afterwards.
            _graphChannelCount = selectedPins.Count;
            _graphInterval = SelectedAutoReadInterval;
            // If auto-read was off, turning it on makes its hook call StartAutoRead. If it was
            // already on, StartAutoRead is called directly so the job is registered again with the
            // current pins.
            IsGraphRunning = true;

            // Auto-enable auto-read when monitoring starts
            if (!AutoReadEnabled)
                AutoReadEnabled = true;
            else
                StartAutoRead();

            // The start time shown is local wall-clock time, formatted as hours, minutes and
            // seconds.
            StatusText = $"Graph recording: {_graphChannelCount} ch @ {SelectedAutoReadInterval.Label} — started {DateTime.Now:HH:mm:ss}";
        }

        /// <summary>
        /// A caller can pass its own status message; otherwise the status reports the point count
        /// and duration.
        /// </summary>
        private void StopGraph(string? message = null)
        {
            _graphHelper?.Stop();
            IsGraphRunning = false;
            var pts = _graphHelper?.TotalPoints ?? 0;
            // Duration comes from the helper's capture start and end, for example 12.34 s shown as
            // "12.3s".
            var dur = _graphHelper is not null ? (_graphHelper.CaptureEndTime - _graphHelper.CaptureStartTime).TotalSeconds : 0;
            StatusText = message ?? $"Graph stopped — {pts} pts ({dur:F1}s)";
            // Raised here because stopping is what makes existing data exportable.
            OnPropertyChanged(nameof(HasGraphData));
            OnPropertyChanged(nameof(CanExportGraph));
        }

        /// <summary>
        /// Lazy init: on FIRST refresh of a board tab, apply saved pin config to board hardware.
        /// </summary>
        private async Task ApplySavedConfigToBoardAsync(BoardConnection conn)
        {
            // Only enabled output pins that are not reserved are sent to the board; inputs and
            // disabled pins get no command.
            var saved = conn.DioState;
            var outputPins = saved?.Pins
                .Where(p => p.IsEnabled && p.IsOutput && !conn.Board.IsReservedPin(p.PinNumber))
                .ToList();

            // With no snapshot or no matching pins, nothing is sent and the status is left as it
            // is.
            if (outputPins is null || outputPins.Count == 0) return;

            var total = outputPins.Count;
            var idx = 0;
            var failed = 0;

            // Serial calls run on a thread pool thread, one pin after another; each status update
            // is sent back to the UI dispatcher.
            await Task.Run(() =>
            {
                foreach (var p in outputPins)
                {
                    // Each iteration copies the counter into a local, so the dispatched message
                    // shows that pin's position, for example "(2/5)".
                    var current = ++idx;
                    Application.Current?.Dispatcher.Invoke(() =>
                        StatusText = $"Configuring DIO pins... ({current}/{total})");
                    try
                    {
                        // A failure on one pin does not stop the remaining pins. An [ERR] reply or
                        // none at all (timeout) counts the pin as failed.
                        var resp = conn.Serial.SendCommand($"CONF:DIG:OUTPUT#{p.PinNumber}", 1000);
                        if (resp.StartsWith("[ERR]") || resp.Length == 0) failed++;
                    }
                    catch { }
                }
            });

            // The final status shows either full success or the number of failed pins out of the
            // total, for example "failed on 1/4 pins".
            Application.Current?.Dispatcher.Invoke(() => StatusText = failed == 0
                ? "DIO pins configured from saved config"
                : $"DIO pin config failed on {failed}/{total} pins");
        }

        // ── Per-pin commands ─────────────────────────────────────

        [RelayCommand]
        private async Task ConfigurePinAsync(PinState pin)
        {
            // Direction changes are refused while recording, for inactive pins, and while the pin
            // is busy with another command.
            if (!pin.IsActive || pin.IsBusy || IsGraphRunning) return;
            var conn = _currentConnection;
            if (conn == null) return;

            // IsBusy blocks repeated clicks on the same pin until the finally block clears it.
            pin.IsBusy = true;
            try
            {
                bool newOut = !pin.IsOutput;
                // The command flips the current direction; an output pin is sent the INPUT form
                // and the other way round.
                var cmd = newOut ? $"CONF:DIG:OUTPUT#{pin.PinNumber}" : $"CONF:DIG:INPUT#{pin.PinNumber}";
                var resp = await Task.Run(() => conn.Serial.SendCommand(cmd, 1000));
                // Any reply not starting with [ERR] counts as success. The local direction then
                // changes and the value resets to LOW.
                if (!resp.StartsWith("[ERR]"))
                {
                    pin.IsOutput = newOut;
                    pin.Value = false;
                    StatusText = $"D{pin.PinNumber} → {pin.DirectionText}";
                }
                else StatusText = $"Error: {resp}";
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { pin.IsBusy = false; }
        }

        [RelayCommand]
        private async Task WritePinAsync(PinState pin)
        {
            // Writes only to active output pins that are not busy with another command.
            if (!pin.IsActive || !pin.IsOutput || pin.IsBusy) return;
            var conn = _currentConnection;
            if (conn == null) return;
            pin.IsBusy = true;
            try
            {
                // Toggles the current value, so a LOW pin is sent a 1 and becomes HIGH once the
                // reply is accepted.
                bool newVal = !pin.Value;
                var resp = await Task.Run(() =>
                    conn.Serial.SendCommand($"SET:DIG#{pin.PinNumber} {(newVal ? 1 : 0)}", 1000));
                if (!resp.StartsWith("[ERR]"))
                {
                    pin.Value = newVal;
                    StatusText = $"D{pin.PinNumber} = {(newVal ? "HIGH" : "LOW")}";
                    // While recording, a write to a ticked channel is added to the graph at once,
                    // without waiting for the next auto-read sample.
                    var sel = GraphChannelItems.Any(i => i.IsSelected && i.Pin.PinNumber == pin.PinNumber);
                    if (IsGraphRunning && _graphHelper is not null && sel)
                        _graphHelper.PushSinglePinChange(pin.PinNumber, newVal);
                }
                else StatusText = $"Error: {resp}";
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { pin.IsBusy = false; }
        }

        [RelayCommand]
        private async Task ReadPinAsync(PinState pin)
        {
            // Manual reads are refused while auto-read is on, the same rule CanManualRead shows.
            if (!pin.IsActive || pin.IsBusy || AutoReadEnabled) return;
            var conn = _currentConnection;
            if (conn == null) return;
            pin.IsBusy = true;
            try
            {
                var response = await Task.Run(() =>
                    conn.Serial.SendCommand($"GET:DIG#{pin.PinNumber}?", 1000));
                // Only an exact "0" or "1" reply is accepted; anything else, [ERR] replies
                // included, is shown as a read error.
                if (response == "0" || response == "1")
                {
                    pin.Value = response == "1";
                    StatusText = $"D{pin.PinNumber} = {(pin.Value ? "HIGH" : "LOW")}";
                }
                else StatusText = $"Read error: {response}";
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { pin.IsBusy = false; }
        }

        // ── Bulk commands ────────────────────────────────────────

        [RelayCommand]
        private async Task ConfigureAllInputAsync()
        {
            // Refused while another bulk command runs or while recording.
            var conn = _currentConnection;
            if (conn == null || _bulkOperationRunning || IsGraphRunning) return;
            // Auto-read is turned off first, which pauses its job before the bulk commands are
            // sent.
            if (AutoReadEnabled) AutoReadEnabled = false;
            _bulkOperationRunning = true;
            NotifyAllStates();
            // The targets are copied to a list, so pins that change during the await do not alter
            // the set sent.
            var targets = Pins.Where(p => p.IsActive).ToList();
            // Local direction and value change before any command is sent, so the view shows the
            // new state at once.
            foreach (var p in targets) { p.IsOutput = false; p.Value = false; }
            StatusText = $"Configuring {targets.Count} pins as INPUT...";
            NotifyAllStates();
            try
            {
                // One configuration command per pin, sent in order on a thread pool thread.
                await Task.Run(() =>
                {
                    foreach (var p in targets)
                        conn.Serial.SendCommand($"CONF:DIG:INPUT#{p.PinNumber}", 1000);
                });
                StatusText = $"{targets.Count} pins → INPUT";
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { _bulkOperationRunning = false; NotifyAllStates(); }
        }

        [RelayCommand]
        private async Task ConfigureAllOutputAsync()
        {
            // Same sequence as the all-input command, with OUTPUT as the direction.
            var conn = _currentConnection;
            if (conn == null || _bulkOperationRunning || IsGraphRunning) return;
            if (AutoReadEnabled) AutoReadEnabled = false;
            _bulkOperationRunning = true;
            NotifyAllStates();
            // Active pins are copied to a list and then set to output LOW locally before the
            // commands go out.
            var targets = Pins.Where(p => p.IsActive).ToList();
            foreach (var p in targets) { p.IsOutput = true; p.Value = false; }
            StatusText = $"Configuring {targets.Count} pins as OUTPUT...";
            NotifyAllStates();
            try
            {
                await Task.Run(() =>
                {
                    foreach (var p in targets)
                        conn.Serial.SendCommand($"CONF:DIG:OUTPUT#{p.PinNumber}", 1000);
                });
                StatusText = $"{targets.Count} pins → OUTPUT";
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { _bulkOperationRunning = false; NotifyAllStates(); }
        }

        [RelayCommand]
        private async Task SetAllHighAsync()
        {
            var conn = _currentConnection;
            // Needs at least one active output pin; unlike the direction commands, this one runs
            // while recording.
            if (conn == null || !HasAnyActiveOutput || _bulkOperationRunning) return;
            _bulkOperationRunning = true;
            NotifyAllStates();
            var targets = Pins.Where(p => p.IsActive && p.IsOutput).ToList();
            // Values are set locally before the commands are sent.
            foreach (var p in targets) p.Value = true;
            StatusText = $"Setting {targets.Count} outputs HIGH...";
            try
            {
                await Task.Run(() =>
                {
                    foreach (var p in targets)
                        conn.Serial.SendCommand($"SET:DIG#{p.PinNumber} 1", 1000);
                });
                StatusText = $"{targets.Count} outputs → HIGH";
                // Graph: push data point for each graphed pin set to HIGH
                if (IsGraphRunning && _graphHelper is not null)
                {
                    // The ticked pin numbers go into a set, so each target is checked with one
                    // lookup.
                    var graphedPins = new HashSet<int>(
                        GraphChannelItems.Where(i => i.IsSelected).Select(i => i.Pin.PinNumber));
                    foreach (var p in targets)
                        if (graphedPins.Contains(p.PinNumber))
                            _graphHelper.PushSinglePinChange(p.PinNumber, true);
                }
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { _bulkOperationRunning = false; NotifyAllStates(); }
        }

        [RelayCommand]
        private async Task SetAllLowAsync()
        {
            var conn = _currentConnection;
            // Mirrors SetAllHighAsync, sending 0 to every active output pin.
            if (conn == null || !HasAnyActiveOutput || _bulkOperationRunning) return;
            _bulkOperationRunning = true;
            NotifyAllStates();
            var targets = Pins.Where(p => p.IsActive && p.IsOutput).ToList();
            foreach (var p in targets) p.Value = false;
            StatusText = $"Setting {targets.Count} outputs LOW...";
            try
            {
                await Task.Run(() =>
                {
                    foreach (var p in targets)
                        conn.Serial.SendCommand($"SET:DIG#{p.PinNumber} 0", 1000);
                });
                // Graph points for ticked channels are added only after every command has been
                // sent.
                StatusText = $"{targets.Count} outputs → LOW";
                if (IsGraphRunning && _graphHelper is not null)
                {
                    var graphedPins = new HashSet<int>(
                        GraphChannelItems.Where(i => i.IsSelected).Select(i => i.Pin.PinNumber));
                    foreach (var p in targets)
                        if (graphedPins.Contains(p.PinNumber))
                            _graphHelper.PushSinglePinChange(p.PinNumber, false);
                }
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { _bulkOperationRunning = false; NotifyAllStates(); }
        }

        [RelayCommand]
        private async Task ResetAsync()
        {
            // Allowed while recording, unlike the bulk direction commands.
            var conn = _currentConnection;
            if (conn == null || _bulkOperationRunning) return;
            if (AutoReadEnabled) AutoReadEnabled = false;
            _bulkOperationRunning = true;
            NotifyAllStates();
            // Non-reserved pins become input LOW locally, and then one *RST command is sent to the
            // board.
            foreach (var p in Pins.Where(p => !p.IsReserved))
            { p.IsOutput = false; p.Value = false; }
            try
            {
                await Task.Run(() => conn.Serial.SendCommand("*RST", 1000));
                StatusText = "Reset — all pins INPUT LOW";
            }
            catch (Exception ex) { StatusText = $"Error: {ex.Message}"; }
            finally { _bulkOperationRunning = false; NotifyAllStates(); }
        }

        /// <summary>
        /// Wipes DIO pin state (configurations and output values) and the
        /// graph buffer without sending any serial command, keeping the
        /// client's remembered state in sync after the board itself has reset.
        /// </summary>
        internal void ResetForBoardReset()
        {
            // Recording stops with the plain status "Reset", then auto-read is turned off so its
            // job is paused.
            if (IsGraphRunning) StopGraph("Reset");
            if (AutoReadEnabled) AutoReadEnabled = false;

            // The flag stays set while pins are wiped, so the Can* properties refreshed by each
            // pin's handler show bulk commands as unavailable.
            _bulkOperationRunning = true;
            foreach (var p in Pins.Where(pin => !pin.IsReserved))
            {
                // Each switch-off goes through the pin's handler, which releases the claim and
                // rebuilds the graph channel list.
                p.IsEnabled = false;
                p.IsOutput = false;
                p.Value = false;
                p.CustomLabel = "";
                p.HasConflict = false;
                p.ConflictMessage = "";
            }
            _bulkOperationRunning = false;

            // Custom labels and enabled flags are cleared along with the filter, so a later
            // FlushToConnection saves the wiped state.
            ShowEnabledOnly = false;
            // Clears the recorded data after recording has stopped, so the exports have nothing to
            // write.
            _graphHelper?.Clear();

            StatusText = "Reset";
            NotifyAllStates();
        }

        // ── Auto-read (SerialScheduler) ──────────────────────────

        private void StartAutoRead()
        {
            // With no active pin there is nothing to read. Auto-read stays enabled, and the first
            // pin enabled later registers the job through the pin handler.
            var command = BuildDioReadCommand();
            if (string.IsNullOrEmpty(command))
            {
                StatusText = "Auto-read enabled — waiting for pins to be enabled";
                return;
            }

            StatusText = $"Auto-read: every {SelectedAutoReadInterval.Label}";

            // Registers or re-registers the job with the current interval and a 1000 value, the
            // same second argument the direct SendCommand calls use. The MULTIPLE form is
            // registered with waitForTerminator false.
            _scheduler?.RegisterJob("dio-autoread",
                command,
                SelectedAutoReadInterval.Milliseconds,
                1000,
                OnDioAutoReadResponse,
                waitForTerminator: !command.Contains("MULTIPLE"));
        }

        /// <summary>
        /// Pausing keeps the job name, so PauseJob and UpdateInterval can still refer to
        /// "dio-autoread".
        /// </summary>
        private void StopAutoRead() => _scheduler?.PauseJob("dio-autoread");

        /// <summary>
        /// Builds the read for the active pins; an empty string means no pin is active.
        /// </summary>
        private string BuildDioReadCommand()
        {
            var enabled = Pins.Where(p => p.IsActive).ToList();
            if (enabled.Count == 0) return "";
            // Reserved pins are left out of the count. If every non-reserved pin is active, the
            // ALL form is used; active pins 2, 5 and 7 give "GET:DIG:MULTIPLE #2,5,7?".
            int userPinCount = Pins.Count(p => !p.IsReserved);
            if (enabled.Count == userPinCount) return "GET:DIG:ALL?";
            return "GET:DIG:MULTIPLE #" + string.Join(",", enabled.Select(p => p.PinNumber)) + "?";
        }

        private void OnDioAutoReadResponse(string response)
        {
            // Error replies and replies without any "D" are dropped without a status change.
            if (response.StartsWith("[ERR]") || !response.Contains("D")) return;
            var values = ParseAllToDict(response);
            // The graph is fed on the calling thread. The pin values and status are then updated
            // on the UI thread with BeginInvoke, without waiting.
            if (IsGraphRunning && _graphHelper is not null)
                _graphHelper.PushAutoReadData(values);
            Application.Current?.Dispatcher.BeginInvoke(() =>
            {
                UpdatePinValues(values);
                if (IsGraphRunning && _graphHelper is not null)
                    StatusText = $"Graph recording: {_graphChannelCount} ch @ {SelectedAutoReadInterval.Label} — {_graphHelper.TotalPoints} pts since {_graphHelper.CaptureStartTime:HH:mm:ss}";
            });
        }

        /// <summary>
        /// Splits "D2:1,D3:0" into {2: true, 3: false}. Malformed tokens, including ones with
        /// leading spaces, are skipped; any value except 1 reads as false, and a repeated pin keeps
        /// its last value.
        /// </summary>
        private static Dictionary<int, bool> ParseAllToDict(string response)
        {
            var d = new Dictionary<int, bool>();
            foreach (var tok in response.Split(','))
            {
                var kv = tok.Split(':');
                if (kv.Length == 2 && kv[0].StartsWith('D')
                    && int.TryParse(kv[0][1..], out int pin)
                    && int.TryParse(kv[1], out int val))
                    d[pin] = val == 1;
            }
            return d;
        }

        /// <summary>
        /// Only active input pins take values from the reply; output pins keep the values written
        /// from this tab.
        /// </summary>
        private void UpdatePinValues(Dictionary<int, bool> values)
        {
            foreach (var (pinNum, val) in values)
            {
                // Pin numbers in the reply that are not in the list are ignored.
                var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNum);
                if (pin is not null && pin.IsActive && !pin.IsOutput)
                    pin.Value = val;
            }
        }
    }
}
