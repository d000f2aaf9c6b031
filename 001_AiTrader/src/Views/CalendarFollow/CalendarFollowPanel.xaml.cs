/*
 * Forwards the panel's button clicks to callbacks the host assigns; the settings click also passes
 * the symbol of the run bound to that button.
 */
using System.Windows.Controls;
using AiTrader.ViewModels.CalendarFollow;

namespace AiTrader.Views.CalendarFollow;

public partial class CalendarFollowPanel : UserControl
{
    public Action? OpenDetails { get; set; }
    public Action<string>? OpenSettings { get; set; }

    public CalendarFollowPanel() => InitializeComponent();

    private void Details_Click(object sender, System.Windows.RoutedEventArgs e) => OpenDetails?.Invoke();
    private void Settings_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only a button whose DataContext is a run view model raises the callback; any other
        // sender, or an unset callback, does nothing.
        if (sender is Button b && b.DataContext is CalendarFollowRunViewModel r)
        {
            OpenSettings?.Invoke(r.Symbol);
        }
    }
}
