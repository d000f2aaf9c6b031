// Stands in for the vendor server's copy trading (/api/copy/*, CopyTradingApiClient): a publisher's
// signal sources (leaders), what they publish, and followers' subscriptions, favourites and mirrors.
// Every publisher costs the monthly price of their profile, charged from the follower's balance,
// so an unpaid account's subscriptions are refused.
using System.Text.Json.Nodes;
using static AiTraderServer.AiTraderServerHost;

namespace AiTraderServer;

internal sealed class Leader(string code, User owner, long mt5Account, DateTime createdAtUtc)
{
    public string Code { get; } = code;
    public User Owner { get; } = owner;
    public long Mt5Account { get; } = mt5Account;
    public DateTime CreatedAtUtc { get; } = createdAtUtc;
    // The signal's own name and declared symbols, saved from the publish page.
    public string? Nickname { get; set; }
    public string Symbols { get; set; } = "";
    public string Name => Nickname ?? Owner.Nickname;
    public bool Enabled { get; set; }
    public DateTime? LastSeenUtc { get; set; }
    public double Equity { get; set; }
    public JsonObject? Statistics { get; set; }
    public Dictionary<long, CopyPosition> Positions { get; } = new();
    public IEnumerable<CopyPosition> Closed => Positions.Values.Where(p => p.ClosedAtUtc is not null).OrderBy(p => p.ClosedAtUtc);
}

internal sealed record CopyPosition(long Ticket, string Symbol, string Side, double Volume, double OpenPrice, double Sl, double Tp,
    DateTime OpenedAtUtc, DateTime? ClosedAtUtc, bool AutoCloseFollower, string? Source, double Profit);

internal static class CopyRoutes
{
    private sealed record PublishBody(long Mt5Account, double Balance, double Equity, JsonObject? AccountStatistics,
        bool AutoCloseMissingPositions, List<CopyPosition>? Positions);
    private sealed record EnableBody(bool Enabled, long Mt5Account);
    private sealed record SubscribeBody(string? ShareCode);
    private sealed record LeaderBody(long Mt5Account, string? Nickname, string? Symbols);
    private sealed record ProfileBody(string? Nickname, string? StyleDescription, decimal? PriceBullPerMonth);

    public static void Map(RouteGroupBuilder auth, ServerState s)
    {
        var copy = auth.MapGroup("/api/copy");
        bool Online(Leader l) => l.LastSeenUtc is { } t && s.Now - t < TimeSpan.FromSeconds(60);
        int Followers(Leader l) => s.Users.Count(u => u.Subscriptions.ContainsKey(l.Code));
        Leader? Find(string code) => s.Leaders.FirstOrDefault(l => string.Equals(l.Code, code, StringComparison.OrdinalIgnoreCase));
        double WinRate(Leader l) => l.Closed.Any() ? (double)l.Closed.Count(p => p.Profit > 0) / l.Closed.Count() : 0;
        double Drawdown(IEnumerable<CopyPosition> closed)
        {
            double sum = 0, peak = 0, worst = 0;
            foreach (var p in closed) { sum += p.Profit; peak = Math.Max(peak, sum); worst = Math.Max(worst, peak - sum); }
            return worst;
        }
        object Card(Leader l, User me) => new
        {
            shareCode = l.Code, nickname = l.Name, styleDescription = l.Owner.StyleDescription,
            symbols = l.Symbols.Length > 0 ? l.Symbols : string.Join(",", l.Positions.Values.Select(p => p.Symbol).Distinct()),
            mt5Account = l.Mt5Account, online = Online(l), followerCount = Followers(l), closedTrades = l.Closed.Count(),
            winRate = WinRate(l), totalProfit = l.Closed.Sum(p => p.Profit), hasEnoughSample = l.Closed.Count() >= 10,
            hasStatistics = l.Closed.Any(), statisticsCutoffUtc = s.Now, priceBullPerMonth = l.Owner.PriceBullPerMonth,
            isMine = l.Owner == me, isFavorite = me.Favorites.Contains(l.Code),
        };
        object? Subscription(Leader l, User me) => me.Subscriptions.TryGetValue(l.Code, out var from)
            ? new { leaderShareCode = l.Code, leaderNickname = l.Name, leaderEnabled = l.Enabled, leaderOnline = Online(l),
                effectiveFromUtc = from, volumeMode = 0, volume = 0.01 }
            : null;
        bool Paid(User me, User publisher) =>
            me.PublisherSubscriptions.TryGetValue(publisher.Id, out var sub) && sub.PaidUntilUtc > s.Now;
        object PublisherSubscription(User me, User publisher, bool renewal)
        {
            var sub = me.PublisherSubscriptions[publisher.Id];
            return new { publisherCustomerId = publisher.Id, priceModel = "monthly", priceAmount = publisher.PriceBullPerMonth,
                periodDays = 30, paidUntilUtc = sub.PaidUntilUtc, isActive = sub.PaidUntilUtc > s.Now, isSubscribed = sub.IsSubscribed,
                isRenewal = renewal };
        }
        // A month of the publisher, paid from the balance unless a paid month still runs.
        string? Pay(User me, User publisher)
        {
            if (publisher == me) return "不能订阅自己";
            if (Paid(me, publisher)) { me.PublisherSubscriptions[publisher.Id].IsSubscribed = true; return null; }
            if (publisher.PriceBullPerMonth is not { } price) return "该发布者尚未定价，暂不能订阅";
            if (!s.TryCharge(me, price / 20m, "CopySubscribeDeduct", "订阅发布者 " + publisher.Nickname))
                return "余额不足，请先充值";
            me.PublisherSubscriptions[publisher.Id] = new() { PaidUntilUtc = s.Now.AddDays(30), IsSubscribed = true };
            return null;
        }
        List<CopyPosition> Orders(Leader l, DateTime? from, DateTime? to) => l.Closed
            .Where(p => (from is null || p.ClosedAtUtc >= from.Value.ToUniversalTime()) && (to is null || p.ClosedAtUtc <= to.Value.ToUniversalTime()))
            .Reverse().ToList();
        IEnumerable<User> Publishers() => s.Users.Where(u => s.Leaders.Any(l => l.Owner == u));
        object PublisherCard(User p, User me)
        {
            var leaders = s.Leaders.Where(l => l.Owner == p).ToList();
            return new
            {
                publisherCustomerId = p.Id, nickname = p.Nickname, styleDescription = p.StyleDescription, online = leaders.Any(Online),
                followerCount = leaders.Sum(Followers), totalProfit = leaders.Sum(l => l.Closed.Sum(c => c.Profit)),
                maxDrawdown = Drawdown(leaders.SelectMany(l => l.Closed).OrderBy(c => c.ClosedAtUtc)),
                priceBullPerMonth = p.PriceBullPerMonth, isMine = p == me,
                isFavorite = leaders.Any(l => me.Favorites.Contains(l.Code)),
                isSubscribed = Paid(me, p) && me.PublisherSubscriptions[p.Id].IsSubscribed,
            };
        }
        IResult Locked(HttpContext c, Func<User, IResult> handler) { lock (s.Sync) return handler(Me(c)); }

        copy.MapGet("/leaders", (HttpContext c) => Locked(c, me =>
            Results.Json(s.Leaders.Where(l => l.Enabled || l.Owner == me).Select(l => Card(l, me)).ToList())));
        copy.MapGet("/leaders/{code}", (string code, DateTime? from, DateTime? to, HttpContext c) => Locked(c, me =>
        {
            if (Find(code) is not { } l) return Error("信号源不存在", 404);
            var orders = Orders(l, from, to);
            var vipDays = l.Owner.VipExpiresAt is { } v && v > s.Now ? (int)Math.Ceiling((v - s.Now).TotalDays) : 0;
            return Results.Json(new
            {
                card = Card(l, me), equity = l.Equity, leaderVipDays = vipDays, symbolSpreads = l.Statistics?["symbolSpreads"]?.DeepClone(),
                positions = l.Positions.Values.Where(p => p.ClosedAtUtc is null).ToList(),
                orders = orders.Take(20).ToList(), nextOrderCursor = orders.Count > 20 ? "20" : null,
            });
        }));
        copy.MapGet("/leaders/{code}/orders", (string code, DateTime? from, DateTime? to, string? cursor, HttpContext c) => Locked(c, me =>
        {
            if (Find(code) is not { } l) return Error("信号源不存在", 404);
            var orders = Orders(l, from, to);
            var skip = int.TryParse(cursor, out var n) ? n : 0;
            return Results.Json(new { orders = orders.Skip(skip).Take(20).ToList(), nextCursor = orders.Count > skip + 20 ? (skip + 20).ToString() : null });
        }));
        // The mirror: the follower's subscription and the leader's positions, with those closed in the last day.
        copy.MapGet("/leaders/{code}/mirror", (string code, HttpContext c) => Locked(c, me =>
        {
            if (Find(code) is not { } l) return Error("信号源不存在", 404);
            var subscription = Subscription(l, me);
            var positions = subscription is null ? [] : l.Positions.Values
                .Where(p => p.ClosedAtUtc is null || s.Now - p.ClosedAtUtc < TimeSpan.FromDays(1)).OrderBy(p => p.OpenedAtUtc).ToList();
            return Results.Json(new { subscription, positions });
        }));
        copy.MapPost("/leaders/{code}/reset-follow", (string code, HttpContext c) => Locked(c, me =>
        {
            if (Find(code) is not { } l || !me.Subscriptions.ContainsKey(l.Code)) return Error("未订阅该信号源", 404);
            me.Subscriptions[l.Code] = s.Now;
            return Results.Json(new { ok = true });
        }));
        copy.MapDelete("/leaders/{code}", (string code, HttpContext c) => Locked(c, me =>
        {
            if (Find(code) is not { } l || l.Owner != me) return Error("信号源不存在", 404);
            s.Leaders.Remove(l);
            me.Favorites.Remove(l.Code);
            return Results.Json(new { ok = true });
        }));

        copy.MapGet("/subscriptions", (HttpContext c) => Locked(c, me =>
            Results.Json(me.Subscriptions.Keys.Select(Find).OfType<Leader>().Select(l => Subscription(l, me)).ToList())));
        copy.MapPost("/subscriptions", (SubscribeBody b, HttpContext c) => Locked(c, me =>
        {
            if (Find(b.ShareCode ?? "") is not { Enabled: true } l) return Error("信号源不存在或已停止发布", 404);
            if (!me.Subscriptions.ContainsKey(l.Code))
            {
                if (Pay(me, l.Owner) is { } refusal) return Error(refusal, refusal.StartsWith("余额") ? 402 : 400);
                me.Subscriptions[l.Code] = s.Now;
            }
            return Results.Json(new { subscription = Subscription(l, me) });
        }));
        copy.MapDelete("/subscriptions/{code}", (string code, HttpContext c) => Locked(c, me =>
            me.Subscriptions.Remove(code) ? Results.Json(new { ok = true }) : Error("未订阅该信号源", 404)));
        copy.MapGet("/publishers", (string? keyword, int? limit, HttpContext c) => Locked(c, me =>
            Results.Json(Publishers().Where(p => string.IsNullOrWhiteSpace(keyword) || p.Nickname.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                .Take(Math.Clamp(limit ?? 50, 1, 500)).Select(p => PublisherCard(p, me)).ToList())));
        copy.MapGet("/publishers/{id:int}", (int id, HttpContext c) => Locked(c, me =>
        {
            if (Publishers().FirstOrDefault(p => p.Id == id) is not { } publisher) return Error("发布者不存在", 404);
            var signals = s.Leaders.Where(l => l.Owner == publisher).Select(l => new
            {
                shareCode = l.Code, nickname = l.Name, mt5Account = l.Mt5Account, enabled = l.Enabled, online = Online(l),
                isFollowTarget = me.Subscriptions.ContainsKey(l.Code), canFollow = l.Enabled && publisher != me,
                followBlockReason = publisher == me ? "不能跟随自己的信号源" : l.Enabled ? null : "该信号源已停止发布",
                closedTrades = l.Closed.Count(), winRate = WinRate(l), totalProfit = l.Closed.Sum(p => p.Profit),
                maxDrawdown = Drawdown(l.Closed), hasEnoughSample = l.Closed.Count() >= 10, hasStatistics = l.Closed.Any(),
                statisticsCutoffUtc = s.Now,
            }).ToList();
            var subscription = me.PublisherSubscriptions.ContainsKey(id) ? PublisherSubscription(me, publisher, false) : null;
            return Results.Json(new { card = PublisherCard(publisher, me), signals, subscription });
        }));
        copy.MapPost("/publishers/{id:int}/subscription", (int id, HttpContext c) => Locked(c, me =>
        {
            if (Publishers().FirstOrDefault(p => p.Id == id) is not { } publisher) return Error("发布者不存在", 404);
            var renewal = me.PublisherSubscriptions.ContainsKey(id);
            if (Pay(me, publisher) is { } refusal) return Error(refusal, refusal.StartsWith("余额") ? 402 : 400);
            return Results.Json(PublisherSubscription(me, publisher, renewal));
        }));
        copy.MapDelete("/publishers/{id:int}/subscription", (int id, HttpContext c) => Locked(c, me =>
        {
            if (!me.PublisherSubscriptions.TryGetValue(id, out var sub)) return Error("未订阅该发布者", 404);
            sub.IsSubscribed = false;
            return Results.Json(new { ok = true });
        }));
        copy.MapGet("/publisher-subscriptions/expiring", (HttpContext c) => Locked(c, me =>
            Results.Json(me.PublisherSubscriptions.Where(p => p.Value.IsSubscribed && p.Value.PaidUntilUtc - s.Now < TimeSpan.FromDays(3))
                .Select(p => new { publisherCustomerId = p.Key, nickname = s.Users.First(u => u.Id == p.Key).Nickname,
                    paidUntilUtc = p.Value.PaidUntilUtc, renewalPriceBull = s.Users.First(u => u.Id == p.Key).PriceBullPerMonth ?? 0 }).ToList())));
        copy.MapGet("/favorites", (HttpContext c) => Locked(c, me =>
            Results.Json(me.Favorites.Select(Find).OfType<Leader>().Select(l => new
            {
                shareCode = l.Code, nickname = l.Name, enabled = l.Enabled, online = Online(l),
                closedTrades = l.Closed.Count(), winRate = WinRate(l), hasEnoughSample = l.Closed.Count() >= 10,
            }).ToList())));
        copy.MapPut("/favorites/{code}", (string code, HttpContext c) => Locked(c, me =>
        {
            if (Find(code) is not { } l) return Error("信号源不存在", 404);
            me.Favorites.Add(l.Code);
            return Results.Json(new { ok = true });
        }));
        copy.MapDelete("/favorites/{code}", (string code, HttpContext c) => Locked(c, me =>
            me.Favorites.Remove(code) ? Results.Json(new { ok = true }) : Error("未收藏该信号源", 404)));

        object MyLeader(Leader l, User me) => new { card = Card(l, me), enabled = l.Enabled, mt5Account = l.Mt5Account, createdAtUtc = l.CreatedAtUtc };
        Leader NewLeader(User me, long mt5Account)
        {
            var l = new Leader($"S{1000 + ++s.LeaderCount}", me, mt5Account, s.Now);
            s.Leaders.Add(l);
            return l;
        }
        copy.MapGet("/my-leaders", (HttpContext c) => Locked(c, me =>
            Results.Json(s.Leaders.Where(l => l.Owner == me).Select(l => MyLeader(l, me)).ToList())));
        // Saves the signal's name and declared symbols, creating this MT5 account's signal source if needed.
        copy.MapPut("/my-leaders", (LeaderBody b, HttpContext c) => Locked(c, me =>
        {
            if (b.Mt5Account <= 0) return Error("MT5 账号无效");
            if (string.IsNullOrWhiteSpace(b.Nickname)) return Error("请填写信号名称");
            var l = s.Leaders.FirstOrDefault(x => x.Owner == me && x.Mt5Account == b.Mt5Account) ?? NewLeader(me, b.Mt5Account);
            (l.Nickname, l.Symbols) = (b.Nickname.Trim(), b.Symbols?.Trim() ?? "");
            return Results.Json(MyLeader(l, me));
        }));
        copy.MapGet("/my-publisher", (HttpContext c) => Locked(c, me => Results.Json(PublisherCard(me, me))));
        copy.MapPut("/my-publisher", (ProfileBody b, HttpContext c) => Locked(c, me =>
        {
            if (string.IsNullOrWhiteSpace(b.Nickname)) return Error("请填写昵称");
            if (b.PriceBullPerMonth < 0) return Error("订阅价格不能为负");
            (me.Nickname, me.StyleDescription, me.PriceBullPerMonth) = (b.Nickname.Trim(), b.StyleDescription?.Trim() ?? "", b.PriceBullPerMonth);
            return Results.Json(PublisherCard(me, me));
        }));
        copy.MapPost("/my-leaders/enabled", (EnableBody b, HttpContext c) => Locked(c, me =>
        {
            if (b.Mt5Account <= 0) return Error("MT5 账号无效");
            var l = s.Leaders.FirstOrDefault(x => x.Owner == me && x.Mt5Account == b.Mt5Account);
            if (l is null)
            {
                if (!b.Enabled) return Error("该账号没有信号源", 404);
                l = NewLeader(me, b.Mt5Account);
            }
            l.Enabled = b.Enabled;
            return Results.Json(MyLeader(l, me));
        }));
        // What the leader publishes replaces its open positions; those missing are closed unless
        // this is the first publish after enabling.
        copy.MapPost("/publish", (PublishBody b, HttpContext c) => Locked(c, me =>
        {
            if (s.Leaders.FirstOrDefault(x => x.Owner == me && x.Mt5Account == b.Mt5Account) is not { Enabled: true } l)
                return Results.Json(new { ok = false, reason = "该账号未开启带单" });
            var published = (b.Positions ?? []).ToDictionary(p => p.Ticket);
            foreach (var p in published.Values) l.Positions[p.Ticket] = p;
            if (b.AutoCloseMissingPositions)
                foreach (var p in l.Positions.Values.Where(p => p.ClosedAtUtc is null && !published.ContainsKey(p.Ticket)).ToList())
                    l.Positions[p.Ticket] = p with { ClosedAtUtc = s.Now };
            (l.Equity, l.Statistics, l.LastSeenUtc) = (b.Equity, b.AccountStatistics ?? l.Statistics, s.Now);
            return Results.Json(new { ok = true, reason = "", followerCount = Followers(l) });
        }));
        copy.MapPost("/heartbeat", (PublishBody b, HttpContext c) => Locked(c, me =>
        {
            if (s.Leaders.FirstOrDefault(x => x.Owner == me && x.Mt5Account == b.Mt5Account) is not { Enabled: true } l)
                return Results.Json(new { ok = false, reason = "该账号未开启带单" });
            (l.Equity, l.Statistics, l.LastSeenUtc) = (b.Equity, b.AccountStatistics ?? l.Statistics, s.Now);
            return Results.Json(new { ok = true, reason = "", followerCount = Followers(l) });
        }));
        StatsRoutes.Map(copy, s);
    }
}
