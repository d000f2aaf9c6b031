/*
 * Modal confirmation window for an order, backed by a DeviationConfirmViewModel that holds the
 * countdown and the live price. A one-second DispatcherTimer calls the view model's Tick and
 * declines the order when it returns true. Confirm and Decline each set DialogResult and close the
 * window. A price handler added by AttachPriceFeed is removed together with the timer in OnClosed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.ViewModels;

namespace AiTrader.Views
{
    public partial class DeviationConfirmDialog : Window
    {
        private readonly DeviationConfirmViewModel _vm;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// AttachPriceFeed sets this; it stays null if no feed was attached.
        /// </summary>
        private Action? _unsubscribe;

        public DeviationConfirmDialog(DeviationConfirmContext ctx, int countdownSeconds = 30)
        {
            InitializeComponent();
            _vm = new DeviationConfirmViewModel(ctx, countdownSeconds);
            DataContext = _vm;

            // A DispatcherTimer ticks on the UI thread, so OnTimerTick can use the view model
            // directly.
            _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromSeconds(1) };
            _timer.Tick += OnTimerTick;
            _timer.Start();

            Closed += OnClosed;
        }

        /// <summary>Subscribe to live prices for this order's symbol; each price is passed on to the view model.</summary>
        public void AttachPriceFeed(Action<Action<double>> subscribe, Action<Action<double>> unsubscribe)
        {
            // The same local function on the same closure is passed to both subscribe and
            // unsubscribe, so the removal matches the handler that was added.
            void OnPrice(double price)
            {
                // Service event fires on a background thread; marshal to UI before touching the VM.
                Dispatcher.Invoke(() => _vm.UpdatePrice(price));
            }
            subscribe(OnPrice);
            _unsubscribe = () => unsubscribe(OnPrice);
        }

        /// <summary>
        /// Nothing is marshalled here, so callers must already be on the UI thread.
        /// </summary>
        public void UpdatePrice(double price) => _vm.UpdatePrice(price);

        private void OnTimerTick(object? sender, EventArgs e)
        {
            // Countdown expiry declines the order, same as clicking Cancel.
            if (_vm.Tick()) Decline();
        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult is valid only for a window opened with ShowDialog, where it
            // becomes that call's return value.
            DialogResult = true;
            Close();
        }

        private void OnDecline(object sender, RoutedEventArgs e) => Decline();

        private void Decline()
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Stops the countdown, drops the price subscription and detaches this handler, so the
        /// timer and the feed no longer hold this window's handlers after it closes.
        /// </summary>
        private void OnClosed(object? sender, EventArgs e)
        {
            _timer.Stop();
            _timer.Tick -= OnTimerTick;
            _unsubscribe?.Invoke();
            _unsubscribe = null;
            Closed -= OnClosed;
        }

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button held down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }
    }
}
