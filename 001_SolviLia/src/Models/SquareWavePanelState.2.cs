using System.Collections.Generic;

namespace SolviLia.Models;
public class SquareWavePanelState
{
    public bool ShowEnabledOnly { get; set; }
    public bool GraphCollapsed { get; set; }
    public List<PinSnapshot> Pins { get; set; } = new();
    /// <summary>
    /// Saves only settings; busy, running and conflict status are left out.
    /// </summary>
    public record PinSnapshot(int PinNumber, bool IsEnabled, string CustomLabel, int FrequencyHz);
}
