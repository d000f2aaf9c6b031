/*
 * Holds four mode flags and raises Changed whenever one actually flips. Follow and Lead block each
 * other through CanEnableFollow and CanEnableLead: either may stay on, but neither can start while
 * the other runs. AI orders and strategy are always allowed, so their block reasons are always
 * null. The setters do not consult these checks themselves, so callers must query CanEnable*
 * before turning a mode on.
 */
using System;

namespace AiTrader.Services;

/// <summary>
/// 操作模式互斥控制：跟单（Follow）与发布信号（Lead）共用同一个 MT5 账户的 Files 目录
/// 与文件名（trade.flag / trade_result.txt），无法同时运行——否则两端会互相抢写，
/// 把对方的交易或回执清掉。本类是运行时单一真相源（Single Source of Truth）。
/// </summary>
public sealed class TradeModeGate
{
    /// <summary>
    /// Backing fields, changed only through the properties so each change fires Changed.
    /// </summary>
    private bool _followActive;
    private bool _aiOrdersActive;
    private bool _strategyActive;
    private bool _leadActive;

    /// <summary>任一模式的开关状态发生变化时触发（用于刷新 UI 锁定）。</summary>
    public event Action? Changed;

    /// <summary>
    /// Setting the current value is a no-op, so listeners see only real transitions.
    /// </summary>
    public bool FollowActive
    {
        get => _followActive;
        set
        {
            if (_followActive == value) return;
            _followActive = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// AI 自动下单开关（交易页 AI 自动下单 Toggle）。与 FollowActive/LeadActive 一样，
    /// 变化时触发 Changed。
    /// </summary>
    public bool AiOrdersActive
    {
        get => _aiOrdersActive;
        set
        {
            if (_aiOrdersActive == value) return;
            _aiOrdersActive = value;
            Changed?.Invoke();
        }
    }

    /// <summary>策略交易开关。</summary>
    public bool StrategyActive
    {
        get => _strategyActive;
        set
        {
            if (_strategyActive == value) return;
            _strategyActive = value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Setting Lead does not clear Follow; exclusivity holds only if callers honour CanEnableLead.
    /// </summary>
    public bool LeadActive
    {
        get => _leadActive;
        set
        {
            if (_leadActive == value) return;
            _leadActive = value;
            Changed?.Invoke();
        }
    }

    /// <summary>跟单是否允许开启：跟单已开（=保持开着）或发布信号没开。</summary>
    public bool CanEnableFollow => _followActive || !_leadActive;

    /// <summary>发布信号是否允许开启：发布已开（=保持开着）或跟单没开。</summary>
    public bool CanEnableLead => _leadActive || !_followActive;

    /// <summary>AI 自动下单是否允许开启：始终允许。</summary>
    public bool CanEnableAiOrders => true;

    /// <summary>策略交易是否允许开启：始终允许。</summary>
    public bool CanEnableStrategy => true;

    /// <summary>跟单被锁定时的提示文案；允许时为 null。</summary>
    public string? FollowBlockReason
        => CanEnableFollow ? null
        : _leadActive ? "发布信号中，无法跟单。请先在「发布信号」页停止发布后再开启跟单。"
        : "无法开启跟单";

    /// <summary>发布被锁定时的提示文案；允许时为 null。</summary>
    public string? LeadBlockReason
        => CanEnableLead ? null : "跟单进行中，无法发布信号。请先在跟单页停止跟单后再发布。";

    /// <summary>AI 自动下单被锁定时的提示文案；允许时为 null。</summary>
    public string? AiOrdersBlockReason
        => CanEnableAiOrders ? null : "跟单已开启，请先在跟单页停止跟单后再开始 AI 自动下单";

    /// <summary>策略交易被锁定时的提示文案；允许时为 null。</summary>
    public string? StrategyBlockReason
        => CanEnableStrategy ? null : "跟单已开启，请先在跟单页停止跟单后再开始策略交易";
}
