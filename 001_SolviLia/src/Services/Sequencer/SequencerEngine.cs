using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SolviLia.Models;
using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer;

public enum SequencerRunState { Running, Paused, Stepping }

/// <summary>
/// Sequencer executor. Walks the step list, resolves expressions, drives the controller and instruments, and produces an outcome. It never touches WPF directly: the single <see cref="LogLine"/> event is marshalled by the
/// tab, <see cref="ConsoleLine"/> is already marshalled by the engine, and every per-step <c>Result</c> mutation goes through an injected
/// UI dispatcher. The shared <see cref="VariableStore"/> is only touched between awaits, so no locking is needed.
/// </summary>
public sealed class SequencerEngine
{
    private readonly SequencerExpressionService _expr;
    private readonly VariableStore _vars;
    private readonly Action<Action> _ui;
    private Func<string, BoardConnection?> _resolveBoard = _ => null;
    private Func<string, bool> _operatorPrompt = _ => true;
    /// <summary>
    /// Replaced at the start of every run and single step.
    /// </summary>
    private DaqRunContext _daq = new();

    private const int DaqProgressIntervalMs = 150;
    /// <summary>
    /// Caps while-loop passes; going past it fails the End marker step.
    /// </summary>
    private const int MaxWhileIterations = 100000;

    /// <summary>Step-by-step state. Guarded by <see cref="_dbgLock"/> — Continue/Step arrive on the
    /// UI thread while the pause is parked on the run thread.</summary>
    private readonly object _dbgLock = new();
    /// <summary>
    /// Volatile because ShouldPauseBefore reads it on the run thread without taking _dbgLock.
    /// </summary>
    private volatile SequencerRunState _runState = SequencerRunState.Running;
    private bool _pendingStartPaused;
    private TaskCompletionSource<bool>? _resume;

    public SequencerRunState RunState => _runState;

    /// <summary>Fires on every run-state change so the UI enables the right toolbar buttons. Invoked on the run thread — the tab marshals.</summary>
    public event Action<SequencerRunState>? RunStateChanged;

    /// <summary>
    /// Arms stepping for the NEXT <see cref="RunAsync"/> — it then starts Paused, with step 1 executing only after the first
    /// <see cref="RequestStep"/>. Call before <c>RunAsync</c> (from the UI thread, while idle).
    /// </summary>
    public void BeginStepping() { lock (_dbgLock) _pendingStartPaused = true; }

    /// <summary>Step (F10): execute exactly one step, then pause again. Callable while Paused; harmless otherwise.</summary>
    public void RequestStep() => Resume(SequencerRunState.Stepping);

    /// <summary>Continue (F5): run to the next enabled antecedent breakpoint (or the end), ignoring other breakpoints.</summary>
    public void RequestContinue() => Resume(SequencerRunState.Running);

    private void Resume(SequencerRunState newState)
    {
        lock (_dbgLock)
        {
            // The state is written before the TCS is released, so the run thread, once woken,
            // reads the new Running/Stepping state in ShouldPauseBefore.
            _runState = newState;
            // With no pause parked (_resume is null) only the state changes, and the next step's
            // pause check sees it.
            _resume?.TrySetResult(true);
        }
        // Raised outside the lock so handlers cannot deadlock against Step/Continue.
        RunStateChanged?.Invoke(newState);
    }

    /// <summary>True when the run should pause before executing <paramref name="step"/>: an armed run parks before step 1, a Step lands
    /// on any step, a Continue stops at the next enabled antecedent breakpoint. Loop markers carry breakpoints too and may stop here.</summary>
    private bool ShouldPauseBefore(TestStep step) =>
        _runState is SequencerRunState.Stepping or SequencerRunState.Paused || (_runState == SequencerRunState.Running && step.Enabled && step.Breakpoint);

    /// <summary>Parks the run loop until Step / Continue / Stop. Returns (throws) on Stop so the caller's finally blocks restore the
    /// outputs (Stop while Paused restores the safe state).</summary>
    private async Task PauseHereAsync(int stepNumber, CancellationToken ct)
    {
        TaskCompletionSource<bool> tcs;
        // The TCS is created under the lock so Resume either sees it or sets the state first.
        // RunContinuationsAsynchronously stops Resume's TrySetResult, called on the UI thread
        // while holding _dbgLock, from running the rest of the run loop inline there.
        lock (_dbgLock) { _runState = SequencerRunState.Paused; _resume = new(TaskCreationOptions.RunContinuationsAsynchronously); tcs = _resume!; }
        RunStateChanged?.Invoke(SequencerRunState.Paused);
        Console($"⏸ Paused at step {stepNumber}");
        // Disposing the registration after the await means a Stop arriving later no longer touches
        // this completed TCS.
        using (ct.Register(() => tcs.TrySetResult(false)))          // Stop → unblock with false → ThrowIfCancellationRequested below
            await tcs.Task;
        lock (_dbgLock) _resume = null;
        // After Continue or Step this is a no-op; after Stop it throws, so the run's finally
        // blocks still execute.
        ct.ThrowIfCancellationRequested();
    }

    public event Action<string>? LogLine;
    public event Action<string>? ConsoleLine;          // active console tab — fires per step + loop iteration
    public event Action<int>? CurrentStepChanged;      // live "→ step N"
    /// <summary>Plain (non-console) progress text for the Status column while a step chews in the background — the DAQ acquire
    /// countdown. Marshalled (the Status bar binds it); cleared when the step resolves.</summary>
    public event Action<string>? StatusProgress;

    private void Console(string line) => ConsoleLine?.Invoke(line);

    /// <summary>Everything the engine can *run*. A step outside this set (a kind this build cannot run, or anything restored from an old
    /// export) blocks Run instead of failing mid-run.</summary>
    private static readonly HashSet<StepType> Supported =
    [
        StepType.Wait, StepType.Check, StepType.Log, StepType.Comment, StepType.Assign, StepType.MathOperation, StepType.StringOperation,
        StepType.LoopStart, StepType.LoopEnd,
        StepType.SetDigital, StepType.ReadDigital, StepType.ReadAnalog, StepType.SetPwm, StepType.SquareWave,
        StepType.SendSpi, StepType.SpiSlaveRead, StepType.SpiClearBuffer,
        StepType.I2cWrite, StepType.I2cRead, StepType.I2cSlaveRead, StepType.I2cLoadTx, StepType.I2cClearBuffer,
        StepType.UartWrite, StepType.UartRead, StepType.UartClearBuffer,
        StepType.OperatorPrompt,
        StepType.DaqAcquire, StepType.DaqAnalyze
    ];

    /// <summary>
    /// uiInvoke carries every Result and IsExecuting change onto the UI thread.
    /// </summary>
    public SequencerEngine(SequencerExpressionService expr, VariableStore vars, Action<Action> uiInvoke)
    {
        _expr = expr;
        _vars = vars;
        _ui = uiInvoke;
    }

    /// <summary>Earliest unsupported enabled step, or <c>null</c> when the list is runnable as-is.</summary>
    public static string? FindUnrunnable(IReadOnlyList<TestStep> steps)
    {
        // Disabled steps and None steps never block a run; the first unsupported enabled step
        // returns the message.
        foreach (var s in steps)
            if (s.Enabled && s.Action != StepType.None && !Supported.Contains(s.Action))
                return "This plan contains a step type this build cannot run yet. Remove it to run now.";
        return null;
    }

    // ───────────────────────────────── run ─────────────────────────────────

    /// <param name="resolveBoard">Label → connection; <c>null</c> when absent (tests / detached steps).</param>
    /// <param name="operatorPrompt">True = OK button / false = FAIL — synchronous, the run thread parks on it. Default "always OK".</param>
    public async Task<RunOutcome> RunAsync(IReadOnlyList<TestStep> steps, IReadOnlyList<SequencerVariable> variables,
        bool stopOnFirstFailure, Func<string, BoardConnection?>? resolveBoard, Func<string, bool>? operatorPrompt, CancellationToken ct)
    {
        _resolveBoard = resolveBoard ?? (_ => null);
        _operatorPrompt = operatorPrompt ?? (_ => true);
        lock (_dbgLock) { _runState = _pendingStartPaused ? SequencerRunState.Paused : SequencerRunState.Running; _pendingStartPaused = false; _resume = null; }
        RunStateChanged?.Invoke(_runState);       // Stepping/Paused: the toolbar shows Step/Continue for this run
        var startedAt = DateTime.Now;
        var sw = Stopwatch.StartNew();

        // Reset dynamic state; each Loop-Name starter gets ITERATIONS_DONE, (re)set to 0 here for this run.
        var loopNames = steps.Where(s => s.Action == StepType.LoopStart && !string.IsNullOrWhiteSpace(s.LoopName))
                             .Select(s => s.LoopName).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList();
        _vars.Reset(variables, startedAt.ToString("O"), loopNames);

        // A fresh context each run, so DAQ Analyze only sees a capture taken earlier in the same
        // run.
        _daq = new DaqRunContext();
        _expr.DaqContext = _daq;

        var reportLog = new List<string>();
        var contributing = 0;
        var failures = 0;
        var stoppedByFailure = false;
        // Indexes into the step list, so the list must not change while a run is in progress.
        var (endOf, startOf) = BuildLoopTable(steps);
        var loops = new Stack<LoopFrame>();
        var trace = new List<ExecutedStepRecord>();

        var n = steps.Count;
        var pc = 0;
        var cancelled = false;

        try
        {
            while (pc < n)
            {
                // Checked before every step, including each jump back to a loop body.
                ct.ThrowIfCancellationRequested();
                var step = steps[pc];
                // 1-based and set before the pause, so expressions evaluated at this step see its
                // own number.
                _vars.SetBuiltin("step_number", (long)(pc + 1));
                CurrentStepChanged?.Invoke(pc + 1);
                // Marked as executing before the pause check, so the step the run is parked on is
                // shown highlighted.
                SetExecuting(step, true);
                if (ShouldPauseBefore(step))
                    await PauseHereAsync(pc + 1, ct);                 // Step lands here / a Continue stopped at a breakpoint
                // Started after any pause, so time spent parked at a breakpoint is not counted in
                // the step's elapsed time.
                var stepSw = Stopwatch.StartNew();

                try
                {
                    // ── loop markers drive control flow ──
                    if (step.Action == StepType.LoopStart)
                    {
                        pc = EnterLoop(step, pc, endOf[pc], loops, steps, trace, ct);
                        continue;
                    }
                    if (step.Action == StepType.LoopEnd)
                    {
                        pc = ExitLoop(pc, startOf[pc], loops, steps, trace, ct);
                        continue;
                    }

                    if (!step.Enabled)
                    {
                        SetResult(step, StepResultStatus.Skip, "", stepSw.Elapsed.TotalMilliseconds);
                        trace.Add(MakeRecord(step, IterationPathOf(loops), StepResultStatus.Skip, "", stepSw.Elapsed.TotalMilliseconds));
                        Console($"Step {pc + 1}: {StepLabel(step)} → SKIP (disabled)");
                        pc++;
                        continue;
                    }

                    if (step.Action == StepType.Wait)
                    {
                        var ms = _expr.EvaluateNumber(step.Duration, _vars);
                        // A negative duration clamps to 0; the cap at int.MaxValue ms (about 24.8
                        // days) keeps the cast from overflowing, and 1500.7 is shown as 1500 ms.
                        if (ms < 0) ms = 0;
                        // With Stop requested, Task.Delay throws OperationCanceledException, which
                        // ends the run as cancelled.
                        await Task.Delay((int)Math.Min(ms, int.MaxValue), ct);
                        SetResult(step, StepResultStatus.None, $"{(int)ms} ms", stepSw.Elapsed.TotalMilliseconds);
                        trace.Add(MakeRecord(step, IterationPathOf(loops), StepResultStatus.None, $"{(int)ms} ms", stepSw.Elapsed.TotalMilliseconds));
                        Console($"Step {pc + 1}: Wait {(int)ms} ms");
                        pc++;
                        continue;
                    }

                    // DAQ Acquire runs its own path: asynchronous stream-driven, publishes the capture to the shared runtime.
                    if (step.Action == StepType.DaqAcquire)
                    {
                        // Acquire never counts toward pass/fail on success; an exception from it
                        // is counted as a failure by the catch below.
                        var capture = await RunDaqAcquireAsync(step, ct);
                        var passSummary = capture.HasChannel2
                            ? $"{capture.Channel1.Count}+{capture.Channel2.Count} samples"
                            : $"{capture.Channel1.Count} samples";
                        SetResult(step, StepResultStatus.None, passSummary, stepSw.Elapsed.TotalMilliseconds);
                        trace.Add(MakeRecord(step, IterationPathOf(loops), StepResultStatus.None, passSummary, stepSw.Elapsed.TotalMilliseconds));
                        Console($"Step {pc + 1}: {StepLabel(step)} → {passSummary}");
                        pc++;
                        continue;
                    }

                    var (status, measured, contributes) = ExecuteStep(step);
                    if (contributes)
                    {
                        contributing++;
                        if (status == StepResultStatus.Fail) failures++;
                    }
                    SetResult(step, status, measured, stepSw.Elapsed.TotalMilliseconds);
                    trace.Add(MakeRecord(step, IterationPathOf(loops), status, measured, stepSw.Elapsed.TotalMilliseconds));
                    // Log steps are not echoed to the console; when flagged, their resolved text
                    // goes to the report log instead.
                    if (step.Action == StepType.Log)
                    {
                        if (step.IncludeInReport) reportLog.Add(_expr.ResolvePlaceholders(step.Message, _vars));
                    }
                    else Console($"Step {pc + 1}: {StepLabel(step)} → {ResultText(status, measured)}");

                    // Only a contributing failure stops the run; a non-contributing Fail does not.
                    if (contributes && status == StepResultStatus.Fail && stopOnFirstFailure)
                    {
                        stoppedByFailure = true;
                        // Advancing first means the sweep starts at the next step, and the failed
                        // step keeps its Fail.
                        pc++;                                 // remaining steps fall to the post-loop Skip sweep
                        break;
                    }
                    pc++;
                }
                catch (OperationCanceledException) { throw; }                // user Stop — propagate
                catch (Exception ex)
                {
                    // Any exception counts as a contributing failure, even for step kinds that
                    // never contribute on success (Set Digital, Log, loop markers, DAQ Acquire),
                    // so a Set Digital [ERR] alone makes the run fail.
                    contributing++;
                    failures++;
                    SetResult(step, StepResultStatus.Fail, Truncate(ex.Message), stepSw.Elapsed.TotalMilliseconds);
                    trace.Add(MakeRecord(step, IterationPathOf(loops), StepResultStatus.Fail, Truncate(ex.Message), stepSw.Elapsed.TotalMilliseconds));
                    if (stopOnFirstFailure)
                    {
                        stoppedByFailure = true;
                        pc++;
                        break;
                    }
                    // A failed loop marker leaves no loop half open: a failed Start goes on as a
                    // skipped loop, a failed End closes the loop it was ending.
                    if (step.Action == StepType.LoopEnd) loops.Pop();
                    pc = step.Action == StepType.LoopStart ? (endOf[pc] >= 0 ? endOf[pc] + 1 : n) : pc + 1;
                }
                finally
                {
                    // Runs on every exit, including cancellation, so no step stays highlighted.
                    SetExecuting(step, false);
                }
            }
        }
        catch (OperationCanceledException) { cancelled = true; }
        finally { _expr.DaqContext = null; lock (_dbgLock) { _runState = SequencerRunState.Running; _resume = null; } RunStateChanged?.Invoke(SequencerRunState.Running); }

        if (stoppedByFailure || cancelled)
        {
            // Anything not yet run gets a Skip status + a trace row so the report lines up.
            var traced = new HashSet<TestStep>(trace.Select(t => t.Step));
            for (var i = pc; i < steps.Count; i++)
            {
                SetExecuting(steps[i], false);
                // Only unset or None results become Skip; a Pass, Fail or Skip already on the
                // step, for example from an earlier loop pass, is kept.
                if (steps[i].Result is null || steps[i].Result!.Status == StepResultStatus.None)
                    SetResult(steps[i], StepResultStatus.Skip, "", 0);
                if (!traced.Contains(steps[i])) trace.Add(MakeRecord(steps[i], "", StepResultStatus.Skip, "", 0));
            }
        }

        sw.Stop();
        // A stop-on-failure still counts as completed; only a user Stop clears it. With no
        // contributing steps, Passed is true and the summary reads "0/0 checks passed".
        var completed = !cancelled;
        var passed = completed && failures == 0;
        // 5 contributing steps with 2 failures give "3/5 checks passed".
        var summary = cancelled ? "Stopped by user"
            : $"{contributing - failures}/{contributing} checks passed";

        return new RunOutcome
        {
            Completed = completed,
            Stopped = cancelled,
            Passed = passed,
            Contributing = contributing,
            Failures = failures,
            Duration = sw.Elapsed,
            StartedAt = startedAt,
            Summary = summary,
            ReportLog = reportLog,
            Trace = trace
        };
    }

    // ─────────────────────── single step ───────────────────────

    /// <summary>Read-only direct execution of one step from whatever owns the board — board functions and analyses,
    /// no logic. Resets the shared store the same way a run does (type defaults + builtins; loop counters are never set or reset).
    /// No step numbering is performed; the selected step shows "-". The step's outcome is returned, never propagated.</summary>
    public async Task<StepResultStatus> RunSingleStepAsync(TestStep step, IReadOnlyList<SequencerVariable> variables,
        Func<string, BoardConnection?>? resolveBoard, Func<string, bool>? operatorPrompt, CancellationToken ct)
    {
        _resolveBoard = resolveBoard ?? (_ => null);
        _operatorPrompt = operatorPrompt ?? (_ => true);
        // No loop names, so no loop counters are reset; step_number takes the step's own number
        // instead of a position.
        _vars.Reset(variables, DateTime.Now.ToString("O"), Array.Empty<string>());
        _vars.SetBuiltin("step_number", (long)step.StepNumber);
        _daq = new DaqRunContext();
        _expr.DaqContext = _daq;
        var sw = Stopwatch.StartNew();
        SetExecuting(step, true);
        try
        {
            switch (step.Action)
            {
                // Loop markers are meaningless without their partner, so they are reported as
                // Skip.
                case StepType.LoopStart or StepType.LoopEnd:
                    SetResult(step, StepResultStatus.Skip, "loop marker", sw.Elapsed.TotalMilliseconds);
                    Console($"Run step {step.StepNumber} only: loop markers can't run standalone — skipped");
                    return StepResultStatus.Skip;
                case StepType.Wait:
                    {
                        var ms = _expr.EvaluateNumber(step.Duration, _vars);
                        if (ms < 0) ms = 0;
                        await Task.Delay((int)Math.Min(ms, int.MaxValue), ct);
                        SetResult(step, StepResultStatus.None, $"{(int)ms} ms", sw.Elapsed.TotalMilliseconds);
                        Console($"Run step {step.StepNumber} only: Wait {(int)ms} ms");
                        return StepResultStatus.None;
                    }
                case StepType.DaqAcquire:
                    {
                        var capture = await RunDaqAcquireAsync(step, ct);
                        var summary = capture.HasChannel2
                            ? $"{capture.Channel1.Count}+{capture.Channel2.Count} samples"
                            : $"{capture.Channel1.Count} samples";
                        SetResult(step, StepResultStatus.None, summary, sw.Elapsed.TotalMilliseconds);
                        Console($"Run step {step.StepNumber} only: {StepLabel(step)} → {summary}");
                        return StepResultStatus.None;
                    }
                default:
                    {
                        // The contributes flag is ignored here; a standalone step returns its
                        // status directly.
                        var (status, measured, _) = ExecuteStep(step);
                        SetResult(step, status, measured, sw.Elapsed.TotalMilliseconds);
                        Console($"Run step {step.StepNumber} only: {StepLabel(step)} → {ResultText(status, measured)}");
                        return status;
                    }
            }
        }
        catch (OperationCanceledException)
        {
            // Unlike a run, cancellation propagates to the caller after the step is marked Skip.
            SetResult(step, StepResultStatus.Skip, "cancelled", sw.Elapsed.TotalMilliseconds);
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are returned as Fail and never thrown.
            SetResult(step, StepResultStatus.Fail, Truncate(ex.Message), sw.Elapsed.TotalMilliseconds);
            Console($"Run step {step.StepNumber} only: {StepLabel(step)} → ERROR: {Truncate(ex.Message)}");
            return StepResultStatus.Fail;
        }
        finally { SetExecuting(step, false); _expr.DaqContext = null; }
    }

    private (StepResultStatus status, string measured, bool contributes) ExecuteStep(TestStep step)
    {
        switch (step.Action)
        {
            case StepType.Check:
            {
                return (_expr.EvaluateBool(step.AssertExpression, _vars) ? StepResultStatus.Pass : StepResultStatus.Fail, "", true);
            }
            case StepType.Log:
            {
                var message = _expr.ResolvePlaceholders(step.Message, _vars);
                LogLine?.Invoke(message);
                return (StepResultStatus.None, "", false);                // a Log step neither passes nor fails
            }
            case StepType.Comment:
            {
                return (StepResultStatus.Skip, "", false);
            }
            case StepType.SetDigital:
            {
                var conn = RequireBoard(step);
                var pin = ParsePin(step.Pin, "pin");
                var high = ResolveDigitalValue(step.DigitalValue);
                var r = conn.Serial.SendCommand($"SET:DIG#{pin} {(high ? 1 : 0)}", 1000);
                if (r.StartsWith("[ERR]", StringComparison.Ordinal))
                    throw new SequencerRuntimeException($"Set D{pin} failed: {r}");
                return (StepResultStatus.None, high ? "HIGH" : "LOW", false);
            }
            case StepType.ReadDigital:
            {
                var conn = RequireBoard(step);
                var pin = ParsePin(step.Pin, "pin");
                // The reply must be exactly "1" or "0"; anything else, including [ERR], throws.
                var r = conn.Serial.SendCommandNoTerminator($"GET:DIG#{pin}?", 1000);
                bool value = r switch { "1" => true, "0" => false, _ => throw new SequencerRuntimeException($"Read D{pin}: unexpected response '{r}'.") };
                StoreReadResult(step, value);
                return JudgeRead(step, value, SequencerExpressionService.Format(value));
            }
            case StepType.ReadAnalog:
            {
                var conn = RequireBoard(step);
                var ch = ParsePin(step.AnalogChannel, "channel");
                var r = conn.Serial.SendCommandNoTerminator($"GET:ANALOG#{ch}?", 1000);
                // [ERR] is rejected before parsing; invariant culture makes "1.25" parse the same
                // under any system locale.
                if (!r.StartsWith("[ERR]", StringComparison.Ordinal) && double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out var volts))
                {
                    StoreReadResult(step, volts);
                    return JudgeRead(step, volts, SequencerExpressionService.Format(volts));
                }
                throw new SequencerRuntimeException($"Read A{ch}: unexpected response '{r}'.");
            }
            case StepType.SetPwm:
            {
                var conn = RequireBoard(step);
                var pin = ParsePin(step.Pin, "pin");
                RequirePinOwnable(conn, pin, "PWM", "drive PWM");
                var duty = ResolveIntArg(step.Duty, "duty");
                // 0 and 100 are both accepted.
                if (duty is < 0 or > 100) throw new SequencerRuntimeException($"PWM duty {duty} is out of range 0–100.");
                Expect(conn.Serial.SendCommand($"SET:PWM {pin},{duty}", 1000), $"Set PWM D{pin}");
                return (StepResultStatus.None, $"{duty}%", false);                       // launch-and-continue (the generator runs until the next starter)
            }
            case StepType.SquareWave:
            {
                var conn = RequireBoard(step);
                var pin = ParsePin(step.Pin, "pin");
                RequirePinOwnable(conn, pin, "Square Wave", "drive a square wave");
                // "Stop" matches in any case; any other state starts the wave.
                if (string.Equals(step.SquareState, "Stop", StringComparison.OrdinalIgnoreCase))
                {
                    Expect(conn.Serial.SendCommand($"SET:SQUARE:OFF {pin}", 1000), $"Square Wave OFF D{pin}");
                    return (StepResultStatus.None, "stop", false);
                }
                var freq = ResolveIntArg(step.Frequency, "frequency");
                Expect(conn.Serial.SendCommand($"SET:SQUARE:ON {pin},{freq}", 1000), $"Square Wave ON D{pin}");
                return (StepResultStatus.None, $"{freq} Hz", false);
            }
            case StepType.SendSpi:
            {
                var conn = RequireBoard(step);
                var cs = ParsePin(step.CsPin, "CS pin");
                // Sends the CS active level configured for that pin; with no device configured for
                // it, 0 is sent.
                var csVal = conn.Spi?.Devices?.FirstOrDefault(d => d.CsPin == cs)?.CsActive ?? 0;     // include the configured active level
                // SPI bytes are always parsed in HEX mode, and the board's SpiMaxSendBytes caps
                // the count.
                var tx = ResolveBytes(step.Bytes, "HEX", conn.Board.SpiMaxSendBytes, "SPI bytes");
                var hex = string.Join(",", tx.Select(b => $"{b:X2}"));
                Expect(conn.Serial.SendCommand($"SPI:SEND {cs},{csVal},{hex}", 1000), "SPI send");
                // The read follows the send; the reply is returned as normalised 0x-hex text, and
                // that text is what a limit judges.
                var rx = NormalizeRx(conn.Serial.SendCommand("SPI:READ?", 1000), "SPI read");
                StoreRx(step, step.StoreRxIn, rx);
                return JudgeRead(step, rx, rx);
            }
            case StepType.SpiSlaveRead:
            {
                var conn = RequireBoard(step);
                var rx = NormalizeRx(conn.Serial.SendCommand("SPI:READ?", 1000), "SPI slave read");
                StoreRx(step, step.StoreIn, rx);
                return JudgeRead(step, rx, rx);
            }
            case StepType.SpiClearBuffer:
                Expect(RequireBoard(step).Serial.SendCommand("SPI:CLEAR", 500), "SPI clear");
                return (StepResultStatus.None, "cleared", false);
            case StepType.I2cWrite:
            {
                var conn = RequireBoard(step);
                int addr = ResolveAddr(step.Address);
                var tx = ResolveBytes(step.Bytes, "HEX", conn.Board.I2cMaxWriteBytes, "I2C bytes");
                var hex = string.Join(",", tx.Select(b => $"{b:X2}"));
                // The address is sent as two uppercase hex digits, so 0x48 goes out as "48".
                Expect(conn.Serial.SendCommand($"I2C:WRITE {addr:X2},{hex}", 500), $"I2C write 0x{addr:X2}");
                return (StepResultStatus.None, $"0x{addr:X2} ← {tx.Length} B", false);
            }
            case StepType.I2cRead:
            {
                var conn = RequireBoard(step);
                int addr = ResolveAddr(step.Address);
                var count = ResolveIntArg(step.Count, "count");
                // Count must be in 1..I2cMaxReadBytes inclusive.
                if (count < 1 || count > conn.Board.I2cMaxReadBytes)
                    throw new SequencerRuntimeException($"I2C read count {count} is out of range 1–{conn.Board.I2cMaxReadBytes}.");
                var rx = NormalizeRx(conn.Serial.SendCommand($"I2C:READ {addr:X2},{count}", 500), "I2C read");
                StoreRx(step, step.StoreIn, rx);
                return JudgeRead(step, rx, rx);
            }
            case StepType.I2cSlaveRead:
            {
                var conn = RequireBoard(step);
                var rx = NormalizeRx(conn.Serial.SendCommand("I2C:RECEIVED?", 500), "I2C slave read");
                StoreRx(step, step.StoreIn, rx);
                return JudgeRead(step, rx, rx);
            }
            case StepType.I2cLoadTx:
            {
                var conn = RequireBoard(step);
                var tx = ResolveBytes(step.Bytes, "HEX", conn.Board.I2cMaxWriteBytes, "I2C load-TX bytes");
                var hex = string.Join(",", tx.Select(b => $"{b:X2}"));
                Expect(conn.Serial.SendCommand("I2C:LOADTX " + hex, 500), "I2C load-TX");
                return (StepResultStatus.None, $"{tx.Length} B", false);
            }
            case StepType.I2cClearBuffer:
                Expect(RequireBoard(step).Serial.SendCommand("I2C:CLEAR", 500), "I2C clear");
                return (StepResultStatus.None, "cleared", false);
            case StepType.UartWrite:
            {
                var conn = RequireBoard(step);
                var ch = ParsePin(step.UartChannel, "channel");
                // No byte limit here (0 disables it) because the board limit is checked below,
                // after the terminator is appended.
                var payload = ResolveBytes(step.Bytes, step.BytesMode, 0, "UART bytes");
                // The terminator comes from the channel's configuration; an unconfigured channel
                // or unknown token adds no bytes. A 3-byte payload plus "\r\n" makes 5 bytes.
                byte[] tx = [.. payload, .. TerminationBytes(conn.Uart?.Channels.FirstOrDefault(c => c.ChannelNumber == ch)?.SelectedTermination)];
                // A board limit of 0 or less means unlimited.
                if (conn.Board.UartMaxWriteBytes > 0 && tx.Length > conn.Board.UartMaxWriteBytes)
                    throw new SequencerRuntimeException($"UART bytes: {payload.Length} payload + {tx.Length - payload.Length} terminator = {tx.Length} bytes exceeds the board limit of {conn.Board.UartMaxWriteBytes}.");
                var hex = string.Join(",", tx.Select(b => $"{b:X2}"));
                Expect(conn.Serial.SendCommand($"UART{ch}:WRITE {hex}", 1000), $"UART{ch} write");
                return (StepResultStatus.None, $"{tx.Length} B", false);
            }
            case StepType.UartRead:
            {
                var conn = RequireBoard(step);
                var ch = ParsePin(step.UartChannel, "channel");
                var rx = RxBytes(conn.Serial.SendCommandNoTerminator($"UART{ch}:READ?", 500), "UART read");
                var renderedStr = step.BytesMode == "ASCII"
                    ? Helpers.UartByteFormat.BytesToAscii(rx)
                    : Helpers.UartByteFormat.BytesToHex(rx);
                StoreRx(step, step.StoreIn, renderedStr);
                return JudgeRead(step, renderedStr, renderedStr);
            }
            case StepType.UartClearBuffer:
            {
                var conn = RequireBoard(step);
                var ch = ParsePin(step.UartChannel, "channel");
                Expect(conn.Serial.SendCommand($"UART{ch}:CLEAR", 1000), $"UART{ch} clear");
                return (StepResultStatus.None, "cleared", false);
            }
            case StepType.OperatorPrompt:
            {
                var message = _expr.ResolvePlaceholders(step.Message, _vars);
                var ok = _operatorPrompt(message);                        // synchronous — the button is the clock
                return (ok ? StepResultStatus.Pass : StepResultStatus.Fail, ok ? "OK" : "operator FAIL", true);
            }
            case StepType.Assign:
            {
                // NCalc forbids assignment in expressions — Assign takes a literal or an existing variable name as a second,
                // typed field. No "=" parsing anywhere.
                if (!_vars.TryGetUserType(step.Variable, out var declaredType))
                    throw new SequencerRuntimeException($"Variable '{step.Variable}' is not defined.");
                object value;
                if (_vars.TryGet(step.AssignValue, out var existing)) value = existing!;                 // ANOTHER VARIABLE wins a name clash
                else value = ParseAssignLiteral(step.AssignValue, declaredType, step.Variable);
                _vars.SetUser(step.Variable, value);
                return (StepResultStatus.None, SequencerExpressionService.Format(value), false);
            }
            case StepType.MathOperation or StepType.StringOperation:
            {
                // The computed value is stored even when its limit then fails.
                var value = _expr.Evaluate(step.Expression, _vars);
                _vars.SetUser(step.Variable, value);
                var measured = SequencerExpressionService.Format(value);
                // Same formula application as any other value-producing step: a Math/String step's optional Limit judges its
                // computed value; without a limit the step does not contribute.
                return (step.Limit is not null && step.Limit.Mode != LimitMode.None
                        ? (_expr.EvaluateLimit(step.Limit, value, _vars) ? StepResultStatus.Pass : StepResultStatus.Fail)
                        : StepResultStatus.None,
                    measured, step.Limit is not null && step.Limit.Mode != LimitMode.None);
            }
            case StepType.DaqAnalyze:       // one analysis of the channel values (reduced at call time from the raw capture).
            {
                // The DAQ context is replaced at the start of each run and single step, so the
                // Acquire must run earlier within the same run.
                if (_daq.Last is null)
                    throw new SequencerRuntimeException("No DAQ Acquire has run yet — add a DAQ Acquire step earlier in the plan before DAQ Analyze.");
                // The call is built as text, so a function f on channel 1 is evaluated as "f(1)".
                var value = _expr.Evaluate($"{step.DaqFunction}({step.DaqChannel})", _vars);
                StoreReadResult(step, value);
                return JudgeRead(step, value, SequencerExpressionService.Format(value));
            }
            default:
                throw new SequencerRuntimeException($"Step '{step.ActionDisplay}' is not runnable in this phase.");
        }
    }

    // ─────────────────────────── board helpers ───────────────────────────

    /// <summary>Assign's literal parser (no NCalc assignment). bool accepts True/False, any case; other
    /// unparseable input is a runtime error naming the variable.</summary>
    private static object ParseAssignLiteral(string raw, VariableType type, string varName)
    {
        // A null value is treated as an empty string before parsing.
        raw = (raw ?? string.Empty).Trim();
        switch (type)
        {
            case VariableType.Bool:
                // True/False match in any case; 1/0 are rejected for bool.
                if (raw.Equals("True", StringComparison.OrdinalIgnoreCase)) return true;
                if (raw.Equals("False", StringComparison.OrdinalIgnoreCase)) return false;
                throw new SequencerRuntimeException($"Assign to '{varName}' (bool): '{raw}' is not True/False.");
            case VariableType.Int:
                return SequencerExpressionService.ToLong(raw);
            case VariableType.Float:
                return SequencerExpressionService.ToDouble(raw);
            default:
                return raw;                                 // String → raw text.
        }
    }

    /// <summary>
    /// A null label is looked up as the empty string.
    /// </summary>
    private BoardConnection RequireBoard(TestStep step)
        => _resolveBoard(step.BoardLabel ?? string.Empty)
           ?? throw new SequencerRuntimeException($"Board '{step.BoardLabel}' is not connected.");

    /// <summary>The firmware refuses to switch a claimed pin — mirror that here only when a *different* tab owns it.</summary>
    private static void RequirePinOwnable(BoardConnection conn, int pin, string ownTab, string what)
    {
        // A free pin or one owned by the same tab may be driven; only another owner blocks it.
        var owner = conn.Conflicts.GetOwner(pin);
        if (owner is not null && owner != ownTab)
            throw new SequencerRuntimeException($"D{pin} is in use by {owner} — cannot {what}.");
    }

    private static int ParsePin(string? raw, string what)
    {
        // Surrounding whitespace is ignored; negative numbers parse and go to the board as-is.
        if (int.TryParse((raw ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var pin)) return pin;
        throw new SequencerRuntimeException($"Invalid {what} '{raw}'.");
    }

    /// <summary>Set Digital value: a bool variable, or HIGH/LOW/1/0.</summary>
    private bool ResolveDigitalValue(string raw)
    {
        raw = (raw ?? string.Empty).Trim();
        // A variable with this name wins over the literal words; its value is converted to bool.
        if (_vars.TryGet(raw, out var value)) return SequencerExpressionService.ToBool(value);
        // HIGH, true (any case) and 1 are accepted; LOW, false and 0 likewise.
        if (raw.Equals("HIGH", StringComparison.OrdinalIgnoreCase) || raw == "1" || raw.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
        if (raw.Equals("LOW", StringComparison.OrdinalIgnoreCase) || raw == "0" || raw.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
        throw new SequencerRuntimeException($"Set Digital value '{raw}' is not HIGH/LOW or a bool variable.");
    }

    /// <summary>Any read step: store the value into the user variable + last_read_value.</summary>
    private void StoreReadResult(TestStep step, object value)
    {
        // last_read_value is updated even when no store variable is set.
        _vars.SetBuiltin("last_read_value", value);
        if (!string.IsNullOrWhiteSpace(step.StoreIn)) _vars.SetUser(step.StoreIn, value);
    }

    private (StepResultStatus status, string measured, bool contributes) JudgeRead(TestStep step, object value, string measured)
    {
        // A limit in None mode counts as no limit, so the read does not contribute.
        if (step.Limit is not null && step.Limit.Mode != LimitMode.None)
            return (_expr.EvaluateLimit(step.Limit, value, _vars) ? StepResultStatus.Pass : StepResultStatus.Fail, measured, true);
        return (StepResultStatus.None, measured, false);
    }

    /// <summary>A command step's [ERR] response is a step failure; [OK] is the normal positive response.</summary>
    private static void Expect(string response, string what)
    {
        // A null or empty reply passes; only an [ERR] prefix fails.
        if ((response ?? string.Empty).StartsWith("[ERR]", StringComparison.Ordinal))
            throw new SequencerRuntimeException($"{what} failed: {response}");
    }

    /// <summary>An integer argument resolved from a variable name or a literal (PWM duty, square frequency, read count).</summary>
    private long ResolveIntArg(string? raw, string what)
    {
        var t = (raw ?? string.Empty).Trim();
        // A variable name takes precedence over a numeric literal.
        if (_vars.TryGet(t, out var v)) return SequencerExpressionService.ToLong(v);
        if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) return n;
        throw new SequencerRuntimeException($"Invalid {what} '{raw}'.");
    }

    /// <summary>I2C address: variable (possibly a decimal int variable) or 7-bit hex.</summary>
    private int ResolveAddr(string? raw)
    {
        var t = (raw ?? string.Empty).Trim();
        // A variable's value is converted to long and then cast to int.
        if (_vars.TryGet(t, out var v)) return (int)SequencerExpressionService.ToLong(v);
        // Without a matching variable the literal is always read as hex, with or without 0x, so
        // "10" means 0x10 = 16, not ten.
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) t = t[2..];
        if (int.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var n)) return n;
        throw new SequencerRuntimeException($"Invalid I2C address '{raw}'.");
    }

    /// <summary>
    /// Bytes for Send/Write: a string variable wins, else the bytes mode — "HEX" parses an uppercase-hex list, "ASCII" encodes
    /// the text as Latin-1 (each char = one byte 0–0xFF).
    /// </summary>
    private byte[] ResolveBytes(string? raw, string mode, int maxBytes, string what)
    {
        var t = (raw ?? string.Empty).Trim();
        string text;
        // A string variable's text is parsed in the given mode, so a variable holding "0A,0B"
        // yields two bytes in HEX mode.
        if (_vars.TryGet(t, out var v)) text = SequencerExpressionService.ToStr(v);
        else text = t;
        // Mode is compared ignoring case, and any mode other than ASCII is treated as HEX.
        var bytes = string.Equals(mode, "ASCII", StringComparison.OrdinalIgnoreCase)
            ? System.Text.Encoding.Latin1.GetBytes(text)
            : ParseHexBytes(text, what);
        // A limit of 0 or less disables the check.
        if (maxBytes > 0 && bytes.Length > maxBytes)
            throw new SequencerRuntimeException($"{what}: {bytes.Length} bytes exceeds the board limit of {maxBytes}.");
        return bytes;
    }

    /// <summary>Parses "0D , 0A" (commas and/or spaces, optional 0x) into bytes.</summary>
    private static byte[] ParseHexBytes(string? s, string what)
    {
        s = (s ?? string.Empty).Trim();
        // Empty input gives zero bytes, not an error.
        if (s.Length == 0) return [];
        // Commas, spaces and tabs all separate, and runs of them collapse, so "0D , 0A" gives
        // 0x0D, 0x0A.
        var parts = s.Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
        var list = new List<byte>(parts.Length);
        foreach (var part in parts)
        {
            var p = part.Trim();
            if (p.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) p = p[2..];
            // Each token must fit one byte and may be upper- or lowercase; "1FF" fails.
            if (!byte.TryParse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
                throw new SequencerRuntimeException($"{what}: '{part}' is not a hex byte.");
            list.Add(b);
        }
        return [.. list];
    }

    /// <summary>UART terminator token (the channel's Termination enum) → its raw bytes.</summary>
    private static byte[] TerminationBytes(string? selectedTermination) => selectedTermination switch
    {
        "\\r" => [0x0D],
        "\\n" => [0x0A],
        "\\r\\n" => [0x0D, 0x0A],
        _ => []
    };

    /// <summary>A read operation's body: empty / [OK] → "" (no data); [ERR] → failure; else strict byte list normalised to 0x-hex.</summary>
    private static string NormalizeRx(string response, string what)
    {
        var t = (response ?? string.Empty).Trim();
        // An empty reply or a bare [OK] means the receive buffer was empty, returned as "".
        if (t.Length == 0 || t == "[OK]") return string.Empty;                    // empty receive buffer
        if (t.StartsWith("[ERR]", StringComparison.Ordinal)) throw new SequencerRuntimeException($"{what} failed: {t}");
        var bytes = ParseHexBytes(t, what);                                        // strict — corrupt frame = step failure
        // Output is always 0x plus two digits, so "A 5" becomes "0x0A,0x05".
        return string.Join(",", bytes.Select(b => $"0x{b:X2}"));
    }

    /// <summary>UART read: same [OK]/[ERR]/strict handling as <see cref="NormalizeRx"/>, returning the raw byte array.</summary>
    private static byte[] RxBytes(string response, string what)
    {
        var t = (response ?? string.Empty).Trim();
        // Returns no bytes for an empty buffer, the same way NormalizeRx returns "".
        if (t.Length == 0 || t == "[OK]") return [];
        if (t.StartsWith("[ERR]", StringComparison.Ordinal)) throw new SequencerRuntimeException($"{what} failed: {t}");
        return ParseHexBytes(t, what);
    }

    /// <summary>Bus read: store the normalised text into last_read_value and, when set, the step's store variable.</summary>
    private void StoreRx(TestStep step, string? storeVar, string rx)
    {
        _vars.SetBuiltin("last_read_value", rx);
        if (!string.IsNullOrWhiteSpace(storeVar)) _vars.SetUser(storeVar, rx);
    }

    // ──────────────────────── DAQ Acquire ────────────────────────

    /// <summary>
    /// The whole acquire lifecycle: validate, set the firmware timeout, START, consume the stream
    /// in the background while the step awaits capture-end OR cancellation, then STOP in a finally (every exit path), and
    /// publish the capture to the run-scoped runtime.
    /// </summary>
    private async Task<DaqCapture> RunDaqAcquireAsync(TestStep step, CancellationToken ct)
    {
        var conn = RequireBoard(step);
        var ch1 = ParsePin(step.DaqChannel1, "DAQ channel 1");
        // "None" or an empty string means single-channel, marked by -1.
        int ch2 = step.DaqChannel2 is "None" or "" ? -1 : ParsePin(step.DaqChannel2, "DAQ channel 2");
        if (ch2 >= 0 && ch2 == ch1) throw new SequencerRuntimeException("DAQ Channel 2 must differ from Channel 1.");

        var rate = ResolveIntArg(step.DaqFrequency, "DAQ frequency");
        // 1–100 Hz for 1–300 s, so one channel holds at most 100 × 300 = 30000 samples.
        if (rate is < 1 or > 100) throw new SequencerRuntimeException($"DAQ frequency {rate} Hz is out of range 1–100.");
        var seconds = ResolveIntArg(step.DaqDuration, "DAQ duration");
        if (seconds is < 1 or > 300) throw new SequencerRuntimeException($"DAQ duration {seconds} s is out of range 1–300.");

        // Read once, so every sample of this capture shares the same reference voltage.
        var vref = conn.Analog?.Vref ?? conn.Board.VrefDefault;          // captured once; constant for the capture
        // Module config: shown label outranks the raw name on the capture's channel headers.
        var label1 = conn.Analog?.Channels.FirstOrDefault(c => c.ChannelNumber == ch1)?.CustomLabel ?? "";
        var label2 = ch2 >= 0 ? conn.Analog?.Channels.FirstOrDefault(c => c.ChannelNumber == ch2)?.CustomLabel ?? "" : "";

        var ch1Buf = new List<double>();
        var ch2Buf = ch2 >= 0 ? new List<double>() : null;
        var sampleLock = new object();
        var svc = new DaqStreamService();
        var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Called on the stream's thread; the lock keeps the buffers consistent with the snapshot
        // taken after the stream stops. Channel 2 only grows when a second value arrives, so the
        // two counts can differ.
        Action<double, double?> onSample = (v1, v2) => { lock (sampleLock) { ch1Buf.Add(v1); if (ch2Buf is not null && v2 is not null) ch2Buf.Add(v2.Value); } };
        // The stream ending on its own, or on the firmware timeout, completes the wait below.
        Action<bool> onStopped = wasTimeout => tcs.TrySetResult(wasTimeout);
        svc.OnSample += onSample;
        svc.OnStopped += onStopped;

        // Set the firmware-abort ceiling BEFORE starting (Sequencer-owned — the Sequencer must not depend on DaqViewModel
        // timing); nothing reads it back.
        conn.Serial.SendCommand($"DAQ:TIMEOUT {seconds}", 1000);
        var startCmd = ch2 >= 0 ? $"DAQ:START {ch1},{ch2},{rate}" : $"DAQ:START {ch1},{rate}";
        // Written raw because the answer is a sample stream rather than a single reply; the log
        // line keeps the TX visible in the serial log.
        conn.Serial.AppendLog("TX: " + startCmd);
        conn.Serial.WriteRaw(startCmd);
        svc.Start(conn.Serial, vref);
        Console($"↧ DAQ acquiring A{ch1}{(ch2 >= 0 ? $",A{ch2}" : "")} @ {rate} Hz for {seconds} s…");

        var sw = Stopwatch.StartNew();                                    // host side — PC clock, line-rate granularity
        bool stopRequested = false;
        try
        {
            while (true)
            {
                // Polls every 150 ms to refresh the progress text; the delay ignores ct, so a Stop
                // is noticed within one interval.
                var finished = await Task.WhenAny(tcs.Task, Task.Delay(DaqProgressIntervalMs));
                // Clamped to the requested duration, so the display never goes past e.g. "300.0s /
                // 300s".
                StatusProgress?.Invoke($"Acquiring A{ch1}… {Math.Min(sw.Elapsed.TotalSeconds, seconds).ToString("F1", CultureInfo.InvariantCulture)}s / {seconds}s");
                if (ReferenceEquals(finished, tcs.Task)) break;
                if (ct.IsCancellationRequested) { stopRequested = true; break; }   // user Stop — fall to finally
            }
        }
        finally
        {
            // Each cleanup call has its own try, so a failing port does not skip the rest, and the
            // handlers are always detached so the service can no longer write into the buffers.
            try { conn.Serial.AppendLog("TX: DAQ:STOP"); } catch { }   // always
            try { conn.Serial.WriteRaw("DAQ:STOP"); } catch { }
            try { svc.Stop(conn.Serial); } catch { }
            try { conn.Serial.FlushBuffers(); } catch { }
            svc.OnSample -= onSample; svc.OnStopped -= onStopped;
        }

        // Thrown only after cleanup, so the board is stopped before the run is marked as stopped.
        if (stopRequested) throw new OperationCanceledException(ct);    // a user Stop aborts the RUN, not just the step

        DaqCapture capture;
        // Snapshot under the lock, so no late sample lands during the copy.
        lock (sampleLock) capture = new DaqCapture(ch1Buf.ToArray(), ch2Buf?.ToArray(), rate, ch1, ch2, label1, label2, vref);
        _daq.Last = capture;                                              // run-scoped
        // The step property is bound by the UI, so it is set through the dispatcher.
        _ui(() => step.DaqCapture = capture);                             // owning step's result panel live-links the object
        return capture;
    }

    /// <summary>Human label for output lines: the step's user name, else the readable step type + block.</summary>
    private static string StepLabel(TestStep step)
        => !string.IsNullOrWhiteSpace(step.Name) ? step.Name : $"{step.ActionDisplay} · {step.Summary}";

    /// <summary>
    /// A Fail with a message reads "FAIL (msg)"; a None result shows its measured text, or "done"
    /// when there is none.
    /// </summary>
    private static string ResultText(StepResultStatus status, string measured) => status switch
    {
        StepResultStatus.Pass => "PASS",
        StepResultStatus.Fail => string.IsNullOrEmpty(measured) ? "FAIL" : "FAIL (" + measured + ")",
        StepResultStatus.Skip => "SKIP",
        _ => string.IsNullOrEmpty(measured) ? "done" : measured
    };

    // ─────────────────────────── loops ───────────────────────────

    private sealed class LoopFrame
    {
        public int Start;
        public int End;
        public bool IsWhile;
        public int Count;                 // for-style: resolved once at the starter
        public int Iteration;             // 1-based
        public string IndexName = "";     // "" for unnamed loops
        public TestStep Marker = null!;
    }

    /// <summary>Opens a loop: sets the index builtin, judges while-conditions, counts for-iterations, records the Skip case.</summary>
    private int EnterLoop(TestStep start, int pc, int endIndex, Stack<LoopFrame> loops, IReadOnlyList<TestStep> steps,
        List<ExecutedStepRecord> trace, CancellationToken ct)
    {
        var enclosing = IterationPathOf(loops);
        // A skipped loop goes on after its End; an unmatched loop's body reaches the plan's end.
        var skipTo = endIndex >= 0 ? endIndex + 1 : steps.Count;
        var frame = new LoopFrame
        {
            Start = pc,
            End = endIndex,
            Marker = start,
            Iteration = 1,
            IndexName = string.IsNullOrWhiteSpace(start.LoopName) ? "" : start.LoopName + "_index"
        };
        // The index reads 1 during the first pass; a skipped loop sets it to 0.
        if (frame.IndexName.Length > 0) _vars.SetBuiltin(frame.IndexName, 1L);          // <LoopName>_index = 1 from the first pass

        // Only the exact text "While" selects a while loop; any other mode is count-based.
        if (start.LoopMode == "While")
        {
            frame.IsWhile = true;
            if (!_expr.EvaluateBool(start.LoopCondition, _vars))                        // false on entry → skip
            {
                if (frame.IndexName.Length > 0) _vars.SetBuiltin(frame.IndexName, 0L);
                SetResult(start, StepResultStatus.Skip, "0×", 0);
                RecordSkippedLoop(start, endIndex, enclosing, steps, trace);
                Console($"↻ {LoopLabel(start)}: condition false — skipped");
                return skipTo;
            }
        }
        else
        {
            // Resolved once on entry with Math.Round's default midpoint-to-even rule, then cast to
            // int, so 2.5 gives 2 passes and 3.5 gives 4; later changes to the count expression do
            // not affect this loop.
            frame.Count = (int)Math.Round(_expr.EvaluateNumber(start.LoopCount, _vars));// resolved ONCE
            if (frame.Count < 1)                                                         // Count=0 → skip, never "run once"
            {
                if (frame.IndexName.Length > 0) _vars.SetBuiltin(frame.IndexName, 0L);
                SetResult(start, StepResultStatus.Skip, "0×", 0);
                RecordSkippedLoop(start, endIndex, enclosing, steps, trace);
                Console($"↻ {LoopLabel(start)}: 0 iterations — skipped");
                return skipTo;
            }
        }

        // The start marker is traced once per entry, not once per pass.
        SetResult(start, StepResultStatus.None, frame.IsWhile ? "while" : $"×{frame.Count}", 0);
        trace.Add(MakeRecord(start, enclosing, StepResultStatus.None, frame.IsWhile ? "while" : $"×{frame.Count}", 0));
        Console($"↻ {LoopLabel(start)}: {(frame.IsWhile ? "while" : $"×{frame.Count}")} — iteration 1");

        // Pushed after recording, so the start row carries the enclosing path, not its own
        // iteration.
        loops.Push(frame);
        return pc + 1;
    }

    /// <summary>Skipped loop body: one trace row for the start (Skip) and one for the end (not executed → no result).</summary>
    private static void RecordSkippedLoop(TestStep start, int endIndex, string enclosing,
        IReadOnlyList<TestStep> steps, List<ExecutedStepRecord> trace)
    {
        trace.Add(MakeRecord(start, enclosing, StepResultStatus.Skip, "0×", 0));
        if (endIndex >= 0 && endIndex < steps.Count)
            trace.Add(MakeRecord(steps[endIndex], enclosing, StepResultStatus.None, "", 0));
    }

    /// <summary>Closes the innermost active loop: re-evaluate while-conditions, otherwise advance for-counters.</summary>
    private int ExitLoop(int pc, int startIndex, Stack<LoopFrame> loops, IReadOnlyList<TestStep> steps,
        List<ExecutedStepRecord> trace, CancellationToken ct)
    {
        // An End with no open loop is passed over.
        if (loops.Count == 0)
            return pc + 1;                                                               // stray End with no open start — skip

        var frame = loops.Peek();
        bool again;
        if (frame.IsWhile)
        {
            // For a while loop, the counter and the index builtin advance before the condition is
            // evaluated, so after pass 3 the condition already sees <LoopName>_index = 4. Passing
            // 100000 iterations throws, which the run loop records as a failed step.
            frame.Iteration++;
            if (frame.Iteration > MaxWhileIterations) throw new SequencerRuntimeException("While loop exceeded 100000 iterations — aborted.");
            if (frame.IndexName.Length > 0) _vars.SetBuiltin(frame.IndexName, (long)frame.Iteration);
            again = _expr.EvaluateBool(frame.Marker.LoopCondition, _vars);              // false BEFORE entering a pass → exit now
        }
        else
        {
            frame.Iteration++;
            // With Count 3, passes 1, 2 and 3 run. After the third, Iteration becomes 4 and the
            // loop exits; the index builtin is only written when another pass follows, so it stays
            // at 3.
            again = frame.Iteration <= frame.Count;
            if (again && frame.IndexName.Length > 0) _vars.SetBuiltin(frame.IndexName, (long)frame.Iteration);
        }

        if (again)
        {
            Console($"↻ {LoopLabel(frame.Marker)}: iteration {frame.Iteration}");
            // Jumps to the step after the start marker, so the start is not re-run: no new trace
            // row, no new count and no index reset on later passes.
            return frame.Start + 1;
        }

        // The End marker is traced once, on final exit, with the path of the enclosing loops after
        // the pop.
        loops.Pop();
        trace.Add(MakeRecord(steps[pc], IterationPathOf(loops), StepResultStatus.None, "", 0));   // the End marker itself (its own pass done)
        return pc + 1;
    }

    /// <summary>Outermost-first "1.2" prefix — "" at top level. Derived from the frame stack: the frames are exactly the open clones.</summary>
    private static string IterationPathOf(Stack<LoopFrame> loops)
        => loops.Count == 0 ? string.Empty : string.Join(".", loops.Reverse().Select(f => f.Iteration.ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Step 7 inside outer pass 2 and inner pass 3 is numbered "7.2.3".
    /// </summary>
    private static ExecutedStepRecord MakeRecord(TestStep step, string iterationPath, StepResultStatus status, string measured, double elapsedMs)
    {
        var numbering = step.StepNumber.ToString(CultureInfo.InvariantCulture);
        if (iterationPath.Length > 0) numbering += "." + iterationPath;
        return new ExecutedStepRecord(step, numbering, iterationPath, status, measured, elapsedMs, DateTime.Now);
    }

    private static string LoopLabel(TestStep start)
        => !string.IsNullOrWhiteSpace(start.LoopName) ? start.LoopName : "loop";

    /// <summary>Index-based pair table from a balance stack: matching end per start, start per end.</summary>
    private static (int[] endOf, int[] startOf) BuildLoopTable(IReadOnlyList<TestStep> steps)
    {
        var n = steps.Count;
        var endOf = new int[n];
        var startOf = new int[n];
        // Unmatched markers keep -1; an End with no open start pairs with nothing.
        for (var i = 0; i < n; i++) { endOf[i] = -1; startOf[i] = -1; }
        var stack = new Stack<int>();
        for (var i = 0; i < n; i++)
        {
            if (steps[i].Action == StepType.LoopStart) stack.Push(i);
            else if (steps[i].Action == StepType.LoopEnd && stack.Count > 0)
            {
                var s = stack.Pop();
                endOf[s] = i;
                startOf[i] = s;
            }
        }
        return (endOf, startOf);
    }

    // ─────────────────────────── result plumbing ───────────────────────────

    private void SetExecuting(TestStep step, bool on) => _ui(() => step.IsExecuting = on);

    private void SetResult(TestStep step, StepResultStatus status, string measured, double elapsedMs)
        => _ui(() =>
        {
            // Result is created on first use, on the UI thread.
            var result = step.Result ??= new StepResult();
            result.Status = status;
            result.MeasuredValue = measured;
            result.ElapsedMs = elapsedMs;
            result.Timestamp = DateTime.Now;
        });

    /// <summary>
    /// Messages longer than 40 characters are cut to 40 plus "…", so a 50-character message shows
    /// 41 characters.
    /// </summary>
    private static string Truncate(string s) => s.Length > 40 ? s[..40] + "…" : s;
}
