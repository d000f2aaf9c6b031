using System.ComponentModel;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>手动 AI 分析页。流式回复期间（StreamingTick 递增）对话区保持滚动到底部。</summary>
public partial class AnalyzePage : UserControl
{
    public AnalyzePage()
    {
        InitializeComponent();
        // Refreshed on every visit, since the loaded timeframes change while the page is away.
        Loaded += (_, _) => (DataContext as AnalyzeViewModel)?.RefreshScreenshotTimeframes();
        DataContextChanged += (_, e) =>
        {
            if (e.OldValue is AnalyzeViewModel oldVm) oldVm.PropertyChanged -= OnVmPropertyChanged;
            if (e.NewValue is AnalyzeViewModel newVm) newVm.PropertyChanged += OnVmPropertyChanged;
        };
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AnalyzeViewModel.StreamingTick))
            TurnsScroll.ScrollToEnd();
    }
}
