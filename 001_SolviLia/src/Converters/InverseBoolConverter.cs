/*
 * Negates a bool in both directions. Null or non-bool input counts as false, so Convert and
 * ConvertBack both return true for it.
 */
using System.Windows.Data;

namespace SolviLia.Converters;

public class InverseBoolConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => !(value is bool b && b);

    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => !(value is bool b && b);
}
