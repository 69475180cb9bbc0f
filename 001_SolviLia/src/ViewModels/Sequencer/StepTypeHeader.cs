/*
 * Immutable holder of a single name, set once in the constructor.
 */
namespace SolviLia.ViewModels.Sequencer
{
    public sealed class StepTypeHeader
    {
        public string Name { get; }

        public StepTypeHeader(string name) { Name = name; }
    }
}
