/*
 * Maps a boxed true to TrueValue, and anything else, including null, false or a non-bool, to
 * FalseValue. Both target values have public setters.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AiTrader.Views.Converters;

/// <summary>true → <see cref="TrueValue"/>, anything else → <see cref="FalseValue"/>.</summary>
public sealed class BooleanToVisibilityConverter : IValueConverter
{
    public Visibility TrueValue { get; set; } = Visibility.Visible;
    public Visibility FalseValue { get; set; } = Visibility.Collapsed;

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? TrueValue : FalseValue;

    /// <summary>
    /// Going back yields true only for exactly TrueValue, so FalseValue or any other Visibility
    /// gives false.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Visibility v && v == TrueValue;
}
