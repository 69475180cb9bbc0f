/*
 * Digital I/O page settings: polling interval, one entry per pin, the channels plotted on the
 * graph, the graph buffer size and the CSV separator name.
 */
namespace SolviLia.Models
{
    public class DioConfig
    {
        public bool ShowEnabledOnly { get; set; }
        public int AutoReadInterval { get; set; } = 1000;
        public bool GraphCollapsed { get; set; }
        public List<DioPinConfig> Pins { get; set; } = new();
        public List<int> GraphChannels { get; set; } = new();
        public int GraphBufferSize { get; set; } = 50000;
        public string CsvSeparator { get; set; } = "semicolon";
    }

    public class DioPinConfig
    {
        public int Pin { get; set; }
        /// <summary>
        /// A new pin entry starts enabled and set to input, unlike analog channel entries, which
        /// start disabled.
        /// </summary>
        public bool Enabled { get; set; } = true;
        public string Direction { get; set; } = "input";
        public string Label { get; set; } = "";
    }
}
