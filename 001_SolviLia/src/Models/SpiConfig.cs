/*
 * SPI settings: a snapshot string that starts as SPI:OFF, and slave devices listed by chip-select
 * pin and label.
 */
namespace SolviLia.Models
{
    public class SpiConfig
    {
        public string EepromSnapshot { get; set; } = "SPI:OFF";
        public List<SpiSlaveDeviceEntry> SlaveDevices { get; set; } = new();
    }

    public class SpiSlaveDeviceEntry
    {
        public int CsPin { get; set; }
        public string Label { get; set; } = "";
        /// <summary>
        /// A new entry uses 1 as its active level, whereas BoardDefinition defaults
        /// SpiSlaveCsActive to 0.
        /// </summary>
        public int CsActive { get; set; } = 1;
    }
}
