using System.IO;
using System.Text.Json;
using SolviLia.Models.Sequencer;
using SolviLia.ViewModels.Sequencer;

namespace SolviLia.Services.Sequencer;

/// <summary>
/// Round-trips a <see cref="TestPlan"/> with the live <see cref="SequencerViewModel"/>. Kept as a
/// thin facade over the VM export/import methods.
/// </summary>
public static class SequencerPlanService
{
    /// <summary>
    /// Holds no state of its own; the plan comes straight from the view model.
    /// </summary>
    public static TestPlan Capture(SequencerViewModel vm) => vm.ExportPlan();

    /// <summary>
    /// Hands the plan directly to the view model.
    /// </summary>
    public static void Apply(SequencerViewModel vm, TestPlan plan) => vm.ImportPlan(plan);

    /// <summary>Plan files are JSON; step actions are written by name.</summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, Converters = { new StepTypeJsonConverter() } };

    public static void Save(TestPlan plan, string path) => File.WriteAllText(path, JsonSerializer.Serialize(plan, Json));

    public static TestPlan Load(string path) => JsonSerializer.Deserialize<TestPlan>(File.ReadAllText(path), Json) ?? new TestPlan();
}
