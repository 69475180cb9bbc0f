/*
 * Per-channel UART settings: channel number, baud rate as text, a custom label, input and display
 * formats, line termination, line breaking, CSV separator and visibility.
 */
namespace SolviLia.Models
{
    public class UartConfig
    {
        public List<UartChannelConfig> Channels { get; set; } = new();
    }

    public class UartChannelConfig
    {
        public int ChannelNumber { get; set; }
        public string BaudRate { get; set; } = "9600";
        public string CustomLabel { get; set; } = "";
        public string TxInputMode { get; set; } = "ASCII";
        public string TxDisplayMode { get; set; } = "ASCII";
        public string RxDisplayMode { get; set; } = "ASCII";
        /// <summary>
        /// A new channel ends each transmitted line with carriage return and line feed.
        /// </summary>
        public string SelectedTermination { get; set; } = "\r\n";
        public string NewLineAt { get; set; } = "None";
        public string CsvSeparator { get; set; } = "semicolon";
        public bool IsVisible { get; set; } = true;
    }
}
