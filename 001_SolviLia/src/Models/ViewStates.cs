/*
 * Snapshots of the digital I/O and data acquisition panels, built with init-only properties so
 * their values cannot change after the object initializer runs. They mirror DioConfig and
 * DaqConfig, and DioPanelState also records each pin's current value and whether auto-read is on.
 */
namespace SolviLia.Models
{
    // ══════════════════════════════════════════════════════════════════════
    // DioPanelState
    // ══════════════════════════════════════════════════════════════════════
    public class DioPanelState
    {
        public bool AutoReadEnabled  { get; init; }
        public bool ShowEnabledOnly  { get; init; }
        /// <summary>
        /// One immutable record per pin, holding its number, enable state, direction as a bool,
        /// current value and label.
        /// </summary>
        public List<PinSnapshot> Pins { get; init; } = new();

        public int   AutoReadIntervalMs { get; init; } = 1000;
        public bool  GraphCollapsed     { get; init; }
        public List<int> GraphChannels  { get; init; } = new();
        public int   GraphBufferSize    { get; init; } = 50000;
        public string CsvSeparator      { get; init; } = "semicolon";

        /// <summary>
        /// Being a record, two snapshots with the same field values compare as equal.
        /// </summary>
        public record PinSnapshot(
            int    PinNumber,
            bool   IsEnabled,
            bool   IsOutput,
            bool   Value,
            string CustomLabel);
    }

    // ══════════════════════════════════════════════════════════════════════
    // DaqPanelState
    // ══════════════════════════════════════════════════════════════════════
    public class DaqPanelState
    {
        public int Channel1 { get; init; }
        /// <summary>
        /// Unlike DaqConfig, channels here are plain ints rather than nullable; Channel2 starts at
        /// -1 and Channel1 at 0.
        /// </summary>
        public int    Channel2       { get; init; } = -1;
        public string Channel1Label  { get; init; } = "";
        public string Channel2Label  { get; init; } = "";
        public int FrequencyHz { get; init; }
        /// <summary>
        /// Starts at 30, the same as DaqConfig.TimeoutSeconds.
        /// </summary>
        public int    TimeoutSec        { get; init; } = 30;
    }
}
