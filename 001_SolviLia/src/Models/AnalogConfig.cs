/*
 * Holds the analog page settings: reference voltage, polling interval, graph and Y-axis modes,
 * per-channel labels and formulas, and graph buffering and CSV export options. A new instance
 * starts with a 5.0 reference and a 1000 interval.
 */
namespace SolviLia.Models
{
    public class AnalogConfig
    {
        public bool ShowEnabledOnly { get; set; }
        public double Vref { get; set; } = 5.0;
        public int AutoReadInterval { get; set; } = 1000;
        public string GraphMode { get; set; } = "Voltage";
        public string VoltageYAxisMode { get; set; } = "FullScale";
        public string ConvertedYAxisMode { get; set; } = "FullScale";
        /// <summary>
        /// Channels are keyed by string, while Graph.Channels below lists channels as plain ints.
        /// </summary>
        public Dictionary<string, AnalogChannelData> Channels { get; set; } = new();
        public AnalogGraphConfig Graph { get; set; } = new();
    }

    public class AnalogChannelData
    {
        public bool Enabled { get; set; }
        public string Label { get; set; } = "";
        public bool IsFormulaEnabled { get; set; }
        /// <summary>
        /// The formula is stored as text with its unit beside it and is flagged by
        /// IsFormulaEnabled.
        /// </summary>
        public string FormulaExpression { get; set; } = "";
        public string FormulaUnit { get; set; } = "";
    }

    public class AnalogGraphConfig
    {
        public bool Collapsed { get; set; }
        public List<int> Channels { get; set; } = new();
        public int BufferSize { get; set; } = 50000;
        public string CsvSeparator { get; set; } = "semicolon";
    }
}
