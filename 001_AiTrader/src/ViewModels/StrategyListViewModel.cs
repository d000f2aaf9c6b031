/*
 * Builds a fixed list of strategy cards. Each card holds a command that passes its navigation key
 * to the navigate callback supplied by the list's owner.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace AiTrader.ViewModels;

/// <summary>「交易策略」子列表：由 StrategyCardViewModel 构成的卡片列表。</summary>
public sealed class StrategyListViewModel
{
    public ObservableCollection<StrategyCardViewModel> Cards { get; }

    public StrategyListViewModel(Action<string> navigate)
    {
        Cards = new ObservableCollection<StrategyCardViewModel>
        {
            new("鹰眼稳定版1.3", "网格 + 趋势过滤策略，支持 21 档自定义间隔与磁吸开仓。",
                "交易策略-eagleeye", navigate),
        };
    }
}

/// <summary>策略卡片：标题 + 描述 + 进入策略按钮（点击跳到对应策略页）。</summary>
public sealed class StrategyCardViewModel
{
    public string Title { get; }
    public string Description { get; }
    public string NavKey { get; }
    public ICommand OpenCommand { get; }

    public StrategyCardViewModel(string title, string description, string navKey, Action<string> navigate)
    {
        Title = title;
        Description = description;
        NavKey = navKey;
        // The lambda ignores the command parameter and always navigates to the key captured when
        // the card was built.
        OpenCommand = new RelayCommand(_ => navigate(navKey));
    }
}
