using System.Collections.Generic;

namespace SolviLia.Models
{
    /// <summary>
    /// Stato persistibile del pannello Square Wave.
    /// </summary>
    public class SquareWavePanelState
    {
        /// <summary>
        /// Snapshot dei pin configurati per il generatore.
        /// </summary>
        public List<PinSnapshot> Pins { get; set; } = new List<PinSnapshot>();

        /// <summary>
        /// Filtro UI "Solo attivi" del card SquareWave. Default false (tutti).
        /// </summary>
        public bool ShowEnabledOnly { get; set; } = false;

        /// <summary>
        /// Stato collapsed del grafico waveform SquareWave. Default false.
        /// </summary>
        public bool GraphCollapsed { get; set; } = false;

        /// <summary>
        /// Snapshot di un pin Square Wave.
        /// </summary>
        public record PinSnapshot(int PinNumber, bool IsEnabled, string CustomLabel, int FrequencyHz);
    }
}
