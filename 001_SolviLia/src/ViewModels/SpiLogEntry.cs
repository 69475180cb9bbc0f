using System;

namespace SolviLia.ViewModels
{
    public enum SpiLogType { Tx, Rx, Info, Error }

    public class SpiLogEntry
    {
        public string Timestamp { get; }
        public SpiLogType Type { get; }
        public string Message { get; }

        public SpiLogEntry(SpiLogType type, string message)
        {
            // Local time with milliseconds, fixed when the entry is created.
            Timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            Type      = type;
            Message   = message;
        }
    }

    /// <summary>
    /// Display-only entry bound to the SPI device console, with a bracketed
    /// timestamp and a prefix derived from the entry type.
    /// </summary>
    public class SpiDeviceLogEntry
    {
        public DateTime CreatedAt { get; }
        public string Timestamp { get; }
        public SpiLogType Type { get; }
        public string Prefix
        {
            // Any type other than Tx, Rx or Info, including members added later, shows "E:".
            get => Type switch
            {
                SpiLogType.Tx   => "TX:",
                SpiLogType.Rx   => "RX:",
                SpiLogType.Info => "•",
                _               => "E:",
            };
        }
        public string DataText { get; }

        public SpiDeviceLogEntry(SpiLogType type, string dataText)
        {
            CreatedAt = DateTime.Now;
            // The shown text has seconds only; CreatedAt keeps the full value.
            Timestamp = $"[{CreatedAt:HH:mm:ss}]";
            Type = type;
            DataText = dataText;
        }
    }

    /// <summary>One entry in the SPI device CS-pin ComboBox, flagged when the
    /// pin is in conflict.</summary>
    public sealed class SpiCsPinOption
    {
        public int    Pin        { get; }
        public string Display    { get; }
        public bool   IsConflict { get; }

        public SpiCsPinOption(int pin, string display, bool isConflict)
        {
            Pin = pin; Display = display; IsConflict = isConflict;
        }

        // ComboBox uses ToString() for the rendered text when no DataTemplate
        // is set. Without this override the rows show the type name
        // instead of the display label.
        public override string ToString() => Display;
    }
}
