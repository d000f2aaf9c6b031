/*
 * Hosts the history-orders view for one MT5 account and copy leader, and turns the view model's
 * export request into a PDF file. The view model gets the repository and the server sync delegate,
 * while the window handles the title, export, dragging and closing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AiTrader.Services;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AiTrader.Services.Data;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>跟单系统留存：历史订单弹窗。</summary>
public partial class CopyHistoryOrdersDialog : Window
{
    public CopyHistoryOrdersDialog(
        AnalysisLogRepository repo,
        long mt5Account,
        Func<Task> syncFromServer,
        string copyLeaderCode,
        string? leaderNickname = null)
    {
        InitializeComponent();
        var vm = new CopyHistoryOrdersViewModel(repo, mt5Account, copyLeaderCode, syncFromServer);
        DataContext = vm;
        // A null, empty or whitespace nickname falls back to the generic copy-trading title rather
        // than showing a blank signal-source name.
        Title = string.IsNullOrWhiteSpace(leaderNickname) ? "历史订单 · 跟单" : $"历史订单 · 信号源{leaderNickname}";
        vm.ExportRequested += OnExportRequested;
    }

    private void OnExportRequested(
        IReadOnlyList<HistoryOrderRow> rows,
        DateTime? fromDate,
        DateTime? toDate,
        long mt5Account)
    {
        // An empty filtered set stops before the save dialog opens, so no empty PDF is written.
        if (rows.Count == 0)
        {
            DarkToast.Info("当前筛选条件下没有可导出的历史订单。");
            return;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"历史订单_{mt5Account}_{DateTime.Now:yyyyMMddHHmmss}.pdf",
            DefaultExt = ".pdf",
            Filter = "PDF 文件|*.pdf",
        };
        // ShowDialog returns false or null when the user cancels, and both end the export without
        // a message.
        if (dlg.ShowDialog(this) != true) return;

        // Exporter failures become an error dialog owned by this window instead of escaping the
        // event handler.
        try
        {
            HistoryOrdersPdfExporter.Export(dlg.FileName, rows, mt5Account, fromDate, toDate, DateTime.Now);
            DarkToast.Success("已导出：" + Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex)
        {
            DarkDialog.Error("导出失败：" + ex.Message, owner: this);
        }
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
