/*
 * Shows an element for true and collapses it, so it takes no layout space, for false, null or any
 * non-bool value.
 */
using System.Windows;
using System.Windows.Data;

namespace SolviLia.Converters;

/// <summary>Converts bool to Visibility. Use ConverterParameter="Invert" to flip the result.</summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        bool val = value is bool b && b;
        // The match is exact and case-sensitive, so "invert" does nothing. With "Invert", null
        // input becomes Visible.
        if (parameter?.ToString() == "Invert") val = !val;
        return val ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}
