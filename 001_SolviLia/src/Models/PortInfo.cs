using System.Linq;
using System.Management;
using SolviLia.Services;

namespace SolviLia.Models;

/// <summary>
/// Represents a serial port discovered on the host machine,
/// optionally annotated with arduino detection results.
/// </summary>
public class PortInfo
{
    /// <summary>Port name as reported by the OS.</summary>
    public string PortName { get; }

    /// <summary>Device description (e.g. from WMI: "Arduino Uno (COM4)").</summary>
    public string Description { get; }

    /// <summary>Board definition if an Arduino was identified; null otherwise.</summary>
    public BoardDefinition? DetectedBoard { get; }

    /// <summary>True if this port has a confirmed Arduino board attached.</summary>
    public bool IsArduino => DetectedBoard != null;

    /// <summary>
    /// PortName and Description are kept exactly as passed in and cannot be changed later.
    /// </summary>
    public PortInfo(string portName, string description)
    {
        PortName = portName;
        Description = description;
        // Board detection runs only once, here, from the description text alone. DetectedBoard,
        // IsArduino and ToString all reflect that single result.
        DetectedBoard = BoardDefinitionService.Instance.DetectFromDescription(description);
    }

    /// <summary>Combo box display: port name with the board name if detected, the port name alone otherwise.</summary>
    public override string ToString() =>
        DetectedBoard != null
            ? $"{PortName} — {DetectedBoard.DisplayName}"
            : PortName;
}
