using System.Globalization;
using System.Windows.Data;

namespace AiTrader.Views.Converters;

/// <summary>Resource key InverseBool: bool → !bool both ways (e.g. a radio button bound to the opposite mode).</summary>
public sealed class InverseBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is not true;
}
