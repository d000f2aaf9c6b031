/*
 * Fills a borderless detail window from one AnalysisRun and shows placeholders for empty fields.
 * The reason text is labelled as an order only when it looks like one. The window can be dragged
 * by its title bar and closed with Escape or the close button.
 */
using System;
using System.Windows;
using System.Windows.Input;
using AiTrader.Models.Logs;

namespace AiTrader.Views.AiLog
{
    /// <summary>
    /// 分析记录详情弹窗（无系统标题栏 + 自定义关闭按钮）。
    /// </summary>
    public partial class LayoutDetailWindow : Window
    {
        public LayoutDetailWindow(AnalysisRun run)
        {
            InitializeComponent();
            txtDirection.Text = string.IsNullOrWhiteSpace(run.AnalysisDecision) ? "—" : run.AnalysisDecision;
            txtSubtitle.Text = $"{run.Symbol} · {run.StartedAt:yyyy-MM-dd HH:mm:ss}";

            // The label is chosen by a text heuristic on the reason, not by a stored flag.
            bool isOrder = LooksLikeOrderText(run.AnalysisReason);
            txtOrderLabel.Text = isOrder ? "挂单操作" : "AI 结论（本次未挂单）";
            txtOrder.Text = string.IsNullOrWhiteSpace(run.AnalysisReason) ? "—" : run.AnalysisReason;
            txtExplanation.Text = string.IsNullOrWhiteSpace(run.ResultText)
                ? "（无说明文本）"
                : run.ResultText;
        }

        /// <summary>
        /// Needs both "入场" and "手" as ordinal substrings: "入场 1.0850, 0.1 手" gives true, while a
        /// reason containing only one of them gives false.
        /// </summary>
        private static bool LooksLikeOrderText(string? reason)
            => !string.IsNullOrWhiteSpace(reason)
               && reason.Contains("入场", StringComparison.Ordinal)
               && reason.Contains("手", StringComparison.Ordinal);

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is called only for the left button, since it works only while the left
            // mouse button is pressed.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
