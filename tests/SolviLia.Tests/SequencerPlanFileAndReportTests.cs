/*
 * Checks the plan file's StepType converter and the CSV report built from a run. The converter
 * writes a step action by name and reads old names, numbers and unknown names. The report test
 * runs a three-step plan through the engine, builds a report for one board, names the file from a
 * pattern and checks the CSV lines. Each test gets its own temp folder, which Dispose deletes.
 */
using System.Text.Json;
using SolviLia.Models.Sequencer;
using SolviLia.Services.Sequencer;

namespace SolviLia.Tests;

public sealed class SequencerPlanFileAndReportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("solvilia-seq-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A whole TestPlan cannot round-trip here: System.Text.Json reflects TestStep.IndentMargin, a
    // WPF Thickness. The step action's file form is the plan service's converter.
    [Fact]
    public void PlanFile_WritesTheActionByName_AndReadsOldForms()
    {
        var json = new JsonSerializerOptions { Converters = { new StepTypeJsonConverter() } };

        Assert.Equal("\"LoopStart\"", JsonSerializer.Serialize(StepType.LoopStart, json));
        // The old name Assert reads as Check, the number 1 reads as Wait, and an unknown name
        // reads as None instead of throwing.
        Assert.Equal(StepType.Check, JsonSerializer.Deserialize<StepType>("\"Assert\"", json));
        Assert.Equal(StepType.Wait, JsonSerializer.Deserialize<StepType>("1", json));
        Assert.Equal(StepType.None, JsonSerializer.Deserialize<StepType>("\"Teleport\"", json));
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
        // {session} becomes the plan name and {verdict} becomes FAIL, giving plan_FAIL.
        var path = Path.Combine(_dir, SequencerReportService.ResolveFileName("{session}_{verdict}", report) + ".csv");

        SequencerReportService.WriteCsv(report, path);

        var lines = File.ReadAllLines(path);
        Assert.Equal("plan_FAIL.csv", Path.GetFileName(path));
        Assert.Equal(["# SolviLia Sequencer Report", "# Session: plan"], lines[..2]);
        Assert.Equal("# Verdict: FAIL  (1/2 checks passed, 1 failed)", lines[3]);
        Assert.Equal("Step #;Iteration;Name;Board;Action;Params;Limit;Result;Measured;Elapsed;Timestamp", lines[6]);
        Assert.Equal(3, lines.Length - 7);
        // A name that contains ';' is quoted; "—" marks a step with no limit.
        Assert.StartsWith("1;;\"first; check\";;Check;1 == 1;—;PASS;;", lines[7]);
        // A Log step with no name uses its message as both Name and Params and has an empty
        // Result.
        Assert.StartsWith("2;;log: done;;Log;log: done;—;;;", lines[8]);
        Assert.StartsWith("3;;1 == 2;;Check;1 == 2;—;FAIL;;", lines[9]);
        // Narrative holds the messages of Log steps marked IncludeInReport.
        Assert.Equal(["done"], report.Narrative);
    }
}
