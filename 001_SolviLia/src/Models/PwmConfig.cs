/*
 * PWM page settings: a display filter, the graph collapse flag, and per-pin enable state, duty
 * cycle and label.
 */
namespace SolviLia.Models
{
    public class PwmConfig
    {
        public bool ShowEnabledOnly { get; set; }
        public bool GraphCollapsed { get; set; }
        /// <summary>
        /// Pins are keyed by string rather than by int.
        /// </summary>
        public Dictionary<string, PwmPinConfigEntry> Pins { get; set; } = new();
    }

    public class PwmPinConfigEntry
    {
        public bool Enabled { get; set; }
        public int DutyCycle { get; set; }
        public string Label { get; set; } = "";
    }
}
