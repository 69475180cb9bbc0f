/*
 * Keeps one row state per PWM pin of the connected board and drives them with SET:PWM pin,duty
 * commands over the board's serial link, where a duty of 0 stops output. Before a row can be
 * enabled, its pin must be claimed from a shared pin-conflict service. Initialize picks the
 * connection and its conflict service, then rebuilds the rows, restoring settings that
 * CapturePwmState and FlushToConnection stored on the connection. Every row change passes through
 * OnPinPropertyChanged, which claims or releases the pin, redraws the graph and re-raises the
 * command-availability properties. Serial sends run on the thread pool, and row updates are passed
 * back through the UI dispatcher.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SolviLia.Helpers;
using SolviLia.Models;
using SolviLia.Services;

namespace SolviLia.ViewModels
{
    /// <summary>
    /// Manages multiple PWM pins with conflict detection, duty cycle control,
    /// and start/stop per pin and in bulk.
    /// </summary>
    public partial class PwmViewModel : ObservableObject
    {
        /// <summary>
        /// Owner name used for every claim and release, including ReleaseAll. RefreshConflictForPin
        /// treats this owner, like no owner, as free of conflict.
        /// </summary>
        private const string TabName = "PWM";

        private readonly BoardManager _boardManager    = BoardManager.Instance;
        /// <summary>
        /// Not readonly because Initialize swaps in the connection's own conflict service, falling
        /// back to the shared instance when the connection is null.
        /// </summary>
        private PinConflictService _conflicts = PinConflictService.Instance;
        /// <summary>
        /// Starts as GraphHelper but SetGraphHelper can replace it, and every chart refresh goes
        /// through this field.
        /// </summary>
        private PwmGraphHelper? _graphHelper;
        private BoardConnection? _currentConnection; // The specific board instance
        /// <summary>
        /// Set around code-driven IsEnabled writes so OnPinPropertyChanged skips the claim, release
        /// and stop logic for them.
        /// </summary>
        private bool _suppressConflictCheck;

        // ── Observable properties ────────────────────────────────
        [ObservableProperty] private string _statusText = "Select a board to begin";
        [ObservableProperty] private bool _showEnabledOnly;
        [ObservableProperty] private bool _isGraphCollapsed;

        /// <summary>
        /// A null connection yields null, and the == true comparison turns that into false.
        /// </summary>
        public bool IsConnected => _currentConnection?.Serial.IsOpen == true;
        public bool HasAnyEnabled => Pins.Any(p => p.IsEnabled);
        public bool IsAnyRunning  => Pins.Any(p => p.IsRunning);
        /// <summary>
        /// These computed flags raise no change events of their own, so NotifyAllStates must run
        /// after any change to IsEnabled, IsRunning or the connection.
        /// </summary>
        public bool CanStartAll   => IsConnected && HasAnyEnabled && !IsAnyRunning;
        public bool CanStopAll    => IsConnected && IsAnyRunning;
        public bool CanReset      => IsConnected;

        // ── Collections ──────────────────────────────────────────
        public ObservableCollection<PwmPinState> Pins { get; } = new();
        public PwmGraphHelper GraphHelper { get; } = new();

        public PwmViewModel()
        {
            // Until SetGraphHelper is called, refreshes go to the helper exposed for binding.
            _graphHelper = GraphHelper;

            // Listen for cross-tab conflict changes
            _pinClaimChangedHandler = (pin, newOwner) =>
                Application.Current?.Dispatcher.Invoke(() =>
                    RefreshConflictForPin(pin, newOwner));
            // The handler is kept in a field so Detach removes the same delegate. Without Detach,
            // the conflict service keeps this view model alive. Dispatcher.Invoke moves the pin
            // update onto the UI thread.
            _conflicts.PinClaimChanged += _pinClaimChangedHandler;
        }

        /// <summary>
        /// Readonly and assigned in the constructor, so Detach and Initialize remove exactly the
        /// delegate that was added.
        /// </summary>
        private readonly Action<int, string?> _pinClaimChangedHandler;

        /// <summary>Unsubscribe from shared services before disposal.</summary>
        public void Detach() => _conflicts.PinClaimChanged -= _pinClaimChangedHandler;

        /// <summary>Sets the graph helper for updating the logger chart.</summary>
        public void SetGraphHelper(PwmGraphHelper helper) => _graphHelper = helper;

        // ── Board management ─────────────────────────────────────

        public void Initialize(BoardConnection? conn)
        {
            _currentConnection = conn;
            // Unsubscribing before the swap keeps the handler from being attached to two services
            // or twice to the same one.
            _conflicts.PinClaimChanged -= _pinClaimChangedHandler;
            _conflicts = conn?.Conflicts ?? PinConflictService.Instance;
            _conflicts.PinClaimChanged += _pinClaimChangedHandler;
            RebuildPinList();
        }

        private void RebuildPinList()
        {
            // Drops this tab's claims first, so a restored row becomes enabled only by claiming
            // its pin again.
            _conflicts.ReleaseAll(TabName);

            var conn = _currentConnection;

            // Old rows are unsubscribed before Clear so discarded rows stop calling back into this
            // view model.
            foreach (var pin in Pins)
                UnsubscribePin(pin);

            Pins.Clear();

            // An empty list clears the chart, including when no board is connected.
            _graphHelper?.Refresh([]);

            if (conn == null)
            {
                StatusText = "No board connected";
                NotifyAllStates();
                return;
            }

            // Null on the first visit to a connection; the rows then keep the defaults from the
            // constructor.
            var state = conn.PwmState;

            foreach (var pinNum in conn.Board.PwmPins)
            {
                double freq = conn.Board.PwmPinFrequency(pinNum);
                var pwmPin = new PwmPinState(pinNum, freq);

                // Restore saved row settings when returning from background.
                var saved = state?.Pins.FirstOrDefault(s => s.PinNumber == pinNum);
                // Restoring happens before SubscribePin, so these writes raise no claim logic;
                // that is why the claim is made here by hand. A pin now owned by another tab comes
                // back disabled, and IsRunning is never restored.
                if (saved != null)
                {
                    pwmPin.DutyCycle  = saved.DutyCycle;
                    pwmPin.CustomLabel = saved.CustomLabel;

                    // Do not resume automatically; just rebuild the conflict claim
                    // if the pin was selected before the user left the tab.
                    if (saved.IsEnabled && _conflicts.TryClaim(pinNum, TabName))
                        pwmPin.IsEnabled = true;
                    else if (saved.IsEnabled)
                        pwmPin.IsEnabled = false;
                }

                // Subscribed only after restoring so the restored values count as the starting
                // state and not as user edits.
                SubscribePin(pwmPin);
                Pins.Add(pwmPin);
            }

            if (state != null)
            {
                ShowEnabledOnly = state.ShowEnabledOnly;
                IsGraphCollapsed = state.GraphCollapsed;
            }
            else
            {
                ShowEnabledOnly  = false;
                IsGraphCollapsed = false;
            }

            // For a board with six PWM pins this reads "<DisplayName> — 6 PWM pins".
            StatusText = $"{conn.Board.DisplayName} — {Pins.Count} PWM pins";
            UpdatePinVisibility();
            NotifyAllStates();
            RefreshGraph();
        }

        // ── Pin subscriptions ────────────────────────────────────

        private void SubscribePin(PwmPinState pin)
        {
            pin.PropertyChanged += OnPinPropertyChanged;
        }

        private void UnsubscribePin(PwmPinState pin)
        {
            pin.PropertyChanged -= OnPinPropertyChanged;
        }

        private void OnPinPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is not PwmPinState pin) return;

            // When _suppressConflictCheck is set, an IsEnabled change falls through every branch
            // without doing anything.
            if (e.PropertyName == nameof(PwmPinState.IsEnabled))
            {
                if (!_suppressConflictCheck)
                {
                    if (pin.IsEnabled)
                    {
                        // User is trying to enable — attempt to claim the pin
                        if (!_conflicts.TryClaim(pin.PinNumber, TabName))
                        {
                            // Revert — pin is already owned by another tab
                            _suppressConflictCheck = true;
                            // Suppressed so this revert does not run the disabling branch below,
                            // which would release and stop the pin.
                            pin.IsEnabled = false;
                            _suppressConflictCheck = false;

                            // GetOwner can return null, so the message falls back to a generic
                            // owner text.
                            string owner = _conflicts.GetOwner(pin.PinNumber) ?? "another panel";
                            // The owner name is lowered before comparing, so "Square Wave" and
                            // "SQUARE WAVE" both get the timer wording.
                            pin.HasConflict = true;
                            // Square Wave conflicts are reported as a PWM timer conflict.
                            pin.ConflictMessage = owner.ToLower() == "square wave"
                                ? $"⚠ Pin {pin.PinLabel} PWM timer is in use by {owner}"
                                : $"⚠ Pin {pin.PinLabel} is in use by {owner}";
                            // Returning here skips the notify and refresh calls below, since the
                            // revert leaves the row disabled.
                            return;
                        }
                        // A successful claim clears any conflict left from an earlier failed
                        // attempt.
                        pin.HasConflict = false;
                        pin.ConflictMessage = "";
                    }
                    else
                    {
                        // Disabling — release the claim
                        _conflicts.Release(pin.PinNumber, TabName);
                        pin.HasConflict = false;
                        pin.ConflictMessage = "";

                        // Stop output if running
                        if (pin.IsRunning)
                        {
                            // Fire and forget. StopPinAsync reports send failures itself and
                            // returns early if the pin has already stopped.
                            _ = StopPinAsync(pin);
                        }
                    }

                    // Both branches end here. The flags are re-raised, rows are re-filtered
                    // because ShowEnabledOnly may hide a newly disabled row, and the graph is
                    // redrawn.
                    NotifyAllStates();
                    UpdatePinVisibility();
                    RefreshGraph();
                    return;
                }
            }
            else if (e.PropertyName == nameof(PwmPinState.DutyCycle))
            {
                // Always update the graph when duty cycle changes (even before start)
                RefreshGraph();
                
                // Re-apply the duty cycle while running.
                if (pin.IsRunning && _currentConnection != null)
                    _ = ApplyDutyAsync(pin);
            }
            else if (e.PropertyName == nameof(PwmPinState.CustomLabel))
            {
                // The graph is rebuilt so it reflects the new label.
                RefreshGraph();
            }
        }

        /// <summary>
        /// Runs on the UI thread from the service event. It only clears a conflict when the pin is
        /// freed or claimed by this tab. A new foreign owner leaves the row as it is, and a warning
        /// appears only when the user tries to enable the pin.
        /// </summary>
        private void RefreshConflictForPin(int pinNumber, string? newOwner)
        {
            var pin = Pins.FirstOrDefault(p => p.PinNumber == pinNumber);
            if (pin == null) return;

            if (newOwner == null || newOwner == TabName)
            {
                if (pin.HasConflict)
                {
                    pin.HasConflict     = false;
                    pin.ConflictMessage = "";
                }
            }
        }

        // ── Graph ────────────────────────────────────────────────

        public void RefreshGraph()
        {
            if (_graphHelper == null) return;
            // Enabled rows are plotted whether or not they are running.
            var enabled = Pins.Where(p => p.IsEnabled).ToList();
            _graphHelper.Refresh(enabled);
        }

        // ── Commands ─────────────────────────────────────────────

        [RelayCommand]
        private async Task StartAllAsync()
        {
            // Exceptions go to CrashLogger instead of leaving the async command.
            try
            {
                var conn = _currentConnection;
                if (conn == null) return;

                // The list is built on the UI thread before Task.Run, so the background loop never
                // enumerates the observable collection.
                var enabled = Pins.Where(p => p.IsEnabled && !p.IsRunning).ToList();
                if (enabled.Count == 0) return;

                StatusText = $"Starting {enabled.Count} PWM pin(s)…";

                await Task.Run(() =>
                {
                    foreach (var pin in enabled)
                    {
                        try
                        {
                            // The loop runs on the thread pool, so each row change is sent to the
                            // UI dispatcher. Pins are sent one at a time.
                            Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = true);
                            // SET:PWM pin,duty
                            string cmd = $"SET:PWM {pin.PinNumber},{pin.DutyCycle}";
                            string resp = conn.Serial.SendCommand(cmd, 1000, true);
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // Any reply not starting with [ERR] counts as started. For
                                // example, pin 3 at duty 50 sends "SET:PWM 3,50", and a reply of
                                // "OK" sets IsRunning to true.
                                pin.IsRunning = !resp.StartsWith("[ERR]");
                                pin.IsBusy = false;
                            });
                        }
                        catch
                        {
                            // An exception only clears the busy flag for this pin, so the loop
                            // goes on with the next pin and this one stays not running.
                            Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = false);
                        }
                    }
                });

                // Counts every running row, including ones started before this call.
                var runningCount = Pins.Count(p => p.IsRunning);
                StatusText = $"PWM running: {runningCount} pin(s)";
                NotifyAllStates();
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex, false);
            }
        }

        [RelayCommand]
        private async Task StopAllAsync()
        {
            try
            {
                var conn = _currentConnection;
                if (conn == null) return;

                // There is no early return on an empty list; the status briefly shows 0 and then
                // "PWM stopped".
                var running = Pins.Where(p => p.IsRunning).ToList();
                StatusText = $"Stopping {running.Count} PWM pin(s)…";

                await Task.Run(() =>
                {
                    foreach (var pin in running)
                    {
                        try
                        {
                            Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = true);
                            // SET:PWM pin,0 → stops PWM
                            string cmd = $"SET:PWM {pin.PinNumber},0";
                            string resp = conn.Serial.SendCommand(cmd, 1000, true);
                            Application.Current?.Dispatcher.Invoke(() =>
                            {
                                // A refused stop leaves the pin running.
                                pin.IsRunning = resp.StartsWith("[ERR]");
                                pin.IsBusy = false;
                            });
                        }
                        catch
                        {
                            Application.Current?.Dispatcher.Invoke(() => pin.IsBusy = false);
                        }
                    }
                });

                StatusText = IsAnyRunning
                    ? $"Stop failed: {Pins.Count(p => p.IsRunning)} PWM pin(s) still running"
                    : "PWM stopped";
                NotifyAllStates();
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex, false);
            }
        }

        /// <summary>
        /// Called without await when a running row is disabled. The IsRunning check makes a repeat
        /// call a no-op.
        /// </summary>
        private async Task StopPinAsync(PwmPinState pin)
        {
            var conn = _currentConnection;
            if (conn == null || !pin.IsRunning) return;

            try
            {
                // Send explicit stop command; IsEnabled is left as it is.
                string resp = await Task.Run(() => conn.Serial.SendCommand($"SET:PWM {pin.PinNumber},0", 1000, true));
                // Set after the await, on the context the call came from. A refused stop leaves
                // IsRunning unchanged so the user can retry.
                if (resp.StartsWith("[ERR]")) StatusText = $"Error: {resp}";
                else pin.IsRunning = false;
            }
            catch
            {
                // Leave IsRunning state unchanged on error so user can retry.
            }
            // Runs on success, refusal and exception alike so the command buttons match the row's
            // final state.
            NotifyAllStates();
        }

        /// <summary>
        /// IsBusy works as a per-pin gate. A call that arrives during a send returns at once, and
        /// the loop picks up the newest duty. For example, if 40 is sent and the slider moves to 60
        /// meanwhile, then sent (40) differs from DutyCycle (60) and 60 is sent next.
        /// </summary>
        private async Task ApplyDutyAsync(PwmPinState pin)
        {
            var conn = _currentConnection;
            // Also returns when a StartAll or StopAll send for the same row has it marked busy.
            if (conn == null || !pin.IsRunning || pin.IsBusy) return;
            pin.IsBusy = true;
            try
            {
                // A duty change that arrives while a send is in flight is sent by the next pass.
                int sent;
                do
                {
                    sent = pin.DutyCycle;
                    string resp = await Task.Run(() => conn.Serial.SendCommand($"SET:PWM {pin.PinNumber},{sent}", 1000, true));
                    if (resp.StartsWith("[ERR]")) StatusText = $"Error: {resp}";
                }
                while (pin.IsRunning && sent != pin.DutyCycle);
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
                if (conn == null) return;

                // Replies are not checked; all rows are cleared below whatever the board answered.
                var running = Pins.Where(p => p.IsRunning).ToList();
                if (running.Count > 0)
                {
                    await Task.Run(() =>
                    {
                        foreach (var pin in running)
                        {
                            conn.Serial.SendCommand($"SET:PWM {pin.PinNumber},0", 1000, true);
                        }
                    });
                }

                // Claims are released in one call, and the per-row disable is suppressed so the
                // release logic does not run again for each row.
                _conflicts.ReleaseAll(TabName);

                foreach (var pin in Pins)
                {
                    _suppressConflictCheck = true;
                    pin.IsEnabled       = false;
                    _suppressConflictCheck = false;

                    // IsRunning is cleared before DutyCycle so the duty change below only redraws
                    // the graph and does not start ApplyDutyAsync.
                    pin.IsRunning       = false;
                    pin.DutyCycle       = 0;
                    pin.HasConflict     = false;
                    pin.ConflictMessage = "";
                }

                StatusText  = "PWM reset — all pins stopped";
                UpdatePinVisibility();
                NotifyAllStates();
                RefreshGraph();
            }
            catch (Exception ex)
            {
                CrashLogger.Handle(ex, false);
            }
        }

        /// <summary>
        /// Synchronous cleanup on board reset, without serial commands.
        /// </summary>
        internal void ResetForBoardReset()
        {
            // Unlike ResetAsync, this also clears custom labels and turns off the enabled-only
            // filter.
            _conflicts.ReleaseAll(TabName);

            foreach (var pin in Pins)
            {
                _suppressConflictCheck = true;
                pin.IsEnabled       = false;
                _suppressConflictCheck = false;

                // Cleared before DutyCycle so the duty change causes no send.
                pin.IsRunning       = false;
                pin.DutyCycle       = 0;
                pin.CustomLabel     = "";
                pin.HasConflict     = false;
                pin.ConflictMessage = "";
            }

            // ShowEnabledOnly defaults to OFF on reset so full range is visible again
            ShowEnabledOnly = false;

            StatusText = "Reset";
            NotifyAllStates();
            RefreshGraph();
        }

        [RelayCommand]
        private void ToggleGraphCollapse()
        {
            IsGraphCollapsed = !IsGraphCollapsed;
        }

        // ── Helpers ──────────────────────────────────────────────

        private void UpdatePinVisibility()
        {
            // For example, with ShowEnabledOnly on, a disabled row is hidden and an enabled one
            // stays visible; with it off, every row is visible.
            foreach (var pin in Pins)
                pin.IsVisible = !ShowEnabledOnly || pin.IsEnabled;
        }

        /// <summary>
        /// Generated hook that runs after ShowEnabledOnly changes, so toggling the filter
        /// re-filters the rows at once.
        /// </summary>
        partial void OnShowEnabledOnlyChanged(bool value)
        {
            UpdatePinVisibility();
        }

        /// <summary>
        /// Raises change events for every computed flag at once, because none of them tracks its
        /// inputs.
        /// </summary>
        private void NotifyAllStates()
        {
            OnPropertyChanged(nameof(HasAnyEnabled));
            OnPropertyChanged(nameof(IsAnyRunning));
            OnPropertyChanged(nameof(CanStartAll));
            OnPropertyChanged(nameof(CanStopAll));
            OnPropertyChanged(nameof(CanReset));
        }

        // Save/Restore State
        public PwmPanelState CapturePwmState()
        {
            // IsRunning is not captured, so restoring never resumes output; only the enabled
            // selection, label and duty come back.
            return new PwmPanelState
            {
                Pins = Pins.Select(p => new PwmPanelState.PinSnapshot(
                    p.PinNumber, p.IsEnabled, p.CustomLabel, p.DutyCycle)).ToList(),
                ShowEnabledOnly = ShowEnabledOnly,
                GraphCollapsed = IsGraphCollapsed,
            };
        }

        /// <summary>
        /// Stores the snapshot on the connection, where RebuildPinList reads it back the next time
        /// this connection is initialized.
        /// </summary>
        public void FlushToConnection()
        {
            if (_currentConnection != null)
                _currentConnection.PwmState = CapturePwmState();
        }
    }
}
