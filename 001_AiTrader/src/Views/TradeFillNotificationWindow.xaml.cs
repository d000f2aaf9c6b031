/*
 * Fills a fill notification from one TradeFill: side label, icon and colour, volume and prices to
 * two decimals, and a ticket, symbol and time line. OK closes the window, and a left-button drag
 * on the title bar moves it.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AiTrader.Models;

namespace AiTrader.Views;

/// <summary>成交推送对话框。</summary>
public partial class TradeFillNotificationWindow : Window
{
    public TradeFillNotificationWindow(TradeFill fill)
    {
        InitializeComponent();

        // The match ignores case, and any action other than BUY gets the falling icon and danger
        // colour.
        bool isBuy = string.Equals(fill.Action, "BUY", StringComparison.OrdinalIgnoreCase);
        IconText.Text = isBuy ? "📈" : "📉";
        // Known sides are shown in upper case, so "sell" shows SELL; any other text is shown
        // unchanged.
        ActionText.Text = isBuy ? "BUY" : string.Equals(fill.Action, "SELL", StringComparison.OrdinalIgnoreCase) ? "SELL" : fill.Action;
        ActionText.Foreground = isBuy ? (Brush)Application.Current.Resources["BrushSuccess"] : (Brush)Application.Current.Resources["BrushDanger"];
        VolumeText.Text = $"{fill.Volume:F2}";
        // A price of zero or less counts as unset and shows a placeholder instead of 0.00.
        OpenPriceText.Text = fill.OpenPrice > 0 ? fill.OpenPrice.ToString("F2") : "—";
        SlPriceText.Text = fill.SlPrice > 0 ? fill.SlPrice.ToString("F2") : "未设置";
        TpPriceText.Text = fill.TpPrice > 0 ? fill.TpPrice.ToString("F2") : "未设置";
        ConfidenceText.Text = fill.Confidence > 0 ? $"{fill.Confidence}%" : "—";
        TimeText.Text = $"#{fill.Ticket} · {fill.Symbol} · {fill.FilledAt:yyyy-MM-dd HH:mm:ss}";
    }

    private void OkButton_Click(object sender, RoutedEventArgs e) => Close();

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
