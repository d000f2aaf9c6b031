/*
 * Turns whether a bound value is null into a Visibility, for bindings that only flow one way.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace AiTrader.Views.Converters;

/// <summary>null → Hidden (keeps its layout space), any other value → Visible.</summary>
public sealed class NullToHiddenConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? Visibility.Hidden : Visibility.Visible;

    /// <summary>
    /// Binding.DoNothing leaves the source untouched if a binding ever writes back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
