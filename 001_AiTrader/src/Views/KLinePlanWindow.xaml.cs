/*
 * Shows a pending-order plan for confirmation beside chart images and the AI explanation. The
 * window holds one PendingPlanEditItem: the edit dialog changes it in place, and ShowPlan repaints
 * the fields from it. Confirm returns that same object only after its Validate succeeds. Otherwise
 * the error stays on screen and the window stays open.
 */
using System.Globalization;
using System.Windows;
using AiTrader.Services;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>
/// K 线一键布局的挂单确认窗：展示各周期截图、AI 说明与方案参数；可编辑参数，
/// 校验通过后以 <see cref="ConfirmedItem"/> 返回（DialogResult = true）。
/// </summary>
public partial class KLinePlanWindow : Window
{
    private readonly PendingPlanEditItem _plan;
    private readonly int _digits;

    /// <summary>The plan the user confirmed; null after cancel or close.</summary>
    public PendingPlanEditItem? ConfirmedItem { get; private set; }

    public KLinePlanWindow(PendingPlanEditItem plan, string explanation, string title, string symbol, int digits,
        IReadOnlyList<LayoutChartImage> charts)
    {
        InitializeComponent();
        _plan = plan;
        _digits = digits;
        Title = title;
        SymbolText.Text = symbol;
        ExplanationText.Text = explanation;
        ChartTabs.ItemsSource = charts;
        // Opens on the first chart when there is one.
        if (charts.Count > 0) ChartTabs.SelectedIndex = 0;
        ShowPlan();
    }

    private void ShowPlan()
    {
        DirectionText.Text = _plan.Direction;
        EntryText.Text = Price(_plan.Entry);
        SlText.Text = Price(_plan.Sl);
        TpText.Text = Price(_plan.Tp);
        VolumeText.Text = _plan.Volume.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Prices use the symbol's digits, clamped to 0..8. For example, digits 5 formats 1.2 as
    /// 1.20000.
    /// </summary>
    private string Price(double value) =>
        value.ToString("F" + Math.Clamp(_digits, 0, 8), CultureInfo.InvariantCulture);

    /// <summary>The edit dialog writes a saved edit straight into the plan.</summary>
    private void Edit_Click(object sender, RoutedEventArgs e)
    {
        new PendingPlanEditDialog(_plan) { Owner = this }.ShowDialog();
        ErrorText.Text = "";
        // The error is cleared and the fields redrawn after any close of the edit dialog, whether
        // it saved or not.
        ShowPlan();
    }

    private void Confirm_Click(object sender, RoutedEventArgs e)
    {
        if (!_plan.Validate(out var error))
        {
            ErrorText.Text = error;
            return;
        }
        ConfirmedItem = _plan;
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
