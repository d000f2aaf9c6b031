/*
 * Hosts the calendar-follow view model in a borderless-style window that is dragged by its title
 * bar and shut by its own close button.
 */
using System.Windows;
using System.Windows.Input;
using AiTrader.ViewModels.CalendarFollow;

namespace AiTrader.Views.CalendarFollow;

public partial class CalendarFollowRunWindow : Window
{
    public CalendarFollowRunWindow(CalendarFollowViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove only works while the left button is down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
