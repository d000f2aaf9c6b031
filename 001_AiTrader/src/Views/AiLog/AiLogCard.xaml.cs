/*
 * Opens a modal detail window for the analysis run bound to a log card, owned by the card's
 * window. The data button opens AnalysisDetailDialog only for stage AI1 or AI3, and a left click
 * on the card opens LayoutDetailWindow only for stage LAYOUT, with both stage checks ignoring
 * case.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.Models.Logs;

namespace AiTrader.Views.AiLog
{
    public partial class AiLogCard : UserControl
    {
        public AiLogCard()
        {
            InitializeComponent();
        }

        private void ViewData_Click(object sender, RoutedEventArgs e)
        {
            // The Click event is marked handled before the stage check, so it stops bubbling to
            // ancestors even when no dialog opens.
            e.Handled = true;
            if (DataContext is not AnalysisRun run ||
                (!string.Equals(run.Stage, "AI1", System.StringComparison.OrdinalIgnoreCase) &&
                 !string.Equals(run.Stage, "AI3", System.StringComparison.OrdinalIgnoreCase)))
                return;
            var dialog = new AnalysisDetailDialog(run) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }

        private void Card_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not AnalysisRun run) return;
            if (!string.Equals(run.Stage, "LAYOUT", System.StringComparison.OrdinalIgnoreCase)) return;
            var dialog = new LayoutDetailWindow(run) { Owner = Window.GetWindow(this) };
            dialog.ShowDialog();
        }
    }
}
