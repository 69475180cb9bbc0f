using System.Windows.Data;

namespace SolviLia.Converters;

/// <summary>Returns true if all bool values in the MultiBinding are true.</summary>
public class AllTrueConverter : IMultiValueConverter
{
    /// <summary>
    /// Any non-bool value, such as DependencyProperty.UnsetValue during binding, counts as false.
    /// An empty array gives true.
    /// </summary>
    public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => values.All(v => v is bool b && b);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        => throw new NotImplementedException();
}
