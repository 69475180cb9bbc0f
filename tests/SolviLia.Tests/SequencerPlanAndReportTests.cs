using SolviLia.Models.Sequencer;
using SolviLia.Services.Sequencer;

namespace SolviLia.Tests;

public sealed class SequencerPlanAndReportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("solvilia-seq-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void SavedPlan_OpensWithItsStepsParametersLimitsAndVariables()
    {
        var plan = new TestPlan
        {
            StopOnFirstFailure = true,
            Variables = { new SequencerVariable("limit", VariableType.Float, "3.3") { ViewMode = "ASCII" } },
            Steps =
            {
                new TestStep
                {
                    Action = StepType.ReadAnalog, Name = "VCC", BoardLabel = "DUT", AnalogChannel = "0", StoreIn = "vcc",
                    Limit = new StepLimit { Mode = LimitMode.Formula, Formula = "value > limit", UseRange = true, RangeMax = "limit" },
                },
                new TestStep { Action = StepType.LoopStart, LoopName = "i", LoopCount = "3", Breakpoint = true, Enabled = false },
            },
        };
        var path = Path.Combine(_dir, "plan.json");

        SequencerPlanService.Save(plan, path);
        var back = SequencerPlanService.Load(path);

        Assert.Contains("\"Action\": \"ReadAnalog\"", File.ReadAllText(path));
        Assert.True(back.StopOnFirstFailure);
        var v = Assert.Single(back.Variables);
        Assert.Equal(("limit", VariableType.Float, "3.3"), (v.Name, v.Type, v.InitialValue));
        Assert.Equal([StepType.ReadAnalog, StepType.LoopStart], back.Steps.Select(s => s.Action));
        var read = back.Steps[0];
        Assert.Equal((plan.Steps[0].Id, "VCC", "DUT", "0", "vcc"), (read.Id, read.Name, read.BoardLabel, read.AnalogChannel, read.StoreIn));
        Assert.Equal((LimitMode.Formula, "value > limit", true, "limit"), (read.Limit.Mode, read.Limit.Formula, read.Limit.UseRange, read.Limit.RangeMax));
        var loop = back.Steps[1];
        Assert.Equal(("i", "3", true, false), (loop.LoopName, loop.LoopCount, loop.Breakpoint, loop.Enabled));
    }

    [Fact]
    public void OldPlanFile_ReadsAssertAsCheck()
    {
        var path = Path.Combine(_dir, "old.json");
        File.WriteAllText(path, """{ "Steps": [ { "Action": "Assert", "Params": { "assertExpression": "x == 1" } } ] }""");

        var step = Assert.Single(SequencerPlanService.Load(path).Steps);

        Assert.Equal((StepType.Check, "x == 1"), (step.Action, step.AssertExpression));
    }

    [Fact]
    public async Task RunReport_CsvHasTheHeaderAndOneRowPerTracedStep()
    {
        var steps = SequencerEngineTests.Plan(
            new TestStep { Action = StepType.Check, Name = "first; check", AssertExpression = "1 == 1" },
            new TestStep { Action = StepType.Log, Message = "done", IncludeInReport = true },
            new TestStep { Action = StepType.Check, AssertExpression = "1 == 2" });
        var outcome = await SequencerEngineTests.Run(steps, []);
        var report = SequencerReportService.BuildReport(outcome, "plan", [new ReportBoard("DUT", "Uno", "COM3", "1.0")]);
        var path = Path.Combine(_dir, SequencerReportService.ResolveFileName("{session}_{verdict}", report) + ".csv");

        SequencerReportService.WriteCsv(report, path);

        var lines = File.ReadAllLines(path);
        Assert.Equal("plan_FAIL.csv", Path.GetFileName(path));
        Assert.Equal(["# SolviLia Sequencer Report", "# Session: plan"], lines[..2]);
        Assert.Equal("# Verdict: FAIL  (1/2 checks passed, 1 failed)", lines[3]);
        Assert.Equal("Step #;Iteration;Name;Board;Action;Params;Limit;Result;Measured;Elapsed;Timestamp", lines[6]);
        Assert.Equal(3, lines.Length - 7);
        Assert.StartsWith("1;;\"first; check\";;Check;1 == 1;—;PASS;;", lines[7]);
        Assert.StartsWith("2;;log: done;;Log;log: done;—;;;", lines[8]);
        Assert.StartsWith("3;;1 == 2;;Check;1 == 2;—;FAIL;;", lines[9]);
        Assert.Equal(["done"], report.Narrative);
    }
}
