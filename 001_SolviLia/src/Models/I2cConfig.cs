/*
 * I2C settings: the mode name, master speed, the slave address and a list of labelled device
 * addresses.
 */
namespace SolviLia.Models
{
    public class I2cConfig
    {
        public string Mode { get; set; } = "Disabled";
        public int MasterSpeed { get; set; }
        /// <summary>
        /// The slave address is stored as hex text, while device addresses below are ints.
        /// </summary>
        public string SlaveAddress { get; set; } = "0x42";
        public List<I2cDeviceEntry> Devices { get; set; } = new();
    }

    public class I2cDeviceEntry
    {
        public int Address { get; set; }
        public string Label { get; set; } = "";
    }
}
