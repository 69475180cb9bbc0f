using System.Collections.Generic;

namespace SolviLia.Models;

/// <summary>
/// Immutable snapshot of PwmPanelViewModel UI state.
/// </summary>
public class PwmPanelState
{
    /// <summary>
    /// Defaults to an empty list, so a snapshot created without pins still has a non-null Pins.
    /// </summary>
    public List<PinSnapshot> Pins { get; init; } = new();
    public bool ShowEnabledOnly { get; init; }
    public bool GraphCollapsed { get; init; }

    /// <summary>Per-pin UI state (label, enabled, duty cycle).</summary>
    public record PinSnapshot(
        int PinNumber,
        bool IsEnabled,
        string CustomLabel,
        int DutyCycle);
}
