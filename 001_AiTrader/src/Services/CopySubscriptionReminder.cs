/*
 * Builds reminder texts for copy subscriptions, a low-balance warning for renewals due soon and a
 * renewal confirmation, each null when there is nothing to say.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AiTrader.Services;

public static class CopySubscriptionReminder
{
    public static string? LowBalanceMessage(
        IEnumerable<CopyExpiringSubscriptionDto> subscriptions,
        decimal balance,
        DateTime nowUtc)
    {
        // Keeps positive-priced subscriptions expiring within three days, one per publisher
        // (DistinctBy keeps the first in input order), sorted by expiry.
        var list = subscriptions.Where(s => s.PaidUntilUtc > nowUtc &&
                s.PaidUntilUtc <= nowUtc.AddDays(3) && s.RenewalPriceBull > 0)
            .DistinctBy(s => s.PublisherCustomerId).OrderBy(s => s.PaidUntilUtc).ToList();
        var due = list.Sum(s => s.RenewalPriceBull);
        // Balance is scaled by 20 before comparing: a balance of 5 gives 100, and a due total of
        // 120 yields a shortfall of 20.
        var decimalBalance = balance * 20m;
        if (list.Count == 0 || decimalBalance >= due) return null;
        var names = string.Join("\n", list.Select(s =>
            $"「{s.Nickname}」：{s.PaidUntilUtc.ToLocalTime():yyyy年MM月dd日 HH:mm} 到期，续费 {s.RenewalPriceBull:0.##} 牛气值"));
        return $"以下牛人堂订阅将在三天内到期：\n{names}\n\n" +
            $"续费合计需 {due:0.##} 牛气值，当前余额 {decimalBalance:0.##} 牛气值，" +
            $"还差 {due - decimalBalance:0.##} 牛气值。请及时充值，并在到期后续订。";
    }

    public static string? RenewalSuccessMessage(string nickname, CopyPublisherSubscriptionDto? result)
    {
        // Null unless the result is an active renewal with a known expiry.
        if (result is not { IsRenewal: true, IsActive: true, PaidUntilUtc: { } until })
            return null;
        return $"「{nickname}」续费成功。\n订阅有效期至 {until.ToLocalTime():yyyy年MM月dd日 HH:mm}。";
    }
}
