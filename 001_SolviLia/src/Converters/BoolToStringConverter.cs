/*
 * Maps a bool to text. A "True|False" style parameter wins over the TrueValue and FalseValue
 * properties, which fall back to "True" and "False" when null.
 */
using System.Windows.Data;

namespace SolviLia.Converters;

/// <summary>Converts bool to a string with customizable true/false values.</summary>
public class BoolToStringConverter : IValueConverter
{
    public string? TrueValue { get; set; }
    public string? FalseValue { get; set; }

    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        bool val = value is bool b && b;
        // Example: parameter "On|Off" with true gives "On". A parameter without '|' is ignored,
        // and any value that is not a bool reads as false.
        if (parameter is string s && s.Contains('|'))
        {
            string[]? parts = s.Split('|');
            return val ? parts[0] : parts[1];
        }
        return val ? (TrueValue ?? "True") : (FalseValue ?? "False");
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}
