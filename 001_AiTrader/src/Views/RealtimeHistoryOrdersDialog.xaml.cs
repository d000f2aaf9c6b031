/*
 * Shows the closed orders of one MT5 account through a HistoryOrdersViewModel. The view model is
 * built here from the repository, the account, an optional server sync callback and the accounts
 * that have closed orders. When it raises ExportRequested with the filtered rows and the date
 * range, the window asks for a PDF path and passes everything to HistoryOrdersPdfExporter. The
 * outcome is reported with a toast or an error dialog.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.ViewModels;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;

namespace AiTrader.Views;

/// <summary>账号详情「已平仓订单」：右上角，与账号表现共用 HistoryOrdersViewModel。</summary>
public partial class RealtimeHistoryOrdersDialog : Window
{
    public RealtimeHistoryOrdersDialog(AnalysisLogRepository repo, long mt5Account, Func<System.Threading.Tasks.Task>? syncFromServer = null)
    {
        InitializeComponent();
        var vm = new HistoryOrdersViewModel(repo, mt5Account, syncFromServer, repo.ListClosedOrderMt5Accounts());
        DataContext = vm;
        vm.ExportRequested += OnExportRequested;
    }

    private void OnExportRequested(
        System.Collections.Generic.IReadOnlyList<HistoryOrderRow> rows,
        DateTime? fromDate,
        DateTime? toDate,
        long mt5Account)
    {
        if (rows.Count == 0)
        {
            DarkToast.Info("当前筛选条件下没有可导出的历史订单。");
            return;
        }

        var dialog = new SaveFileDialog
        {
            FileName = $"历史订单_{mt5Account}_{DateTime.Now:yyyyMMddHHmmss}.pdf",
            DefaultExt = ".pdf",
            Filter = "PDF 文件|*.pdf",
        };
        // ShowDialog returns bool?, so both a cancelled dialog and a closed one (false or null)
        // stop the export.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            HistoryOrdersPdfExporter.Export(
                dialog.FileName,
                rows,
                mt5Account,
                fromDate,
                toDate,
                DateTime.Now);
            DarkToast.Success($"已导出：{Path.GetFileName(dialog.FileName)}");
        }
        catch (Exception ex)
        {
            // Export errors are shown to the user instead of escaping the event handler.
            DarkDialog.Error($"导出失败：{ex.Message}", "错误", this);
        }
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
