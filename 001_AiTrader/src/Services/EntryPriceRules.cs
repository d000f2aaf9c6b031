/*
 * Decides whether a market entry may open by refusing entries that land too close to an existing
 * same-direction position, or to the short-term support or resistance level. It also strips
 * earlier entry-price rule text out of AI prompts. EntryPriceRules holds point thresholds, and
 * EntryPriceGuard.Evaluate applies them to the current quote and positions. Any missing or
 * malformed input blocks the trade with a reason rather than allowing it.
 */
using System.Text.RegularExpressions;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>开仓市价偏离检查使用的点数阈值；0 表示关闭。</summary>
public sealed record EntryPriceRules(
    int BuyEntryDistancePoints = 0,
    int SellEntryDistancePoints = 0,
    int SupportSellDistancePoints = 0,
    int ResistanceBuyDistancePoints = 0)
{
    public static EntryPriceRules From(AppSettings.TradingOptions trading)
        => new(
            trading.BuyEntryDistancePoints,
            trading.SellEntryDistancePoints,
            trading.SupportSellDistancePoints,
            trading.ResistanceBuyDistancePoints);

    /// <summary>
    /// A direction is checked only when at least one of its two thresholds is non-zero; any other
    /// decision is never checked.
    /// </summary>
    public bool AppliesTo(TradeDecision direction) => direction switch
    {
        TradeDecision.Buy => BuyEntryDistancePoints != 0 || ResistanceBuyDistancePoints != 0,
        TradeDecision.Sell => SellEntryDistancePoints != 0 || SupportSellDistancePoints != 0,
        _ => false,
    };
}

/// <summary>MT5 开仓前的确定性价位围栏。</summary>
public static class EntryPriceGuard
{
    public sealed record Result(bool Allowed, string? Reason = null);

    public static Result Evaluate(
        TradeDecision direction,
        string symbol,
        Quote? quote,
        IReadOnlyList<PositionInfo>? positions,
        double? point,
        double? support,
        double? resistance,
        EntryPriceRules rules)
    {
        if (!rules.AppliesTo(direction)) return new(true);
        var buy = direction == TradeDecision.Buy;
        // Buys are measured from Ask against buy positions and resistance; sells are measured from
        // Bid against sell positions and support.
        var nearbyThreshold = buy ? rules.BuyEntryDistancePoints : rules.SellEntryDistancePoints;
        var marketThreshold = buy ? rules.ResistanceBuyDistancePoints : rules.SupportSellDistancePoints;
        if (nearbyThreshold < 0 || marketThreshold < 0)
            return Block("开仓价位风控点数配置无效");

        if (!TryPrice(buy ? quote?.Ask : quote?.Bid, out var current))
            return Block($"缺少有效{(buy ? "Ask" : "Bid")}报价，跳过开仓");
        if (!TryPrice(point, out var pointSize))
            return Block("缺少当前品种可靠的 MT5 Point，跳过开仓");
        if (string.IsNullOrWhiteSpace(symbol)) return Block("缺少交易品种，跳过开仓");

        try
        {
            if (nearbyThreshold > 0)
            {
                // Positions are required only when the nearby check is on. A null entry, a blank
                // symbol, or a same-symbol position typed neither BUY nor SELL blocks the trade
                // instead of being skipped.
                if (positions is null) return Block("缺少当前持仓数据，跳过开仓");
                foreach (var position in positions)
                {
                    if (position is null || string.IsNullOrWhiteSpace(position.Symbol))
                        return Block("当前持仓数据不完整，跳过开仓");
                    if (position.Symbol == symbol &&
                        !string.Equals(position.Type, "BUY", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(position.Type, "SELL", StringComparison.OrdinalIgnoreCase))
                        return Block($"持仓 #{position.Ticket} 方向无效，跳过开仓");
                    // Only positions on the exact symbol, compared ordinally, and in the same
                    // direction are measured.
                    if (!string.Equals(position.Symbol, symbol, StringComparison.Ordinal) ||
                        !string.Equals(position.Type, buy ? "BUY" : "SELL",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    if (!TryPrice(position.PriceOpen, out var open))
                        return Block($"持仓 #{position.Ticket} 开仓价无效，跳过开仓");
                    var blocked = Nearby(
                        $"{(buy ? "多" : "空")}单开仓价 #{position.Ticket}",
                        direction, current, open, pointSize, nearbyThreshold);
                    if (blocked is not null) return blocked;
                }
            }

            if (marketThreshold > 0)
            {
                var name = buy ? "短期压力位" : "短期支撑位";
                if (!TryPrice(buy ? resistance : support, out var reference))
                    return Block($"缺少有效{name}，跳过开仓");
                var blocked = Nearby(name, direction, current, reference, pointSize, marketThreshold);
                if (blocked is not null) return blocked;
            }
        }
        catch (OverflowException)
        {
            // Threshold times point can overflow decimal, and that blocks the trade instead of
            // throwing.
            return Block("价位风控数据超出计算范围，跳过开仓");
        }
        return new(true);
    }

    private static Result Block(string reason) => new(false, reason);

    private static bool TryPrice(double? value, out decimal price)
    {
        price = 0m;
        // Rejects null, zero, negative, NaN and infinity; the decimal cast can still overflow for
        // huge doubles, which also counts as no price.
        if (value is not > 0 || !double.IsFinite(value.Value)) return false;
        try
        {
            price = (decimal)value.Value;
            return price > 0;
        }
        catch (OverflowException) { return false; }
    }

    private static Result? Nearby(
        string name, TradeDecision direction, decimal current,
        decimal reference, decimal pointSize, int threshold)
    {
        var distance = Math.Abs(current - reference);
        // The boundary is inclusive. With Point 0.01 and threshold 50 the band is 0.50, so Ask
        // 2000.30 against an open of 2000.00, 30 points away, blocks, while 2000.51 passes.
        if (distance > (decimal)threshold * pointSize) return null;
        var side = direction == TradeDecision.Buy ? "多" : "空";
        // Invariant formatting keeps the decimal separator in the reason text independent of
        // machine locale.
        return Block(FormattableString.Invariant(
            $"{name}附近禁止开{side}：报价={current}，参考价={reference}，Point={pointSize}，阈值={threshold}点，距离={distance / pointSize}点"));
    }
}

/// <summary>
/// 开仓价位属于本地风控职责；不再把参数和方向规则注入 AI 提示词。
/// 旧版生成块和旧版规则行由 Strip 清理。
/// </summary>
public static partial class EntryPricePrompt
{
    /// <summary>
    /// Rules are ignored here; the prompt is only stripped.
    /// </summary>
    [Obsolete("开仓价位限制由本地程序执行，不再注入 AI 提示词。")]
    public static string ComposeAnalysis(string prompt, EntryPriceRules rules) => Strip(prompt);

    [Obsolete("开仓价位限制由本地程序执行，不再注入 AI 提示词。")]
    public static string ComposeRisk(string prompt, EntryPriceRules rules) => Strip(prompt);

    public static string Strip(string? prompt)
    {
        var raw = prompt ?? "";
        var stripped = GeneratedBlockRegex().Replace(raw, "");
        stripped = LegacyRuleRegex().Replace(stripped, "");
        // Three or more consecutive line breaks collapse to one blank line, so "a", four newlines,
        // "b" becomes "a", a blank line, "b"; trailing whitespace is trimmed.
        return Regex.Replace(stripped, @"(\r?\n){3,}", Environment.NewLine + Environment.NewLine).TrimEnd();
    }

    /// <summary>
    /// Removes the block from its start-marker line through the end marker and any following
    /// whitespace; lazy matching stops at the first end marker.
    /// </summary>
    [GeneratedRegex(
        @"(?ms)^【当前开仓价位风控设置】\r?\n.*?^【当前开仓价位风控设置结束】\s*")]
    private static partial Regex GeneratedBlockRegex();

    /// <summary>
    /// Matches one rule line, optionally bulleted, with any non-space point value, and consumes its
    /// line break.
    /// </summary>
    [GeneratedRegex(
        @"(?im)^\s*[-*]?\s*(?:当前持有多单的开仓价格正负\S+个点以内不开仓|当前持有空单的开仓价格正负\S+个点以内不开仓|若当前价格在短期支撑位正负\S+个点以内不开空单|若当前价格在短期(?:压力|阻力)位正负\S+个点以内不开多单)\s*\r?\n?")]
    private static partial Regex LegacyRuleRegex();
}
