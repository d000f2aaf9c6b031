/*
 * Publish-signal page that saves unsaved edits when it unloads. On load it installs dialog
 * callbacks on its view model, then reloads the data and symbols in sequence. The profile-confirm
 * callback navigates the main window only if the user agrees and the main view model can be
 * reached, and it returns the choice either way.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class PublishSignalPage : UserControl
{
    public PublishSignalPage()
    {
        InitializeComponent();
        // The handler is async, so the save may finish after the page has already left the visual
        // tree.
        Unloaded += async (_, _) =>
        {
            if (DataContext is PublishSignalViewModel vm)
                await vm.AutoSaveIfDirtyAsync();
        };
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PublishSignalViewModel vm) return;
        vm.NotifyPublishBlocked = msg =>
            DarkDialog.Warn(msg, "无法开启发布", Window.GetWindow(this));
        vm.ConfirmStopPublish = msg => DarkDialog.Confirm(
            msg, "确认停止发布", Window.GetWindow(this),
            okText: "停止发布", cancelText: "继续发布", danger: true);
        vm.ConfirmNavigateToPublisherProfile = msg =>
        {
            var go = DarkDialog.Confirm(
                msg, "完善个人主页", Window.GetWindow(this),
                okText: "前往编辑", cancelText: "取消");
            if (go && Application.Current.MainWindow?.DataContext is MainViewModel main)
                main.Navigate("个人主页");
            return go;
        };
        await vm.ReloadAsync();
        await vm.RefreshSymbolsAsync();
    }
}
