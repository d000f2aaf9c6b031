/*
 * Shows a modal settings dialog and passes saving to a caller-supplied async delegate. The dialog
 * closes with DialogResult true when that delegate returns null. While a save runs, the _saving
 * flag blocks resubmission, the close button and window closing. Failures are shown inline, in a
 * muted brush for MT5-environment or MCP tool exceptions and in the danger brush otherwise.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using AiTrader.Services.Mcp;
using AiTrader.ViewModels.CalendarFollow;

namespace AiTrader.Views.CalendarFollow;

public partial class CalendarFollowSettingsWindow : Window
{
    /// <summary>
    /// Returns null on success, or an error message to display.
    /// </summary>
    private readonly Func<Window, Task<string?>> _save;
    private bool _saving;

    public CalendarFollowSettingsWindow(CalendarFollowSettingsViewModel viewModel, Func<Window, Task<string?>> save)
    {
        InitializeComponent();
        DataContext = viewModel;
        _save = save;
        // Cancelling Closing during a save keeps the window open, including system-initiated
        // closes, until the delegate finishes.
        Closing += (_, args) => args.Cancel = _saving;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        if (!_saving) DialogResult = false;
    }

    private async void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (_saving) return;
        _saving = true;
        IsEnabled = false;
        ValidationMessage.Visibility = Visibility.Collapsed;
        var waitingForMt5 = false;
        string? error;
        try
        {
            error = await _save(this).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            waitingForMt5 = ex is Mt5TradingEnvironmentUnavailableException or McpToolException;
            error = CalendarFollowUi.SettingsError(ex);
        }
        finally
        {
            // Runs whether the delegate returns or throws, so the user can retry after an error.
            _saving = false;
            IsEnabled = true;
        }

        if (error is null)
        {
            DialogResult = true;
            return;
        }

        ValidationMessage.SetResourceReference(ForegroundProperty, waitingForMt5 ? "BrushMuted" : "BrushDanger");
        ValidationMessage.Text = error;
        ValidationMessage.Visibility = Visibility.Visible;
    }
}
