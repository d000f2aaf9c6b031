/*
 * Copy-trading page that connects its view model's events and callbacks to dark dialogs and
 * toasts. It enters browsing mode on every load and leaves it on unload. Handlers are attached
 * once per view-model instance; when the DataContext changes, the previous instance is unhooked
 * before the new one is hooked. Settings and history dialogs open when the view model asks for
 * them. History needs HistoryRepo to be set by the host; the account and sync delegates are
 * optional.
 */
using System.Windows;
using System.Windows.Controls;
using AiTrader.ViewModels;

namespace AiTrader.Views;

public partial class CopyTradingPage : UserControl
{
    CopyTradingViewModel? _bound;

    public CopyTradingPage()
    {
        InitializeComponent();
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is not CopyTradingViewModel vm) return;
        // Loaded can fire again for the same view model. This check stops the events from being
        // subscribed twice, which would run each handler twice.
        if (!ReferenceEquals(_bound, vm))
        {
            // Clearing the old instance's callbacks stops it from raising dialogs owned by this
            // page after a DataContext swap.
            if (_bound is not null)
            {
                _bound.SkipToast -= OnSkipToast;
                _bound.OpenSettingsRequested -= OnOpenSettings;
                _bound.OpenHistoryRequested -= OnOpenHistory;
                _bound.ConfirmUnsubscribe = null;
                _bound.ConfirmSubscribe = null;
                _bound.ConfirmDeleteSignal = null;
                _bound.ConfirmSwitchFollow = null;
                _bound.ConfirmClosePosition = null;
                _bound.NotifyFollowBlocked = null;
                _bound.NotifyPublisherUnsubscribeBlocked = null;
                _bound.NotifyLeaderStopped = null;
                _bound.NotifySubscribeError = null;
                _bound.NotifyRenewalSuccess = null;
            }
            vm.SkipToast += OnSkipToast;
            vm.OpenSettingsRequested += OnOpenSettings;
            vm.OpenHistoryRequested += OnOpenHistory;
            // Each callback looks up the owning window when it runs, and the confirm callbacks
            // return the user's choice to the view model.
            vm.ConfirmUnsubscribe = msg => DarkDialog.Confirm(
                msg, "确认停止订阅", Window.GetWindow(this),
                okText: "停止订阅", cancelText: "取消", danger: true);
            vm.ConfirmSubscribe = msg => DarkDialog.Confirm(
                msg, "确认订阅", Window.GetWindow(this),
                okText: "确定", cancelText: "取消");
            vm.ConfirmDeleteSignal = msg => DarkDialog.Confirm(
                msg, "删除信号源", Window.GetWindow(this),
                okText: "删除", cancelText: "取消", danger: true);
            vm.ConfirmSwitchFollow = msg => DarkDialog.Confirm(
                msg, "切换跟单对象", Window.GetWindow(this),
                okText: "确定", cancelText: "取消");
            vm.ConfirmClosePosition = msg => DarkDialog.Confirm(
                msg, "平仓跟单仓位", Window.GetWindow(this),
                okText: "平仓", cancelText: "取消", danger: true);
            vm.NotifyFollowBlocked = msg =>
                DarkDialog.Warn(msg, "无法开启跟单", Window.GetWindow(this));
            vm.NotifyPublisherUnsubscribeBlocked = msg =>
                DarkDialog.Warn(msg, "无法停止订阅", Window.GetWindow(this));
            vm.NotifyLeaderStopped = msg =>
                DarkDialog.Warn(msg, "信号源已停止发布", Window.GetWindow(this));
            vm.NotifySubscribeError = msg =>
                DarkDialog.Error(msg, "订阅失败", Window.GetWindow(this));
            vm.NotifyRenewalSuccess = msg =>
                DarkDialog.Success(msg, "续费成功", Window.GetWindow(this));
            _bound = vm;
        }
        // Runs on every load, even when the same view model was already bound.
        await vm.EnterBrowsingAsync();
    }

    void OnSkipToast(string message) => DarkToast.Info(message);

    /// <summary>
    /// Unloading leaves browsing mode but keeps the handlers attached. They are replaced only when
    /// a different view model is loaded.
    /// </summary>
    void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is CopyTradingViewModel vm)
            vm.LeaveBrowsing();
    }

    void OnFavoriteClick(object sender, RoutedEventArgs e)
    {
        // The click is marked handled before the checks, so it stops bubbling even when the method
        // exits early.
        e.Handled = true;
        if (DataContext is not CopyTradingViewModel vm) return;
        if (sender is not FrameworkElement { DataContext: CopyLeaderCardViewModel card }) return;
        if (vm.ToggleFavoriteCommand.CanExecute(card))
            vm.ToggleFavoriteCommand.Execute(card);
    }

    public Services.Data.AnalysisLogRepository? HistoryRepo { get; set; }
    public Func<long>? CurrentMt5Account { get; set; }
    public Func<Task>? SyncHistoryFromServer { get; set; }

    /// <summary>
    /// Returns true only when the dialog is confirmed. Returns false if no copy-trading view model
    /// is bound.
    /// </summary>
    bool OnOpenSettings(SymbolMapViewModel mapVm)
    {
        if (DataContext is not CopyTradingViewModel vm) return false;
        var dlg = new CopyFollowSettingsDialog(vm, mapVm) { Owner = Window.GetWindow(this) };
        return dlg.ShowDialog() == true;
    }

    void OnOpenHistory(string shareCode, string nickname)
    {
        if (HistoryRepo is null)
        {
            DarkToast.Info("历史订单暂不可用");
            return;
        }
        // Without an account provider, the account number falls back to 0.
        var acct = CurrentMt5Account?.Invoke() ?? 0;
        var dlg = new CopyHistoryOrdersDialog(HistoryRepo, acct, SyncHistoryFromServer, shareCode, nickname)
        {
            Owner = Window.GetWindow(this)
        };
        dlg.ShowDialog();
    }
}
