/*
 * Maps a bool to a new SolidColorBrush, taking the two colors from the parameter or from built-in
 * RGB defaults. Null or non-bool input gets the false color.
 */
using System.Windows.Data;
using System.Windows.Media;

namespace SolviLia.Converters;

/// <summary>Converts bool to a SolidColorBrush. Use ConverterParameter="TrueHex|FalseHex" (e.g. "#4EC9B0|#585870").</summary>
public class BoolToBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        bool val = value is bool b && b;
        // A '|' guarantees Split returns at least two parts, so parts[1] exists. Segments after
        // the second are ignored, and the part used must be color text that ColorConverter can
        // parse.
        if (parameter is string s && s.Contains('|'))
        {
            string[]? parts = s.Split('|');
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(val ? parts[0] : parts[1]));
        }
        return val
            ? new SolidColorBrush(Color.FromRgb(0x4E, 0xC9, 0xB0))
            : new SolidColorBrush(Color.FromRgb(0x50, 0x50, 0x58));
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}
