/*
 * Asks the page's FilterSettingsViewModel, when it is the DataContext, to auto-save when the page
 * unloads.
 */
using System.Windows;
using System.Windows.Controls;

namespace AiTrader.Views
{
    public partial class FilterSettingsPage : UserControl
    {
        public FilterSettingsPage()
        {
            InitializeComponent();
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Because this is async void, an exception from the save is raised on the dispatcher
        /// rather than returned to a caller.
        /// </summary>
        private async void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ViewModels.FilterSettingsViewModel vm)
                await vm.AutoSaveIfDirtyAsync();
        }
    }
}
