/*
 * Turns the account's own open positions into snapshots for publishing to followers, decides
 * whether a new snapshot differs enough from the last one to need publishing, and builds the
 * publish request. Extract drops mirrored copy positions, symbols outside the whitelist, and
 * anything that is not BUY or SELL. NeedsPublish then compares the result against the previously
 * published list, and ToRequest packs it with the account figures.
 */
using AiTrader.Models;

namespace AiTrader.Services;

public static class CopyPublishDiff
{
    /// <summary>
    /// Tolerance for comparing volume, stop loss and take profit as doubles; differences at or
    /// below 1e-9 count as unchanged.
    /// </summary>
    private const double PriceEpsilon = 1e-9;

    public static bool IsPublishable(PositionInfo? p, string? symbolWhitelist)
    {
        if (p == null)
            return false;
        // Positions opened by copying another leader are never republished; they are recognised by
        // their magic range or their CP comment.
        if (CopyMagic.IsMirrored(p.Magic) || CopyOrderIdentity.IsCopyComment(p.Comment))
            return false;
        if (!CopySymbolMatch.AllowedByWhitelist(symbolWhitelist, p.Symbol))
            return false;
        var side = (p.Type ?? "").Trim().ToUpperInvariant();
        return side is "BUY" or "SELL";
    }

    public static List<Snapshot> Extract(
        IEnumerable<PositionInfo>? positions,
        string? symbolWhitelist,
        IReadOnlySet<long>? mirrorTickets = null)
    {
        var list = new List<Snapshot>();
        if (positions == null)
            return list;
        foreach (var p in positions)
        {
            // Tickets the caller already knows to be mirrors are skipped, even when their magic
            // and comment look ordinary.
            if (mirrorTickets != null && mirrorTickets.Contains(p.Ticket))
                continue;
            if (!IsPublishable(p, symbolWhitelist))
                continue;
            var side = (p.Type ?? "").Trim().ToUpperInvariant();
            // OpenTime is read as Unix seconds and converted to a UTC DateTime; Source is a
            // display label derived from the comment.
            list.Add(new Snapshot(
                p.Ticket,
                p.Symbol ?? "",
                side,
                p.Volume,
                p.PriceOpen,
                p.Sl,
                p.Tp,
                DateTimeOffset.FromUnixTimeSeconds(p.OpenTime).UtcDateTime,
                SourceForPosition(p),
                p.Profit));
        }
        return list;
    }

    public static bool NeedsPublish(IReadOnlyList<Snapshot> previous, IReadOnlyList<Snapshot> current) =>
        NeedsPublish(hasPrevious: true, previous, current);

    /// <summary>
    /// A first publish (hasPrevious false) always goes out. Otherwise an added or removed ticket,
    /// or a change in SL, TP, volume, side, symbol or source, triggers publishing. Open price and
    /// profit are not compared, so a drift in profit alone never republishes. Example: SL moving
    /// from 1.2345 to 1.2346 differs by 0.0001, which is above PriceEpsilon, so the method returns
    /// true.
    /// </summary>
    public static bool NeedsPublish(bool hasPrevious, IReadOnlyList<Snapshot> previous, IReadOnlyList<Snapshot> current)
    {
        if (!hasPrevious)
            return true;
        // A count change means a position opened or closed, so no per-ticket comparison is needed.
        if (previous.Count != current.Count)
            return true;

        // ToDictionary throws if previous holds the same ticket twice.
        var map = previous.ToDictionary(s => s.Ticket);
        foreach (var cur in current)
        {
            if (!map.TryGetValue(cur.Ticket, out var prev))
                return true;
            if (Math.Abs(prev.Sl - cur.Sl) > PriceEpsilon)
                return true;
            if (Math.Abs(prev.Tp - cur.Tp) > PriceEpsilon)
                return true;
            if (Math.Abs(prev.Volume - cur.Volume) > PriceEpsilon)
                return true;
            if (!string.Equals(prev.Side, cur.Side, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!CopySymbolMatch.IsSame(prev.Symbol, cur.Symbol))
                return true;
            if (!string.Equals(prev.Source, cur.Source, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Every position is sent with AutoCloseFollower set to true; autoCloseMissingPositions and the
    /// optional statistics pass through unchanged.
    /// </summary>
    public static CopyPublishRequest ToRequest(IReadOnlyList<Snapshot> snapshots, long mt5Account, double balance, double equity, bool autoCloseMissingPositions,
        CopyAccountStatisticsDto? accountStatistics = null) =>
        new()
        {
            Mt5Account = mt5Account,
            Balance = balance,
            Equity = equity,
            AccountStatistics = accountStatistics,
            AutoCloseMissingPositions = autoCloseMissingPositions,
            Positions = snapshots.Select(s => new CopyPositionDto
            {
                Ticket = s.Ticket,
                Symbol = s.Symbol,
                Side = s.Side,
                Volume = s.Volume,
                OpenPrice = s.OpenPrice,
                Sl = s.Sl,
                Tp = s.Tp,
                OpenedAtUtc = s.OpenedAtUtc,
                AutoCloseFollower = true,
                Source = s.Source,
                Profit = s.Profit
            }).ToList()
        };

    /// <summary>
    /// 发布给跟单者看的「来源」：交易内容（下单状态说明）。
    /// 跟单仓带 magic 完整键，走 <see cref="CopyMagic.IsMirrored"/>；
    /// 老版本只写入 <c>CP:{安全码}:{leader ticket}</c>，magic 仍可能是普通值。
    /// 两层只影响这条展示文案，不参与跟单同步键判定。
    /// </summary>
    private static string? SourceForPosition(PositionInfo p)
    {
        // 该仓由跟单镜像（magic 落在跟单区间或 comment 带 CP:）→ 跟单
        if (CopyMagic.IsMirrored(p.Magic) || CopyOrderIdentity.IsCopyComment(p.Comment))
            return "跟单";

        // 按下单时写入的固定 comment 区分来源
        var comment = (p.Comment ?? "").Trim();
        return comment switch
        {
            "AI Order"  => "AI下单",
            "AI Layout" => "AI布局",
            "Copy Order" => "跟单",
            _ when string.Equals(comment, "Eagle eye", StringComparison.OrdinalIgnoreCase) => "策略",
            _ => "其他"
        };
    }

    /// <summary>
    /// Immutable view of one publishable position; Source and Profit default to null and 0 when not
    /// given.
    /// </summary>
    public sealed record Snapshot(
        long Ticket,
        string Symbol,
        string Side,
        double Volume,
        double OpenPrice,
        double Sl,
        double Tp,
        DateTime OpenedAtUtc,
        string? Source = null,
        double Profit = 0);
}
