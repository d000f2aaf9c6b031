/*
 * Static entry point that builds a DarkDialogWindow, chooses its owner and position, shows it
 * modally and reports the outcome. The four notice methods share Show, which uses a single button
 * and tells the registered recorder when the dialog closed itself on its countdown. Confirm adds a
 * cancel button and returns whether OK was pressed.
 */
using System;
using System.Windows;

namespace AiTrader.Views;

/// <summary>应用内统一深色弹窗的入口（替代 MessageBox）。
///
/// 用法示例：
///   DarkDialog.Warn("请输入自定义周期名称，名称不能为空。");
///   var ok = DarkDialog.Confirm("确定打开真实交易吗？");
///   DarkDialog.Error("导出失败：" + ex.Message, owner: this);
///
/// owner 缺省时自动取当前激活窗口（避免弹窗不置顶/失焦）。</summary>
public static class DarkDialog
{
    /// <summary>
    /// This is null until ConfigureAutoCloseRecorder is called, and while it is null auto-closes go
    /// unreported. A later call replaces the earlier callback.
    /// </summary>
    private static Action<DarkDialogKind, string, string>? _autoCloseRecorder;

    /// <summary>注册提示类弹窗倒计时自动关闭时的记录回调（参数：类型、标题、消息）。</summary>
    internal static void ConfigureAutoCloseRecorder(Action<DarkDialogKind, string, string> recorder)
        => _autoCloseRecorder = recorder;

    public static void Info(string message, string title = "提示", Window? owner = null)
        => Show(DarkDialogKind.Info, message, title, owner);

    public static void Success(string message, string title = "成功", Window? owner = null)
        => Show(DarkDialogKind.Success, message, title, owner);

    public static void Warn(string message, string title = "警告", Window? owner = null)
        => Show(DarkDialogKind.Warning, message, title, owner);

    public static void Error(string message, string title = "错误", Window? owner = null)
        => Show(DarkDialogKind.Error, message, title, owner);

    /// <summary>确认弹窗，返回 true=确定 / false=取消。
    /// danger=true 时主按钮为危险按钮（红色），用于删除等不可逆操作。</summary>
    public static bool Confirm(string message, string title = "确认", Window? owner = null,
        string okText = "确定", string cancelText = "取消", bool danger = false)
    {
        var dlg = Create(DarkDialogKind.Confirm, message, title, okText, cancelText, danger, owner);
        // ShowDialog returns a nullable bool, so cancelling or closing any way other than OK
        // yields false.
        return dlg.ShowDialog() == true;
    }

    private static void Show(DarkDialogKind kind, string message, string title, Window? owner)
    {
        // The OK text passed here is overwritten by the countdown label in DarkDialogWindow,
        // because every notice kind counts down.
        var dlg = Create(kind, message, title, "知道了", null, false, owner);
        dlg.ShowDialog();
        if (dlg.AutoClosed)
            _autoCloseRecorder?.Invoke(kind, title, message);
    }

    private static DarkDialogWindow Create(DarkDialogKind kind, string message, string title,
        string okText, string? cancelText, bool danger, Window? owner)
    {
        var dlg = new DarkDialogWindow(kind, message, title, okText, cancelText, danger);
        var host = owner ?? ResolveActiveOwner();
        // The reference check keeps the dialog from becoming its own owner. Without a usable
        // owner, the dialog is centred on screen and kept topmost.
        if (host != null && !ReferenceEquals(host, dlg))
        {
            dlg.Owner = host;
            dlg.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.Topmost = true;  // 无 owner 兜底，保证弹窗可见
        }
        return dlg;
    }

    /// <summary>解析当前应成为弹窗 owner 的窗口：优先「活动且已加载」窗口，否则退回 MainWindow
    /// （仍校验 IsLoaded）。任一都没有（启动早期）返回 null。</summary>
    private static Window? ResolveActiveOwner()
    {
        var app = Application.Current;
        if (app == null) return null;
        // The first window that is both active and loaded wins. Otherwise a loaded MainWindow is
        // used.
        foreach (Window w in app.Windows)
        {
            if (w.IsActive && w.IsLoaded)
                return w;
        }
        var main = app.MainWindow;
        return (main != null && main.IsLoaded) ? main : null;
    }
}
