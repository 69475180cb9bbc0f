/*
 * Square-wave page settings: a display filter, the graph collapse flag, and per-pin enable state,
 * label and frequency.
 */
namespace SolviLia.Models
{
    public class SquareWaveConfig
    {
        public bool ShowEnabledOnly { get; set; }
        public bool GraphCollapsed { get; set; }
        public Dictionary<string, SquareWavePinConfigEntry> Pins { get; set; } = new();
    }

    public class SquareWavePinConfigEntry
    {
        public bool Enabled { get; set; }
        public string Label { get; set; } = "";
        /// <summary>
        /// A new entry uses 1000 Hz.
        /// </summary>
        public int FrequencyHz { get; set; } = 1000;
    }
}
