using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

/// <summary>
/// 主窗口：左侧导航 + 页面区（MainViewModel.CurrentPage）+ 顶栏与状态行。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Set once the shutdown check has passed, so the second Close goes through.
    /// </summary>
    private bool _closeAllowed;
    private bool _closeChecking;

    public MainWindow()
    {
        InitializeComponent();
    }

    private MainViewModel? Vm => DataContext as MainViewModel;

    /// <summary>
    /// Each navigation button carries its page key in Tag.
    /// </summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string key })
            Vm?.NavigateFromMenu(key);
    }

    /// <summary>
    /// 关闭前先停止发布信号：MainViewModel.PrepareForShutdownAsync 返回 null 才真正关闭，
    /// 否则保持窗口并提示原因。
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (_closeAllowed || Vm is not { } vm)
        {
            base.OnClosing(e);
            return;
        }
        e.Cancel = true;
        // A second close request while the check runs is ignored; the running check decides.
        if (_closeChecking) return;
        _closeChecking = true;
        string? blocked;
        try
        {
            blocked = await vm.PrepareForShutdownAsync();
        }
        finally
        {
            _closeChecking = false;
        }
        if (blocked is not null)
        {
            DarkDialog.Warn(blocked, "暂不能退出", this);
            return;
        }
        _closeAllowed = true;
        Close();
    }
}
