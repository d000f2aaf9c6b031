/*
 * Screenshot-period page whose only logic saves the view model's unsaved changes when the control
 * unloads.
 */
using AiTrader.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace AiTrader.Views;

public partial class ScreenshotPeriodPage : UserControl
{
    public ScreenshotPeriodPage()
    {
        InitializeComponent();
        Unloaded += async (_, _) =>
        {
            if (DataContext is ScreenshotPeriodViewModel vm)
                await vm.AutoSaveIfDirtyAsync();
        };
    }
}
