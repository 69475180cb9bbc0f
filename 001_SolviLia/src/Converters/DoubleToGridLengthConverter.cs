using System.Windows;
using System.Windows.Data;

namespace SolviLia.Converters;

/// <summary>Converts a double value to a GridLength (pixel-based). Auto if not a double.</summary>
public class DoubleToGridLengthConverter : IValueConverter
{
    /// <summary>
    /// Null, int and other non-double values give Auto rather than a pixel width.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is double d ? new GridLength(d) : GridLength.Auto;

    /// <summary>
    /// For Auto or Star lengths this returns the stored factor, not pixels.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is GridLength gl ? gl.Value : 0.0;
}
