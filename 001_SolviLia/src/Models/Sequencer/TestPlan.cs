/*
 * Serializable test plan holding a description, a creation time, variables, ordered steps and a
 * stop-on-failure flag.
 */
namespace SolviLia.Models.Sequencer;

public class TestPlan
{
    public string Description { get; set; } = string.Empty;
    public DateTime Created { get; set; } = DateTime.Now;
    public List<SequencerVariable> Variables { get; set; } = new();
    public List<TestStep> Steps { get; set; } = new();
    public bool StopOnFirstFailure { get; set; }
}
