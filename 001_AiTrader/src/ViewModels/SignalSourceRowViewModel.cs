/*
 * Wraps one downloaded signal-source record for display. The constructor copies the DTO once and
 * prebuilds the formatted statistic strings. Only the two follow flags can change afterwards, and
 * each one raises notifications for the button properties that bindings read, so the row updates
 * without the list being rebuilt.
 */
using System.ComponentModel;
using System.Globalization;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>「下载信号源」候选列表行。「开始/停止跟单」按钮文本随 <c>IsFollowTarget</c> 切换；
/// <c>IsFollowingOther</c> 只做只读展示。</summary>
public sealed class SignalSourceRowViewModel : INotifyPropertyChanged
{
    private bool _isFollowTarget;
    private bool _isFollowingOther;

    public string ShareCode { get; }
    public string Nickname { get; }
    public long Mt5Account { get; }

    /// <summary>带单总开关。</summary>
    public bool Enabled { get; }

    /// <summary>带单中（在线）/ 离线。</summary>
    public bool Online { get; }

    /// <summary>是否为本人发布（不能跟随本人）。</summary>
    public bool IsOwnPublisher { get; }

    /// <summary>跟单 1 个月所需钱包 BULL；默认 0。</summary>
    public decimal PriceBullPerMonth { get; }

    /// <summary>
    /// An unchanged value returns early with no events. Otherwise it raises its own name plus
    /// FollowButtonText and IsFollowButtonVisible so that bound button controls re-read them.
    /// </summary>
    public bool IsFollowTarget
    {
        get => _isFollowTarget;
        set
        {
            if (_isFollowTarget == value) return;
            _isFollowTarget = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FollowButtonText));
            OnPropertyChanged(nameof(IsFollowButtonVisible));
        }
    }

    /// <summary>当前是否跟随<b>其他</b>信号源（只读展示）。</summary>
    public bool IsFollowingOther
    {
        get => _isFollowingOther;
        set
        {
            if (_isFollowingOther == value) return;
            _isFollowingOther = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(FollowButtonText));
        }
    }

    public bool CanFollow { get; }
    public string? FollowBlockReason { get; }

    // 统计快照；样本不足时胜率显示「样本不足」，无统计时全部显示「—」。
    public bool HasStatistics { get; }
    public DateTime? StatisticsCutoffUtc { get; }
    public string StatisticsNote => CopyStatisticsText.Note(HasStatistics, StatisticsCutoffUtc);
    public string WinRateText { get; }
    public string ProfitText { get; }
    public string DrawdownText { get; }
    public string ClosedTradesText { get; }
    public int ClosedTrades { get; }
    public double WinRate { get; }
    public double TotalProfit { get; }
    public double MaxDrawdown { get; }
    public bool HasEnoughSample { get; }

    /// <summary>
    /// Enabled is checked first, so a paused source reads as paused even when Online is true.
    /// </summary>
    public string StatusText => !Enabled ? "已暂停" : Online ? "在线" : "离线";
    public bool IsFollowButtonVisible => !IsOwnPublisher;
    public string FollowButtonText => IsFollowTarget ? "停止跟单" : "开始跟单";

    public SignalSourceRowViewModel(CopyPublisherSignalDto dto, bool isOwnPublisher, decimal priceBullPerMonth = 0m)
    {
        ShareCode = dto.ShareCode;
        Nickname = dto.Nickname;
        Mt5Account = dto.Mt5Account;
        Enabled = dto.Enabled;
        Online = dto.Online;
        IsOwnPublisher = isOwnPublisher;
        PriceBullPerMonth = priceBullPerMonth;
        // This is assigned through the property, but no handler can be attached yet, so its
        // notifications reach nobody.
        IsFollowTarget = dto.IsFollowTarget;
        CanFollow = dto.CanFollow;
        FollowBlockReason = dto.FollowBlockReason;

        ClosedTrades = dto.ClosedTrades;
        WinRate = dto.WinRate;
        TotalProfit = dto.TotalProfit;
        MaxDrawdown = dto.MaxDrawdown;
        HasEnoughSample = dto.HasEnoughSample;
        // The win rate is a fraction scaled to a percent with one optional decimal. For example,
        // 0.6667 becomes 66.67 and prints as 66.7%. Without enough samples the placeholder text is
        // shown instead.
        WinRateText = dto.HasEnoughSample ? (dto.WinRate * 100).ToString("0.#", CultureInfo.InvariantCulture) + "%" : "样本不足";
        // This is a sectioned format: a positive profit gets an explicit plus (12.345 prints
        // +12.35), a negative one keeps its minus, and zero prints 0.
        ProfitText = dto.TotalProfit.ToString("+0.##;-0.##;0", CultureInfo.InvariantCulture);
        // A positive drawdown is shown with a leading minus, so 5.5 prints -5.5, and zero prints
        // 0.
        DrawdownText = dto.MaxDrawdown.ToString("-0.##;0;0", CultureInfo.InvariantCulture);
        ClosedTradesText = dto.ClosedTrades + " 笔";
        HasStatistics = dto.HasStatistics;
        StatisticsCutoffUtc = dto.StatisticsCutoffUtc;
        // Without statistics, every text becomes a dash and overrides the strings built above. The
        // numeric properties still keep the DTO values.
        if (!HasStatistics)
        {
            WinRateText = ProfitText = DrawdownText = ClosedTradesText = "—";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
