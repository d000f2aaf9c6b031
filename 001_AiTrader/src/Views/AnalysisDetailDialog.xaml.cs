/*
 * Shows analysis details, either bound straight to the main view model or to a detail view model
 * built from one stored run. For a run, loading starts on the first Loaded event, and closing the
 * window cancels it through a shared token.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using AiTrader.Models.Logs;
using AiTrader.ViewModels;
using AiTrader.ViewModels.AiLog;

namespace AiTrader.Views;

public partial class AnalysisDetailDialog : Window
{
    public AnalysisDetailDialog(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    public AnalysisDetailDialog(AnalysisRun run)
    {
        InitializeComponent();
        var detail = new AnalysisDetailViewModel(run);
        DataContext = detail;
        RecordLabel.Text = detail.RecordLabel;
        RecordLabel.Visibility = Visibility.Visible;
        // AI3 runs get a different heading and hide the market-state and risk-review parts.
        if (string.Equals(run.Stage, "AI3", StringComparison.OrdinalIgnoreCase))
        {
            AnalysisHeading.Text = "牛牛持仓分析师 分析结果";
            MarketStateLabel.Visibility = Visibility.Collapsed;
            MarketStateValue.Visibility = Visibility.Collapsed;
            RiskReviewPanel.Visibility = Visibility.Collapsed;
        }

        LegacyScreenshot.SetBinding(Image.SourceProperty, nameof(AnalysisDetailViewModel.LegacyScreenshot));
        var closed = new CancellationTokenSource();
        // Loaded can fire more than once, so this flag limits loading to a single run.
        var loadStarted = false;
        Loaded += async (_, _) =>
        {
            if (loadStarted)
                return;
            loadStarted = true;
            await detail.LoadAsync(closed.Token);
            // If the window closed during loading, its controls are no longer touched.
            if (closed.IsCancellationRequested)
                return;
            LegacyScreenshotPanel.Visibility = detail.LegacyScreenshot == null
                ? Visibility.Collapsed
                : Visibility.Visible;
        };
        Closed += (_, _) => closed.Cancel();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            Close();
    }
}
