/*
 * Builds the sidebar's publishing summary from the publisher's live positions. Only positions that
 * CopyPublishDiff.IsPublishable accepts under the symbol whitelist are counted, and only their
 * Profit is summed. The Result carries both the raw numbers and invariant-culture display strings.
 */
using System.Globalization;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>由发布端的实时持仓快照计算侧边栏发布信息统计。</summary>
public static class PublishingSignalStats
{
    /// <summary>
    /// Pass this, or any negative count, to show a dash instead of a follower number.
    /// </summary>
    public const int FollowerCountUnknown = -1;

    public sealed record Result(
        int PositionCount,
        double FloatingProfit,
        string PositionCountText,
        string FloatingProfitText,
        string FollowerText,
        bool IsProfit);

    public static Result From(IEnumerable<PositionInfo>? positions, string? symbolWhitelist, int followerCount)
    {
        var count = 0;
        var floatingProfit = 0.0;
        // Null positions give a count of 0 and a profit of 0, which still reports IsProfit as
        // true.
        if (positions != null)
        {
            foreach (var position in positions)
            {
                if (!CopyPublishDiff.IsPublishable(position, symbolWhitelist))
                    continue;
                count++;
                floatingProfit += position.Profit;
            }
        }

        // IsProfit treats exactly zero as profit. FormatProfit renders 1234.5 as +1,234.50 and 0
        // as 0.00.
        return new Result(
            count,
            floatingProfit,
            count.ToString("0", CultureInfo.InvariantCulture),
            FormatProfit(floatingProfit),
            FormatFollowers(followerCount),
            floatingProfit >= 0);
    }

    // 浮动盈亏金额一律带正负号(负数自带负号 → -685.59)。
    private static string FormatProfit(double profit)
        => profit.ToString("+#,0.00;-#,0.00;0.00", CultureInfo.InvariantCulture);

    private static string FormatFollowers(int followerCount)
        => followerCount >= 0
            ? followerCount.ToString("0", CultureInfo.InvariantCulture)
            : "—";
}
