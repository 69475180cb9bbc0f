using SolviLia.Models.Sequencer;

namespace SolviLia.Services.Sequencer;

/// <summary>The last DAQ capture of one run, read by DAQ Analyze steps and the daq_*() functions.</summary>
public sealed class DaqRunContext
{
    public DaqCapture? Last { get; set; }
}
