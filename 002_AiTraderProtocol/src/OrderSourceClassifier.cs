/*
 * Decides where an order came from by combining explicit link identifiers with the comment text,
 * and maps each source to its display label.
 */
namespace AiTrader.Protocol;

public static class OrderSourceClassifier
{
    /// <summary>合并策略识别和 AI 显式链路信号；显式信号可修正评论误判。</summary>
    public static OrderSource Classify(string? tradeGuid, string? comment, string? analysisGuid, string? copyLeaderCode)
    {
        // A copy leader code beats everything, and an analysis id beats the trade id check. The
        // comment decides only when neither is set and the trade id is non-blank and lacks the
        // "mht-" prefix, in any case. With an analysis id, a comment reading "AI Layout" still
        // gives AiLayout; any other comment, even "Copy Order", gives AiOrder.
        if (!string.IsNullOrWhiteSpace(copyLeaderCode)) return OrderSource.Copy;
        var source = FromComment(comment);
        if (!string.IsNullOrWhiteSpace(analysisGuid)) return source == OrderSource.AiLayout ? OrderSource.AiLayout : OrderSource.AiOrder;
        if (string.IsNullOrWhiteSpace(tradeGuid) || tradeGuid.StartsWith("mht-", StringComparison.OrdinalIgnoreCase)) return OrderSource.Other;
        return source;
    }

    /// <summary>解析交易评论中显式写入的来源；未知评论返回 Other。</summary>
    public static OrderSource FromComment(string? comment)
    {
        var text = (comment ?? "").Trim();
        // An exact match or the text followed by a space counts, so "AI Order 12" matches but "AI
        // Orders" is Other; Calendar is never returned here.
        if (text == "AI Order" || text.StartsWith("AI Order ", StringComparison.Ordinal)) return OrderSource.AiOrder;
        if (text == "AI Layout" || text.StartsWith("AI Layout ", StringComparison.Ordinal)) return OrderSource.AiLayout;
        if (text == "Copy Order") return OrderSource.Copy;
        if (string.Equals(text, "Eagle eye", StringComparison.OrdinalIgnoreCase)) return OrderSource.Strategy;
        return OrderSource.Other;
    }

    public static string Describe(OrderSource source) => source switch
    {
        OrderSource.All => "全部",
        OrderSource.AiOrder => "AI下单",
        OrderSource.AiLayout => "AI布局",
        OrderSource.Strategy => "策略",
        OrderSource.Copy => "跟单",
        OrderSource.Calendar => "日历跟单",
        _ => "其他",
    };

    /// <summary>The order tag calendar follow writes as comment: "CF-" and 23 lowercase hex digits.</summary>
    public static bool IsCalendarFollowTag(string? tag) =>
        tag is { Length: 26 } && tag.StartsWith("CF-", StringComparison.Ordinal) &&
        tag.AsSpan(3).IndexOfAnyExcept("0123456789abcdef") < 0;
}
