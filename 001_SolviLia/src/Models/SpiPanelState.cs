using System.Collections.Generic;

namespace SolviLia.Models
{
    /// <summary>
    /// Stato persistibile del pannello SPI: la lista degli slave registrati
    /// e la copia dell'EEPROM letta all'ultimo refresh.
    /// </summary>
    public class SpiPanelState
    {
        /// <summary>
        /// Elenco slave registrati nel panel.
        /// </summary>
        public List<SpiDeviceEntry> SlaveDevices { get; set; } = new();

        /// <summary>
        /// Ultimo dump EEPROM letto dalla board.
        /// </summary>
        public string EepromSnapshot { get; set; } = "SPI:OFF";

        /// <summary>
        /// Singolo slave registrato: pin CS, etichetta libera e livello
        /// attivo del CS.
        /// </summary>
        public record SpiDeviceEntry(int CsPin, string Label, int CsActive = 1);
    }
}
