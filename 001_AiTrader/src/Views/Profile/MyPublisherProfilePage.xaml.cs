/*
 * When the page loads with a MyPublisherProfileViewModel as its DataContext, it points the view
 * model's stop-publishing confirmation at a danger-styled dialog owned by the current window, then
 * reloads the view model.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels.Profile;

namespace AiTrader.Views.Profile;

/// <summary>我的发布者主页：页面由其视图模型驱动，每次显示时重新读取。</summary>
public partial class MyPublisherProfilePage : UserControl
{
    public MyPublisherProfilePage()
    {
        InitializeComponent();
        Loaded += async (_, _) =>
        {
            if (DataContext is not MyPublisherProfileViewModel vm) return;
            vm.ConfirmStopSignal = msg => DarkDialog.Confirm(
                msg, "停止发布", Window.GetWindow(this),
                okText: "停止发布", cancelText: "取消", danger: true);
            await vm.ReloadAsync();
        };
    }
}
