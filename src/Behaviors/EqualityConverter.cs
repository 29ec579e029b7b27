using System.Globalization;
using System.Windows.Data;

namespace RenameFine.App.Behaviors;

/// <summary>
/// Gives true when every bound value equals the first, for the ticks of menu items that
/// stand for one value of a property.
/// </summary>
public sealed class EqualityConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values.Length > 1 && values.All(value => Equals(value, values[0]));

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
