using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Views;

/// <summary>
/// 后台消息弹窗：订阅 <see cref="BroadcastInbox.NewMessages"/>，有从未弹过的未读消息时在主窗口上方显示；
/// 「知道了」把显示中的消息标为已读，「稍后查看」只隐藏（消息仍在消息中心里未读）。主窗口关闭时随之关闭。
/// </summary>
public partial class BroadcastMessagePopup : Window
{
    private readonly MainWindow _owner;
    private readonly BroadcastInbox _inbox;
    private readonly List<BroadcastMessageDto> _shown = [];
    private bool _ownerClosing;

    public BroadcastMessagePopup(MainWindow owner, BroadcastInbox inbox)
    {
        InitializeComponent();
        _owner = owner;
        _inbox = inbox;
        owner.Closing += (_, _) => _ownerClosing = true;
        inbox.NewMessages += OnNewMessages;
        Closed += (_, _) => inbox.NewMessages -= OnNewMessages;
    }

    private void OnNewMessages(IReadOnlyList<BroadcastMessageDto> messages)
    {
        // The inbox may announce from a pool thread; the list and window live on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnNewMessages(messages));
            return;
        }
        if (_ownerClosing) return;
        _shown.AddRange(messages.Where(m => _shown.All(s => s.Id != m.Id)));
        MessageList.ItemsSource = null;
        MessageList.ItemsSource = _shown;
        ErrorText.Text = "";
        // The owner is set on first use: the main window is not shown yet when this is built, and
        // WPF refuses an owner that has never been shown.
        if (Owner is null && _owner.IsLoaded) Owner = _owner;
        if (!IsVisible) Show();
        Activate();
    }

    private async void Read_Click(object sender, RoutedEventArgs e)
    {
        var ids = _shown.Select(m => m.Id).ToArray();
        if (!await _inbox.MarkReadAsync(ids))
        {
            ErrorText.Text = _inbox.Error ?? "标为已读失败，请稍后重试。";
            return;
        }
        HidePopup();
    }

    private void Later_Click(object sender, RoutedEventArgs e) => HidePopup();

    private void HidePopup()
    {
        _shown.Clear();
        MessageList.ItemsSource = null;
        Hide();
    }

    /// <summary>Closing by the user only hides the popup, so it can show the next messages.</summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_ownerClosing)
        {
            e.Cancel = true;
            HidePopup();
        }
        base.OnClosing(e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
