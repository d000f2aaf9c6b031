using System.Windows.Input;
using AiTrader.Services.Data;

namespace AiTrader.ViewModels;

/// <summary>AI 分析页左栏的一条历史对话：点击载入，✕ 删除（本地与服务器记录一并删除）。</summary>
public sealed class ConversationItemViewModel
{
    public ConversationItemViewModel(ConversationGroup group, Action<string> open,
        Func<ConversationItemViewModel, Task> delete)
    {
        ConversationId = group.ConversationId;
        // The first prompt is shown on one line; a turn without prompt text still gets a title.
        var prompt = string.Join(" ", (group.FirstPrompt ?? "").Split(
            new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)).Trim();
        Title = prompt.Length == 0 ? "（无提示词）" : prompt;
        TimeText = $"{group.LastStartedAt:MM-dd HH:mm} · {group.TurnCount} 轮";
        OpenCommand = new RelayCommand(_ => open(ConversationId));
        DeleteCommand = new AsyncRelayCommand(_ => delete(this));
    }

    public string ConversationId { get; }
    public string Title { get; }
    public string TimeText { get; }
    public ICommand OpenCommand { get; }
    public ICommand DeleteCommand { get; }
}
