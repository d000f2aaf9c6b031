/*
 * Hosts a calendar page in pop-out mode, with no follow entry, and releases that page's resources
 * when the window closes.
 */
using System.Windows;
using AiTrader.Services;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>市场日历弹出窗口：承载弹出模式的 <see cref="MarketCalendarPage"/>，关闭时释放它。</summary>
public partial class MarketCalendarWindow : Window
{
    public MarketCalendarWindow(AppSettings settings, MarketCalendarSelection selection)
    {
        InitializeComponent();
        var page = new MarketCalendarPage(settings, true, selection, null);
        Content = page;
        Closed += (_, _) => page.Release();
    }
}
