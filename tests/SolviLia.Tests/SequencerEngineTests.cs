/*
 * Runs SequencerEngine with a fresh variable store, a dispatch delegate that calls each action
 * inline, and neither a board resolver nor an operator prompt. Plan numbers the steps before each
 * run, and Run is shared with the report tests. The tests check trace numbering inside loops, text
 * interpolated into the report log, check tallies, skipping after a failure, single-stepping and
 * ending a run.
 */
using SolviLia.Models.Sequencer;
using SolviLia.Services.Sequencer;

namespace SolviLia.Tests;

public class SequencerEngineTests
{
    /// <summary>Numbers the steps as the view model does before a run.</summary>
    internal static List<TestStep> Plan(params TestStep[] steps)
    {
        for (var i = 0; i < steps.Length; i++) steps[i].StepNumber = i + 1;
        return steps.ToList();
    }

    internal static Task<RunOutcome> Run(List<TestStep> steps, SequencerVariable[] vars, bool stopOnFirstFailure = false,
        CancellationToken ct = default)
        => new SequencerEngine(new SequencerExpressionService(), new VariableStore(), a => a())
            .RunAsync(steps, vars, stopOnFirstFailure, resolveBoard: null, operatorPrompt: null, ct);

    [Fact]
    public async Task BoardFreePlan_RunsTheLoopAndJudgesTheChecks()
    {
        // The start value "5" is replaced by the Assign step, so the loop sums from 0.
        var sum = new SequencerVariable("sum", VariableType.Int, "5");
        var steps = Plan(
            new TestStep { Action = StepType.Assign, Variable = "sum", AssignValue = "0" },
            new TestStep { Action = StepType.LoopStart, LoopName = "i", LoopCount = "3" },
            new TestStep { Action = StepType.MathOperation, Variable = "sum", Expression = "sum + i_index" },
            new TestStep { Action = StepType.Log, Message = "pass {i_index}: {sum}", IncludeInReport = true },
            new TestStep { Action = StepType.LoopEnd },
            new TestStep { Action = StepType.Check, AssertExpression = "sum == 6" },
            new TestStep { Action = StepType.Check, AssertExpression = "sum > 6" });

        var outcome = await Run(steps, [sum]);

        // Loop body steps are traced as step.iteration, such as "3.2", while LoopStart and LoopEnd
        // are traced once each.
        Assert.Equal(["1", "2", "3.1", "4.1", "3.2", "4.2", "3.3", "4.3", "5", "6", "7"], outcome.Trace.Select(t => t.Number));
        // i_index counts 1 to 3, so sum runs 0+1 = 1, then 3, then 6.
        Assert.Equal(["pass 1: 1", "pass 2: 3", "pass 3: 6"], outcome.ReportLog);
        Assert.Equal("6", sum.CurrentValue);
        // Only the two Check steps count. "sum > 6" fails at 6, so the run completes but does not
        // pass.
        Assert.Equal((true, false, 2, 1, "1/2 checks passed"),
            (outcome.Completed, outcome.Passed, outcome.Contributing, outcome.Failures, outcome.Summary));
        Assert.Equal([StepResultStatus.Pass, StepResultStatus.Fail], steps.Skip(5).Select(s => s.Result.Status));
    }

    [Fact]
    public async Task BoardStepWithoutBoard_FailsNotConnected_AndTheRunGoesOn()
    {
        var steps = Plan(
            new TestStep { Action = StepType.SetDigital, Pin = "13", BoardLabel = "DUT" },
            new TestStep { Action = StepType.Check, AssertExpression = "1 == 1" });

        // With no board resolver, the board step fails, its message goes in MeasuredValue, it
        // counts as a failure, and the next step still runs.
        var outcome = await Run(steps, []);

        Assert.Equal(StepResultStatus.Fail, steps[0].Result.Status);
        Assert.Equal("Board 'DUT' is not connected.", steps[0].Result.MeasuredValue);
        Assert.Equal(StepResultStatus.Pass, steps[1].Result.Status);
        Assert.Equal((2, 1), (outcome.Contributing, outcome.Failures));
    }

    [Fact]
    public async Task StopOnFirstFailure_SkipsTheRestAfterAFailingCheck()
    {
        var steps = Plan(
            new TestStep { Action = StepType.Check, AssertExpression = "1 > 2" },
            new TestStep { Action = StepType.Log, Message = "never", IncludeInReport = true },
            new TestStep { Action = StepType.Check, AssertExpression = "1 == 1" });

        var outcome = await Run(steps, [], stopOnFirstFailure: true);

        // Steps after the failure are marked Skip and still traced, but a skipped Check does not
        // count and a skipped Log writes nothing.
        Assert.Equal([StepResultStatus.Fail, StepResultStatus.Skip, StepResultStatus.Skip], steps.Select(s => s.Result.Status));
        Assert.Equal(["1", "2", "3"], outcome.Trace.Select(t => t.Number));
        Assert.Empty(outcome.ReportLog);
        Assert.Equal((true, false, 1, 1), (outcome.Completed, outcome.Passed, outcome.Contributing, outcome.Failures));
    }

    [Fact]
    public async Task ArmedStepping_ParksBeforeStep1_ThenEachStepRunsOneStep()
    {
        // The engine is built directly so ConsoleLine can be subscribed to and stepping armed
        // before RunAsync.
        var engine = new SequencerEngine(new SequencerExpressionService(), new VariableStore(), a => a());
        var parked = new SemaphoreSlim(0);
        // Released each time the engine announces a pause, so the test can wait for it to park.
        engine.ConsoleLine += line => { if (line.StartsWith("⏸ Paused at step")) parked.Release(); };
        var steps = Plan(
            new TestStep { Action = StepType.Check, AssertExpression = "1 == 1" },
            new TestStep { Action = StepType.Check, AssertExpression = "2 == 2" });

        // Arming before RunAsync makes the engine park before step 1 runs.
        engine.BeginStepping();
        var run = engine.RunAsync(steps, [], false, null, null, CancellationToken.None);

        Assert.True(await parked.WaitAsync(5000));
        Assert.Equal([StepResultStatus.None, StepResultStatus.None], steps.Select(s => s.Result.Status));
        // RequestStep runs exactly one step, then the engine parks again.
        engine.RequestStep();
        Assert.True(await parked.WaitAsync(5000));
        Assert.Equal([StepResultStatus.Pass, StepResultStatus.None], steps.Select(s => s.Result.Status));
        // RequestContinue ends stepping, and the remaining step runs without pausing.
        engine.RequestContinue();
        Assert.True((await run).Passed);
    }

    [Fact]
    public async Task SkippedLoopWithoutEnd_EndsTheRunInsteadOfGoingBackToStep1()
    {
        // A LoopStart with a count of 0 and no LoopEnd must jump past the end of the plan; the
        // 5-second token ends the test if the engine loops instead.
        var steps = Plan(
            new TestStep { Action = StepType.Check, AssertExpression = "1 == 1" },
            new TestStep { Action = StepType.LoopStart, LoopCount = "0" },
            new TestStep { Action = StepType.Log, Message = "never", IncludeInReport = true });

        using var stop = new CancellationTokenSource(5000);
        var outcome = await Run(steps, [], ct: stop.Token);

        Assert.True(outcome.Completed);
        // Step 3 lies inside the skipped loop, so it is never traced.
        Assert.Equal(["1", "2"], outcome.Trace.Select(t => t.Number));
        Assert.Empty(outcome.ReportLog);
    }
}
