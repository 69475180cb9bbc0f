/*
 * Captures analog tab settings in init-only properties, with defaults for anything left unset:
 * per-channel enable flag, label and optional formula, plus auto-read timing and graph options.
 */
using System.Collections.Generic;

namespace SolviLia.Models;

/// <summary>
/// Snapshot of the analog (AI0-AI7) tab state for session persistence and reporting.
/// </summary>
public class AnalogPanelState
{
    public bool AutoReadEnabled { get; init; }
    public int AutoReadIntervalMs { get; init; } = 1000;

    public List<ChannelSnapshot> Channels { get; init; } = new();

    /// <summary>
    /// The formula arguments default to off and empty, so a channel needs only its number, enable
    /// flag and label.
    /// </summary>
    public record ChannelSnapshot(int ChannelNumber, bool IsEnabled, string CustomLabel,
        bool IsFormulaEnabled = false, string FormulaExpression = "", string FormulaUnit = "");

    public List<int> GraphChannels { get; init; } = new();
    public int GraphBufferSize { get; init; } = 50000;
    public bool ShowEnabledOnly { get; init; }
    public bool GraphCollapsed { get; init; }
    /// <summary>
    /// Stores the separator as a word, not as the character itself.
    /// </summary>
    public string CsvSeparator { get; init; } = "semicolon";

    public string GraphMode { get; init; } = "Voltage";
    public string VoltageYAxisMode { get; init; } = "FullScale";
    public string ConvertedYAxisMode { get; init; } = "FullScale";
}
