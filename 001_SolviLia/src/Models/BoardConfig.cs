/*
 * Describes one configured board: its label, port, board id, reference voltage, one settings
 * object per peripheral, and the last connection time.
 */
using System.Text.Json.Serialization;

namespace SolviLia.Models
{
    public class BoardConfig
    {
        public string Label { get; set; } = "";
        public string PortName { get; set; } = "";

        /// <summary>
        /// System.Text.Json reads and writes this property under the key boardType, not BoardId; a
        /// new instance holds the id uno.
        /// </summary>
        [JsonPropertyName("boardType")]
        public string BoardId { get; set; } = "uno";

        public double Vref { get; set; } = 5.0;
        public DioConfig Dio { get; set; } = new();
        public AnalogConfig Analog { get; set; } = new();
        public PwmConfig Pwm { get; set; } = new();
        public SquareWaveConfig SquareWave { get; set; } = new();
        public SpiConfig Spi { get; set; } = new();
        public DaqConfig Daq { get; set; } = new();
        public I2cConfig I2c { get; set; } = new();
        public UartConfig Uart { get; set; } = new();
        /// <summary>
        /// Stays null until a connection time is assigned.
        /// </summary>
        public DateTime? LastConnected { get; set; }
    }
}
