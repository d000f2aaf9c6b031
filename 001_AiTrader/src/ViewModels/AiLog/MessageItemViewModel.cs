using System.ComponentModel;
using System.Windows.Input;

namespace AiTrader.ViewModels.AiLog;

/// <summary>消息中心的一条消息（后台通告或本机提示）。「标为已读」交给来源处理，成功后不再显示未读。</summary>
public sealed class MessageItemViewModel : INotifyPropertyChanged
{
    private readonly Func<bool> _markRead;
    private bool _isUnread;

    public MessageItemViewModel(DateTime createdAtUtc, string type, string title, string body,
        bool isRead, bool isPinned, Func<bool> markRead)
    {
        CreatedAtUtc = createdAtUtc;
        Type = type;
        Title = title;
        Body = body;
        IsPinned = isPinned;
        _isUnread = !isRead;
        _markRead = markRead;
        MarkReadCommand = new RelayCommand(_ => MarkRead(), _ => _isUnread);
    }

    public DateTime CreatedAtUtc { get; }
    public string Type { get; }
    public string Title { get; }
    public string Body { get; }
    public bool IsPinned { get; }
    public string TimeText => DateTime.SpecifyKind(CreatedAtUtc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm");

    public bool IsUnread
    {
        get => _isUnread;
        private set
        {
            if (_isUnread == value) return;
            _isUnread = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsUnread)));
        }
    }

    public ICommand MarkReadCommand { get; }

    private void MarkRead()
    {
        if (_isUnread && _markRead()) IsUnread = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
