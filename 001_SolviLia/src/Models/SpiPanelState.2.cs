using System.Collections.Generic;

namespace SolviLia.Models;

/// <summary>
/// Snapshot of SPI panel state.
/// </summary>
public class SpiPanelState
{
    /// <summary>EEPROM format for last known SPI state.</summary>
    public string EepromSnapshot { get; set; } = "SPI:OFF";

    /// <summary>List of CS pin and device mappings.</summary>
    public List<SpiDeviceEntry> SlaveDevices { get; set; } = new();

    /// <summary>A single CS pin and device label entry.</summary>
    /// <param name="CsPin">Pin number (14–19 for A0–A5).</param>
    /// <param name="Label">Device description (e.g., "Sensor A", "Relay").</param>
    /// <param name="CsActive">0 = active low, 1 = active high.</param>
    public record SpiDeviceEntry(int CsPin, string Label, int CsActive = 1);
}
