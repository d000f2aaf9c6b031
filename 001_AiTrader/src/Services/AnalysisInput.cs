/*
 * Binds one market snapshot and one prompt snapshot into a single analysis request with a fresh
 * run id. Trading is allowed only when all of these hold: the round came from the local MT5
 * source, a trading identity was set at init, that identity still equals the caller's current one,
 * and authority has not been revoked.
 */
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>完整分析的强类型事实单元：市场快照与提示词快照绑定到同一次请求。
/// 提示词构造后只读；市场快照引用可刷新替换。</summary>
public sealed record AnalysisInput
{
    public AnalysisInput(AiTrader.Models.AnalysisMarketSnapshot Market, AnalysisPromptSnapshot Prompts)
    {
        this.Prompts = Prompts;
        this.Market = Market;
        // Fixed at construction from the first snapshot, so later replacing Market does not change
        // it.
        IsMt5Round = Market.SourceId == "mcp-local";
        RunClientGuid = Guid.NewGuid().ToString("N");
    }

    public AnalysisPromptSnapshot Prompts { get; init; }
    /// <summary>市场快照引用可替换：补强后再赋回。</summary>
    public AiTrader.Models.AnalysisMarketSnapshot Market { get; set; }
    /// <summary>MT5 桥轮（交易门控与交易路由依据）。</summary>
    public bool IsMt5Round { get; }

    /// <summary>交易身份绑定：本轮分析所绑定的「账户+品种+队列目录」三元组。</summary>
    public AnalysisIdentity? TradingIdentity { get; init; }
    /// <summary>交易授权收回标记：一旦收回不可恢复，与 TradingIdentity 的值无关。</summary>
    private bool _tradingRevoked;
    /// <summary>
    /// One-way: no method clears the flag, so CanTrade stays false from then on.
    /// </summary>
    public void RevokeTradingAuthority() => _tradingRevoked = true;
    /// <summary>本轮输入身份仍是当前真实 MT5 桥身份且授权未被收回才允许交易。record 的值相等：
    /// 账户+品种+目录三元组任一偏离 → TradingIdentity ≠ current → 阻断。</summary>
    public bool CanTrade(AnalysisIdentity current) =>
        !_tradingRevoked && IsMt5Round && TradingIdentity is not null && TradingIdentity == current;
    /// <summary>此输入必须拿到 analysis 调度真相才允许 AI 调用。</summary>
    public bool RequireAnalysisSchedule { get; set; }

    public string RunClientGuid { get; init; }

    public void Deconstruct(out AiTrader.Models.AnalysisMarketSnapshot Market, out AnalysisPromptSnapshot Prompts)
    {
        Market = this.Market;
        Prompts = this.Prompts;
    }

}
