/*
 * Manages square-wave output on the digital pins of one connected board. It builds the pin list
 * from the board definition and restores saved per-pin state. Pin ownership goes through a shared
 * conflict service under the owner name "Square Wave", and that includes pins sharing a hardware
 * timer. Pin property changes go through OnPinPropertyChanged, which claims or releases pins,
 * clamps frequencies and pushes changes to the device. Commands send SET:SQUARE text over the
 * connection's serial link on thread-pool threads, then set pin state again on the UI thread.
 * Initialize must run before any pins exist, and the snapshot written by FlushToConnection is what
 * the next RebuildPinList restores.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Models;
using SolviLia.Services;
using SolviLia.Helpers;

namespace SolviLia.ViewModels
{
    public partial class SquareWaveViewModel : ObservableObject
    {
        private readonly BoardManager      _boardManager = BoardManager.Instance;
        /// <summary>
        /// Starts as the singleton service and is swapped for the connection's own service in
        /// Initialize, which is why it is not readonly.
        /// </summary>
        private PinConflictService _conflicts   = PinConflictService.Instance;
        /// <summary>
        /// The helper that RefreshGraph draws into. It starts as GraphHelper and SetGraphHelper can
        /// redirect it, so every use checks for null.
        /// </summary>
        private SquareWaveGraphHelper?     _graphHelper;
        /// <summary>
        /// Null until Initialize runs; every command and pin update returns early while it is null.
        /// </summary>
        private BoardConnection?           _currentConnection;

        /// <summary>
        /// Keeps the instance created with the view model even after SetGraphHelper points drawing
        /// at another helper.
        /// </summary>
        public SquareWaveGraphHelper GraphHelper { get; } = new();
        public ObservableCollection<SquareWavePinState> Pins { get; } = new();

        [ObservableProperty] private string _statusText    = "Select a board to begin";

        /// <summary>
        /// Owner string for every claim and release made here. RefreshConflictForPin compares new
        /// owners against it to tell this tab's claims from other tabs'.
        /// </summary>
        const string TabName = "Square Wave";

        // Per-tab UI-only toggles.
        [ObservableProperty] private bool   _showEnabledOnly;
        /// <summary>
        /// Flipped by ToggleGraphCollapse and carried through the saved state, like
        /// ShowEnabledOnly.
        /// </summary>
        [ObservableProperty] private bool   _isGraphCollapsed;

        // Re-entrancy guard: when true, OnPinPropertyChanged will not call
        // TryClaim/Release for IsEnabled changes.  Set to true only for programmatic
        // disabling (conflict rollback, resets).
        private bool _suppressConflictCheck;

        // Keep a handler reference so we can unsubscribe when this VM is detached.
        private readonly Action<int, string?> _pinClaimChangedHandler;

        // Per-board frequency range — set from the board definition when a board is selected.
        [ObservableProperty] private int _freqMin = 31;
        /// <summary>
        /// These defaults apply only until Initialize copies the board's limits. Restore and the
        /// FrequencyHz handler both clamp to whatever values are current.
        /// </summary>
        [ObservableProperty] private int _freqMax = 65535;

        // Computed convenience flags
        public bool IsConnected   => _currentConnection?.Serial.IsOpen ?? false;
        /// <summary>
        /// These flags are computed on each read and raise no change events of their own;
        /// NotifyAllStates raises them after every change that can alter them.
        /// </summary>
        public bool HasAnyEnabled => Pins.Any(p => p.IsEnabled);
        public bool IsAnyRunning  => Pins.Any(p => p.IsRunning);
        /// <summary>
        /// With the port open, one pin enabled and none running this is true; once that pin starts,
        /// it turns false and CanStopAll turns true.
        /// </summary>
        public bool CanStartAll   => IsConnected && HasAnyEnabled && !IsAnyRunning;
        public bool CanStopAll    => IsConnected && IsAnyRunning;
        public bool CanReset      => IsConnected;

        /// <summary>
        /// The subscription made here is to the singleton service; Initialize moves it to the
        /// connection's service.
        /// </summary>
        public SquareWaveViewModel()
        {
            _graphHelper = GraphHelper;

            // Subscribe so we can refresh conflicts when other tabs claim/release pins.
            _pinClaimChangedHandler = (pin, newOwner) =>
            {
                // Invoke runs the refresh synchronously on the UI thread, so the event may be
                // raised from any thread. If there is no current Application, the refresh is
                // skipped.
                System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    RefreshConflictForPin(pin, newOwner));
            };
            _conflicts.PinClaimChanged += _pinClaimChangedHandler;
        }

        /// <summary>Unsubscribes from the claim event.</summary>
        public void Detach()
        {
            // The service outlives this view model. Until this runs, its event keeps this view model
            // reachable and still receiving callbacks.
            _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
        }

        /// <summary>
        /// Redraws into the new helper at once and re-raises the computed flags so bindings pick
        /// them up.
        /// </summary>
        public void SetGraphHelper(SquareWaveGraphHelper helper)
        {
            _graphHelper = helper;
            NotifyAllStates();
            RefreshGraph();
        }

        public void Initialize(BoardConnection conn)
        {
            _currentConnection = conn;
            // The handler is removed from the old service before the field is reassigned;
            // reversing the order would leave it attached to the previous service.
            _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
            _conflicts = conn.Conflicts;
            _conflicts.PinClaimChanged += _pinClaimChangedHandler;
            // The limits are set before RebuildPinList because restoring a saved frequency clamps
            // against them.
            FreqMin = conn.Board.SquareWaveFreqMin;
            FreqMax = conn.Board.SquareWaveFreqMax;
            RebuildPinList();
        }

        /// <summary>
        /// Runs in three steps: it builds pins from the board with saved state, claims timer
        /// siblings of restored enabled pins, then restores the graph toggles. Every claim this tab
        /// held is dropped first, so the rebuilt state starts from nothing.
        /// </summary>
        private void RebuildPinList()
        {
            // Begin a fresh pass — releases all pins that this tab currently holds so we
            // can re-claim the ones that are still enabled, and so other tabs can see
            // those pins as free.
            _conflicts.ReleaseAll(TabName);

            var conn = _currentConnection;
            // Old pins are unsubscribed before the list is cleared so discarded pin objects stop
            // reaching OnPinPropertyChanged.
            foreach (var p in Pins) UnsubscribePin(p);
            Pins.Clear();
            // The graph is cleared even when no connection follows, so stale traces never stay on
            // screen.
            _graphHelper?.Refresh(new List<SquareWavePinState>());
            // Without a connection the list stays empty and the flags are re-raised to reflect
            // that.
            if (conn is null) { StatusText = "No board connected"; NotifyAllStates(); return; }

            // Step 1: Build clean list from board definition
            var savedState = conn.SquareWaveState;
            foreach (var pinNum in conn.Board.DigitalPins)
            {
                // Reserved pins are left out entirely, so they never appear in Pins or take part
                // in claims.
                if (!conn.Board.IsReservedPin(pinNum))
                {
                    // Saved values are applied before SubscribePin, so restoring IsEnabled does
                    // not run the handler's claim logic; the claim is made directly below instead.
                    var pin = new SquareWavePinState(pinNum);

                    // Restore prior state if available
                    if (savedState is not null)
                    {
                        var snapshot = savedState.Pins.FirstOrDefault(s => s.PinNumber == pinNum);
                        if (snapshot is not null)
                        {
                            // A saved value of zero or less falls back to 1000 before clamping.
                            // With a board range of 31 to 65535, a saved 0 becomes 1000 and a
                            // saved 70000 becomes 65535.
                            pin.FrequencyHz = Math.Clamp(snapshot.FrequencyHz > 0 ? snapshot.FrequencyHz : 1000, FreqMin, FreqMax);
                            pin.CustomLabel = snapshot.CustomLabel;
                            // Only re-enable if claim succeeds; otherwise leave disabled.
                            if (snapshot.IsEnabled && _conflicts.TryClaim(pinNum, TabName))
                                pin.IsEnabled = true;
                            else if (snapshot.IsEnabled)
                                pin.IsEnabled = false; // keep disabled; conflict unresolved
                        }
                    }

                    SubscribePin(pin);
                    Pins.Add(pin);
                }
            }

            // Step 2: Claim timer siblings for every enabled pin restored from state.
            foreach (var sq in Pins.Where(p => p.IsEnabled))
            {
                // Unlike the interactive path, this loop does not test the TryClaim result, so a
                // restored pin stays enabled whether or not each sibling claim succeeds.
                foreach (int sib in conn.Board.GetTimerSiblings(sq.PinNumber))
                {
                    // Siblings already held are skipped, such as a pin restored as enabled in step
                    // 1 or a sibling shared with an earlier pin.
                    if (_conflicts.GetOwner(sib) == TabName) continue;
                    _conflicts.TryClaim(sib, TabName);
                }
            }

            // Step 3: Restore graph toggles from stored state
            if (savedState is not null)
            {
                // A changed ShowEnabledOnly reaches OnShowEnabledOnlyChanged, which updates
                // visibility.
                ShowEnabledOnly = savedState.ShowEnabledOnly;
                IsGraphCollapsed = savedState.GraphCollapsed;
            }
            else
            {
                ShowEnabledOnly = false;
                IsGraphCollapsed = false;
            }

            StatusText = $"{conn.Board.DisplayName} — {Pins.Count} digital pins";
            // Called explicitly because the generated setter skips its change hook when the value
            // is unchanged, yet the pins are new and need IsVisible set.
            UpdatePinVisibility();
            NotifyAllStates();
            RefreshGraph();
        }

        // ── Per-pin property changes ──────────────────────────────────────

        private void SubscribePin(SquareWavePinState pin)
            => pin.PropertyChanged += OnPinPropertyChanged;

        private void UnsubscribePin(SquareWavePinState pin)
            => pin.PropertyChanged -= OnPinPropertyChanged;

        /// <summary>
        /// Reacts to three properties: IsEnabled (claims and releases), FrequencyHz (clamping and
        /// live updates) and CustomLabel (redraw). Other property names are ignored.
        /// </summary>
        private void OnPinPropertyChanged(object? sender,
            System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not SquareWavePinState pin) return;

            // The guard is set only around IsEnabled changes made here, so rollbacks and resets
            // skip the claim and release logic.
            if (e.PropertyName == nameof(SquareWavePinState.IsEnabled) && !_suppressConflictCheck)
            {
                if (pin.IsEnabled)
                {
                    // Check pin-level conflict first
                    if (!_conflicts.TryClaim(pin.PinNumber, TabName))
                    {
                        // Roll back — pin is taken by another tab
                        _suppressConflictCheck = true;
                        // Turning the pin off raises this handler again; with the guard set, that
                        // nested call skips the release path below.
                        pin.IsEnabled          = false;
                        _suppressConflictCheck = false;

                        // Read after the failed claim, so it names the tab that holds the pin, or
                        // a generic text if the service reports no owner.
                        string owner = _conflicts.GetOwner(pin.PinNumber) ?? "another tab";
                        pin.HasConflict     = true;
                        pin.ConflictMessage = $"⚠ Pin {pin.PinLabel} is in use by {owner}";
                        return;
                    }

                    // Check timer-sibling conflict on the actual claimed pin
                    var conn = _currentConnection;
                    if (conn is not null)
                    {
                        // Siblings are pins sharing this pin's hardware timer; enabling a pin
                        // needs all of them.
                        int[] siblings = conn.Board.GetTimerSiblings(pin.PinNumber);
                        var claimed    = new List<int>();
                        bool siblingConflict = false;
                        string? siblingOwner = null;

                        foreach (int sib in siblings)
                        {
                            // Siblings this tab already holds are not added to claimed, so a
                            // rollback releases only what this pass took. A sibling held for
                            // another enabled pin therefore stays claimed.
                            if (_conflicts.GetOwner(sib) == TabName) continue;
                            if (_conflicts.TryClaim(sib, TabName))
                                claimed.Add(sib);
                            else
                            {
                                siblingOwner  = _conflicts.GetOwner(sib);
                                siblingConflict = true;
                                // The first refused sibling ends the loop; later siblings are
                                // never tried.
                                break;
                            }
                        }

                        if (siblingConflict)
                        {
                            // Rollback releases the siblings claimed in this pass, then the pin
                            // itself, before turning the pin off. This leaves the service as it
                            // was before the enable.
                            foreach (int c in claimed) _conflicts.Release(c, TabName);
                            _conflicts.Release(pin.PinNumber, TabName);

                            _suppressConflictCheck = true;
                            pin.IsEnabled          = false;
                            _suppressConflictCheck = false;

                            pin.HasConflict     = true;
                            // Falls back to "PWM" when the service gives no owner for the refused
                            // sibling.
                            pin.ConflictMessage = $"⚠ Timer conflict: {siblingOwner ?? "PWM"} is using a pin that shares {pin.PinLabel}'s hardware timer";
                            return;
                        }
                    }

                    // Reached only when the pin and every sibling are held, so any earlier
                    // conflict text is cleared.
                    pin.HasConflict     = false;
                    pin.ConflictMessage = "";
                }
                else
                {
                    // Disabling — release claimed pins
                    _conflicts.Release(pin.PinNumber, TabName);
                    pin.HasConflict     = false;
                    pin.ConflictMessage = "";

                    // Not awaited. StopPinAsync returns early for a pin that is not running and
                    // swallows serial exceptions itself.
                    if (pin.IsRunning)
                        _ = StopPinAsync(pin);

                    // Release this pin's timer siblings unless another enabled pin
                    // still needs them.
                    var connStill = _currentConnection;
                    if (connStill is not null)
                    {
                        // This set is built after this pin's IsEnabled is already false, so it
                        // holds only the other enabled pins and the siblings they still need. If
                        // pins A and B share a timer and B stays enabled, disabling A keeps B and
                        // A, its sibling, claimed.
                        var siblingKeep = Pins
                            .Where(p => p.IsEnabled)
                            .SelectMany(p => connStill.Board.GetTimerSiblings(p.PinNumber).Append(p.PinNumber))
                            .ToHashSet();
                        // The release above is undone when another enabled pin still needs this
                        // pin as a timer sibling.
                        if (siblingKeep.Contains(pin.PinNumber)) _conflicts.TryClaim(pin.PinNumber, TabName);
                        foreach (int sib in connStill.Board.GetTimerSiblings(pin.PinNumber))
                            if (!siblingKeep.Contains(sib))
                                _conflicts.Release(sib, TabName);
                    }
                }

                // Both conflict branches return before this point; the pin goes back to disabled,
                // so the flags it affects are unchanged.
                NotifyAllStates();
                UpdatePinVisibility();
                RefreshGraph();
            }
            else if (e.PropertyName == nameof(SquareWavePinState.FrequencyHz))
            {
                // Setting FrequencyHz here raises this handler again. With a maximum of 65535,
                // entering 70000 sets 65535, and the nested call redraws and starts the device
                // update. When this outer call then calls UpdatePinFrequencyAsync, it returns
                // because the pin is already busy.
                if (pin.FrequencyHz < FreqMin) pin.FrequencyHz = FreqMin;
                if (pin.FrequencyHz > FreqMax) pin.FrequencyHz = FreqMax;
                RefreshGraph();

                // Only a running pin is updated live; a stopped pin sends its stored frequency
                // when it next starts.
                if (pin.IsRunning && _currentConnection is not null)
                    _ = UpdatePinFrequencyAsync(pin);
            }
            else if (e.PropertyName == nameof(SquareWavePinState.CustomLabel))
            {
                RefreshGraph();
            }
        }

        /// <summary>
        /// Called when another tab claims or releases a pin so we can clear
        /// a conflict indicator on the affected pin.
        /// </summary>
        private void RefreshConflictForPin(int pinNumber, string? newOwner)
        {
            // Pins not in this list, such as reserved ones, are ignored.
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if (pin is null) return;

            // If now free or re-claimed by us — clear any conflict
            if (newOwner is null || newOwner == TabName)
            {
                // Only clears the marker. A claim by another tab does not set one here; conflicts
                // are flagged only when this tab tries to enable a pin.
                if (pin.HasConflict) { pin.HasConflict = false; pin.ConflictMessage = ""; }
            }
        }

        /// <summary>
        /// Only enabled pins are drawn, whether or not they are running.
        /// </summary>
        public void RefreshGraph()
        {
            if (_graphHelper is null) return;
            _graphHelper.Refresh(Pins.Where(p => p.IsEnabled).ToList());
        }

        // ── Commands ──────────────────────────────────────────────────────

        [RelayCommand]
        private async Task StartAllAsync()
        {
            try
            {
                var conn = _currentConnection;
                if (conn is null) return;

                // Pins that are already running are skipped, so a second start sends nothing for
                // them.
                var targets = Pins.Where(p => p.IsEnabled && !p.IsRunning).ToList();
                if (targets.Count == 0) return;

                StatusText = $"Starting {targets.Count} square wave pin(s)…";

                // Pins are started one at a time on one thread-pool thread; each UI-bound property
                // is set through the dispatcher.
                await Task.Run(() =>
                {
                    foreach (var pin in targets)
                    {
                        try
                        {
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = true);
                            string resp = conn.Serial.SendCommand($"SET:SQUARE:ON {pin.PinNumber},{pin.FrequencyHz}", 1000, true);
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // Any reply that does not begin with "[ERR]" counts as a confirmed
                                // start.
                                pin.IsRunning = !resp.StartsWith("[ERR]");
                                pin.IsBusy    = false;
                                // Clear any stale conflict on confirmed start.
                                pin.HasConflict     = false;
                                pin.ConflictMessage = "";
                            });
                        }
                        catch
                        {
                            // An exception ends only this pin's attempt; its IsRunning stays false
                            // and the loop goes on to the next pin.
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = false);
                        }
                    }
                });

                // Runs after the await, back on the UI context, and counts pins actually running
                // rather than those attempted.
                StatusText = $"Running: {Pins.Count(p => p.IsRunning)} pin(s)";
                NotifyAllStates();
            }
            catch (Exception ex) { CrashLogger.Handle(ex, false); }
        }

        [RelayCommand]
        private async Task StopAllAsync()
        {
            try
            {
                var conn = _currentConnection;
                if (conn is null) return;

                // The list is taken before sending, so pins started during the loop are not
                // stopped by this pass.
                var running = Pins.Where(p => p.IsRunning).ToList();
                StatusText = $"Stopping {running.Count} pin(s)…";

                await Task.Run(() =>
                {
                    foreach (var pin in running)
                    {
                        try
                        {
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = true);
                            string resp = conn.Serial.SendCommand($"SET:SQUARE:OFF {pin.PinNumber}", 1000, true);
                            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // A refused stop leaves the pin running.
                                pin.IsRunning = resp.StartsWith("[ERR]");
                                pin.IsBusy    = false;
                            });
                        }
                        catch
                        {
                            System.Windows.Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = false);
                        }
                    }
                });

                // Recounted after the loop, so a pin whose stop got an "[ERR]" reply shows up as
                // still running.
                StatusText = IsAnyRunning
                    ? $"Stop failed: {Pins.Count(p => p.IsRunning)} pin(s) still running"
                    : "All square waves stopped";
                NotifyAllStates();
            }
            catch (Exception ex) { CrashLogger.Handle(ex, false); }
        }

        [RelayCommand]
        private async Task TogglePinAsync(SquareWavePinState pin)
        {
            try
            {
                // Disabled or busy pins are ignored, so a second click during a pending command
                // sends nothing.
                if (!pin.IsEnabled || pin.IsBusy) return;
                if (pin.IsRunning) await StopPinAsync(pin);
                else               await StartPinAsync(pin);
                NotifyAllStates();
            }
            catch (Exception ex) { CrashLogger.Handle(ex, false); }
        }

        /// <summary>
        /// IsBusy is set before the await and cleared in finally, even when the send throws; the
        /// status line is recomputed in all cases.
        /// </summary>
        private async Task StartPinAsync(SquareWavePinState pin)
        {
            var conn = _currentConnection;
            if (conn is null) return;
            pin.IsBusy = true;
            try
            {
                string resp = await Task.Run(() => conn.Serial.SendCommand($"SET:SQUARE:ON {pin.PinNumber},{pin.FrequencyHz}", 1000, true));
                // On an "[ERR]" reply the pin stays not running, and the status is still
                // recomputed below.
                pin.IsRunning       = !resp.StartsWith("[ERR]");
                pin.HasConflict     = false;
                pin.ConflictMessage = "";
            }
            catch { }
            finally { pin.IsBusy = false; }
            StatusText = $"Running: {Pins.Count(p => p.IsRunning)} pin(s)";
        }

        private async Task StopPinAsync(SquareWavePinState pin)
        {
            var conn = _currentConnection;
            // A pin that is not running is a no-op, which lets the disable path call this without
            // checking.
            if (conn is null || !pin.IsRunning) return;
            pin.IsBusy = true;
            try
            {
                string resp = await Task.Run(() => conn.Serial.SendCommand($"SET:SQUARE:OFF {pin.PinNumber}", 1000, true));
                // A refused stop leaves the pin running.
                if (resp.StartsWith("[ERR]")) StatusText = $"Error: {resp}";
                else pin.IsRunning = false;
            }
            catch { }
            finally { pin.IsBusy = false; }
        }

        private async Task UpdatePinFrequencyAsync(SquareWavePinState pin)
        {
            var conn = _currentConnection;
            // A change that arrives while an update is in flight is sent by that update's next
            // pass.
            if (conn is null || !pin.IsRunning || pin.IsBusy) return;
            pin.IsBusy = true;
            try
            {
                int sent;
                // Example: with the pin running at 1000, setting 1200 sends 1200, and setting 1500
                // while that is in flight returns at the busy check. When the 1200 reply arrives,
                // sent differs from 1500 and the loop sends 1500. Stopping the pin ends the loop
                // early.
                do
                {
                    sent = pin.FrequencyHz;
                    string resp = await Task.Run(() => conn.Serial.SendCommand($"SET:SQUARE:ON {pin.PinNumber},{sent}", 1000, true));
                    if (resp.StartsWith("[ERR]")) StatusText = $"Error: {resp}";
                }
                while (pin.IsRunning && sent != pin.FrequencyHz);
            }
            catch { }
            finally { pin.IsBusy = false; }
        }

        [RelayCommand]
        private async Task ResetAsync()
        {
            try
            {
                var conn = _currentConnection;
                if (conn is null) return;

                // 1. Stop any running pins before releasing their claims
                var running = Pins.Where(p => p.IsRunning).ToList();
                // Stop replies are not checked here. An exception from the send skips every later
                // step and goes to the outer catch.
                if (running.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        foreach (var pin in running)
                            conn.Serial.SendCommand($"SET:SQUARE:OFF {pin.PinNumber}", 1000, true);
                    });
                }

                // 2. Release every pin this tab holds in one call so other tabs
                //    immediately see those pins as free again.
                _conflicts.ReleaseAll(TabName);

                // 3. Reset per-pin state
                foreach (var pin in Pins)
                {
                    // Claims were already released, so the guard keeps the disable from calling
                    // Release and StopPinAsync per pin.
                    _suppressConflictCheck = true;
                    pin.IsEnabled           = false;
                    _suppressConflictCheck  = false;
                    // IsRunning is cleared before FrequencyHz is set, so the frequency handler
                    // that runs next does not send an update command.
                    pin.IsRunning           = false;
                    // This goes through the FrequencyHz handler, which clamps 1000 into the board
                    // range and redraws.
                    pin.FrequencyHz         = 1000;
                    pin.HasConflict         = false;
                    pin.ConflictMessage     = "";
                }

                StatusText = "Square wave reset — all pins stopped";
                // Needed because ShowEnabledOnly is unchanged, so its own hook does not run after
                // pins are disabled.
                UpdatePinVisibility();
                NotifyAllStates();
                RefreshGraph();
            }
            catch (Exception ex) { CrashLogger.Handle(ex, false); }
        }

        /// <summary>Releases all claims and resets pin state and labels without sending commands.</summary>
        internal void ResetForBoardReset()
        {
            // Does the same as ResetAsync without any serial traffic, and also clears custom
            // labels and the enabled-only filter.
            _conflicts.ReleaseAll(TabName);
            foreach (var pin in Pins)
            {
                _suppressConflictCheck = true;
                pin.IsEnabled           = false;
                _suppressConflictCheck  = false;
                pin.IsRunning           = false;
                pin.FrequencyHz         = 1000;
                // Each label change redraws through the CustomLabel branch of the handler.
                pin.CustomLabel         = "";
                pin.HasConflict         = false;
                pin.ConflictMessage     = "";
            }
            // If this turns the filter off, the change hook makes every pin visible. If the filter
            // was already off, all pins were already visible.
            ShowEnabledOnly = false;
            StatusText = "Reset";
            NotifyAllStates();
            RefreshGraph();
        }

        [RelayCommand]
        private void ToggleGraphCollapse()
        {
            // The new value is only stored when FlushToConnection captures state.
            IsGraphCollapsed = !IsGraphCollapsed;
        }

        /// <summary>
        /// Generated hook, run only when the value actually changes.
        /// </summary>
        partial void OnShowEnabledOnlyChanged(bool value) => UpdatePinVisibility();

        /// <summary>Sync IsVisible on all pins based on ShowEnabledOnly toggle.</summary>
        private void UpdatePinVisibility()
        {
            // With the filter off every pin is visible; with it on, only enabled pins are.
            foreach (var pin in Pins)
                pin.IsVisible = !ShowEnabledOnly || pin.IsEnabled;
        }

        /// <summary>
        /// Raises the computed flags together, since each depends on pin state that changes without
        /// touching them.
        /// </summary>
        private void NotifyAllStates()
        {
            OnPropertyChanged(nameof(HasAnyEnabled));
            OnPropertyChanged(nameof(IsAnyRunning));
            OnPropertyChanged(nameof(CanStartAll));
            OnPropertyChanged(nameof(CanStopAll));
            OnPropertyChanged(nameof(CanReset));
        }

        // ── State capture ─────────────────────────────────────────────────
        public SquareWavePanelState CaptureSquareWaveState() => new()
        {
            Pins = Pins.Select(p => new SquareWavePanelState.PinSnapshot(
                p.PinNumber, p.IsEnabled, p.CustomLabel, p.FrequencyHz
            )).ToList(),
            ShowEnabledOnly = ShowEnabledOnly,
            GraphCollapsed  = IsGraphCollapsed,
        };

        /// <summary>Captures the current state into the connection so it can be
        /// restored by RebuildPinList on the next initialization.</summary>
        public void FlushToConnection()
        {
            // Without a connection nothing is stored, and the next RebuildPinList starts from
            // defaults.
            if (_currentConnection is not null)
                _currentConnection.SquareWaveState = CaptureSquareWaveState();
        }
    }
}
