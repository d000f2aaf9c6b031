/*
 * Shared building blocks for copy-trade syncing: a session check, reserved magic numbers and CP
 * comments that mark copied orders, and matching of local open positions to stored mirror rows.
 * CopyFollowPositions links positions to rows by ticket first and by magic second. CopyFollowStats
 * counts those matches and sums their profit.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.ViewModels;

namespace AiTrader.Services;

internal static class CopySessionGuard
{
    /// <summary>
    /// The &amp; operator binds tighter than &amp;&amp;. The check therefore reads as enabled and
    /// canOperate, and, when identity is required, a non-null captured identity equal to the
    /// current one.
    /// </summary>
    internal static bool IsCurrent(bool enabled, bool canOperate, bool requiresIdentity,
        AnalysisIdentity? captured, AnalysisIdentity? current) =>
        enabled & canOperate && (!requiresIdentity || captured is not null && captured == current);
}

public static class CopyFollowStats
{
    public static Result From(IReadOnlyList<PositionInfo> positions, IReadOnlyList<CopyMirrorRow> rows)
    {
        var filtered = CopyFollowPositions.Filter(positions, rows);
        return new Result(filtered.Count, filtered.Sum(p => p.Profit));
    }

    public readonly record struct Result(int PositionCount, double FloatingProfit);
}

public static class CopyMagic
{
    /// <summary>
    /// Magic numbers from Base upward are kept for copies. Mirrored ones use Base plus a sequence
    /// below MaxSeq, so seq 42 gives 7,700,000,042.
    /// </summary>
    public const long Base = 7_700_000_000L;

    public const long MaxSeq = 100_000L;

    /// <summary>
    /// Wider than IsMirrored: every value at or above Base counts as reserved, including values
    /// past Base + MaxSeq.
    /// </summary>
    public static bool IsReservedForCopy(long magic) => magic >= Base;

    public static long FromSeq(long seq)
    {
        if (seq < 0 || seq >= MaxSeq)
            throw new ArgumentOutOfRangeException(nameof(seq), $"跟单 magic 序号越界: {seq}");
        return Base + seq;
    }

    public static bool IsMirrored(long magic) => magic >= Base && magic < Base + MaxSeq;
}

public static class CopyOrderIdentity
{
    /// <summary>
    /// The format is CP:&lt;8 hex chars&gt;:&lt;leader ticket&gt;; the middle part is a hash of the
    /// share code, not the code itself.
    /// </summary>
    public static string CommentFor(string leaderShareCode, long leaderTicket) =>
        $"CP:{ScopeToken(leaderShareCode)}:{leaderTicket}";

    public static bool Matches(string? comment, string leaderShareCode, long leaderTicket) =>
        string.Equals((comment ?? "").Trim(), CommentFor(leaderShareCode, leaderTicket),
            StringComparison.OrdinalIgnoreCase);

    public static bool IsCopyComment(string? comment)
    {
        var parts = (comment ?? "").Trim().Split(':');
        return parts.Length == 3 &&
               parts[0].Equals("CP", StringComparison.OrdinalIgnoreCase) &&
               parts[1].Length == 8 &&
               parts[1].All(Uri.IsHexDigit) &&
               long.TryParse(parts[2], out var ticket) &&
               ticket > 0;
    }

    /// <summary>
    /// Takes the SHA-256 of the trimmed, upper-cased share code and keeps the first 4 bytes as 8
    /// uppercase hex digits, the length IsCopyComment checks for.
    /// </summary>
    private static string ScopeToken(string shareCode) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes((shareCode ?? "").Trim().ToUpperInvariant()))[..4]);
}

public static class CopyFollowPositions
{
    /// <summary>
    /// Returns only positions tied to a mirror row. A position matches by LocalTicket, or by a
    /// magic in the mirrored range for rows without a positive ticket.
    /// </summary>
    public static IReadOnlyList<CopyFollowPositionRow> Filter(
        IReadOnlyList<PositionInfo> positions,
        IReadOnlyList<CopyMirrorRow> rows)
    {
        if (positions.Count == 0 || rows.Count == 0)
            return [];
        var byTicket      = new Dictionary<long, CopyMirrorRow>();
        var byMagic       = new Dictionary<long, CopyMirrorRow>();
        var magicConflict = new HashSet<long>();
        foreach (var r in rows)
        {
            // TryAdd keeps the first row for a ticket and ignores later duplicates.
            if (r.LocalTicket != 0)
                byTicket.TryAdd(r.LocalTicket, r);
        }
        foreach (var r in rows)
        {
            // A magic claimed by two ticketless rows is recorded as a conflict, so it cannot be
            // tied to either row.
            if (r.LocalTicket <= 0 && r.LocalMagic > 0 && !byMagic.TryAdd(r.LocalMagic, r))
                magicConflict.Add(r.LocalMagic);
        }
        var result = new List<CopyFollowPositionRow>();
        foreach (var p in positions)
        {
            if (!byTicket.ContainsKey(p.Ticket) &&
                !(CopyMagic.IsMirrored(p.Magic) && byMagic.ContainsKey(p.Magic)))
                continue;
            CopyMirrorRow? mirror = null;
            long leaderTicket;
            if (byTicket.TryGetValue(p.Ticket, out var byT))
            {
                mirror = byT; leaderTicket = byT.LeaderTicket;
            }
            else if (byMagic.TryGetValue(p.Magic, out var byM))
            {
                // On a conflict the position is still listed, but with leader ticket 0 and no
                // mirror, so LeaderStateKnown is false.
                if (magicConflict.Contains(p.Magic)) leaderTicket = 0;
                else { mirror = byM; leaderTicket = byM.LeaderTicket; }
            }
            else continue;
            // LeaderClosed is true only when a mirror row was found and its state is Closed.
            var closed = mirror?.State == CopyMirrorState.Closed;
            result.Add(new CopyFollowPositionRow
            {
                Ticket = p.Ticket, Magic = p.Magic, LeaderTicket = leaderTicket,
                Symbol = p.Symbol, Side = (p.Type ?? "").ToUpperInvariant(),
                Volume = p.Volume, PriceOpen = p.PriceOpen, Sl = p.Sl, Tp = p.Tp,
                Profit = p.Profit, OpenTime = p.OpenTime,
                LeaderStateKnown = mirror != null, LeaderClosed = closed
            });
        }
        return result;
    }
}
