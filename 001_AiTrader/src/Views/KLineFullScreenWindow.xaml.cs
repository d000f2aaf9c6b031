using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.ViewModels;

namespace AiTrader.Views
{
    public partial class KLineFullScreenWindow : Window
    {
        private readonly KLineViewModel _vm;

        public KLineFullScreenWindow(KLineViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            DataContext = vm;
            // The window subscribes to the shared view model, so this handler and the one below
            // are removed on Closed to stop the view model from keeping the window alive.
            candleChart.ViewportChanged += vm.OnViewportChanged;
            // While this window is open, the slope scale comes from the
            // fullscreen chart surface, not the embedded one.
            _vm.PropertyChanged += OnVmPropertyChanged;
            // The embedded chart's provider is saved so it can be restored on close. Otherwise the
            // view model would keep asking a closed chart for its slope scale.
            var prevSlopeScale = vm.SlopeScaleProvider;
            vm.SlopeScaleProvider = () => candleChart.CurrentSlopeScale;

            // The highlight is applied on Loaded so the current timeframe's button is styled when
            // the window opens, before any Timeframe change notification.
            Loaded += (_, _) => RefreshTimeframeButtons();
            Closed += (_, _) =>
            {
                candleChart.ViewportChanged -= vm.OnViewportChanged;
                _vm.PropertyChanged -= OnVmPropertyChanged;
                _vm.SlopeScaleProvider = prevSlopeScale;
            };
        }

        private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(KLineViewModel.Timeframe))
                RefreshTimeframeButtons();
        }

        /// <summary>
        /// Recolours the timeframe buttons: the active one uses the primary style,
        /// the others the outline style.
        /// </summary>
        private void RefreshTimeframeButtons()
        {
            var primary = (Style)FindResource("ActionButtonPrimaryStyle");
            var outline = (Style)FindResource("ActionButtonOutlineStyle");
            // The buttons are declared directly as ItemsControl items, so Items holds the Button
            // instances themselves.
            foreach (var panel in TfButtons.Items.OfType<Button>())
            {
                // The comparison ignores case, so a Tag of "1h" matches a view-model value of
                // "1H".
                bool isActive = panel.Tag is string tag &&
                                string.Equals(tag, _vm.Timeframe, StringComparison.OrdinalIgnoreCase);
                // Compact horizontal padding in full-screen so all buttons fit the toolbar
                // without horizontal scroll; vertical padding stays at the flat spec.
                panel.Style = isActive ? primary : outline;
                // Setting a Style does not reset a local Padding or FontSize, so these are
                // reapplied after each style swap.
                panel.Padding = new Thickness(14, 4, 14, 4);
                panel.FontSize = 12;
            }
        }

        /// <summary>
        /// Timeframe button Click handler — selects the timeframe carried in the
        /// button's Tag.
        /// </summary>
        private void Timeframe_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && b.Tag is string tf)
            {
                _vm.SelectTimeframe(tf);
            }
        }

        /// <summary>
        /// Lets the user drag the chromeless window from the top bar background. Double
        /// click toggles between Normal and Maximized (mirrors Windows native windows).
        /// </summary>
        private void TopBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
            }
            else if (WindowState == WindowState.Normal)
            {
                DragMove();
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Close();
    }
}
