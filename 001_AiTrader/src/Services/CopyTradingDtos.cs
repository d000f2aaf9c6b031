/*
 * Plain property bags that System.Text.Json maps to and from the copy-trading request and response
 * bodies. Position records go up in publish requests and come back in mirror, detail and
 * order-page responses. Leader cards are nested whole in details and in the user's own leaders,
 * and publisher cards in publisher profiles. Strings, lists and nested cards start initialized, so
 * a field the server omits reads as empty rather than null, though a field sent as explicit JSON
 * null still overwrites the default. Only CopyPublishResult adds logic, through computed
 * properties kept out of the JSON.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Services;

// 跟单接口（/api/copy/...）的请求与响应体。JSON 字段为 camelCase（System.Text.Json Web 默认）。

/// <summary>一笔带单仓位：发布时由带单端上行，镜像/详情接口原样下发。</summary>
public sealed class CopyPositionDto
{
    public long Ticket { get; set; }
    public string Symbol { get; set; } = "";
    /// <summary>BUY / SELL。</summary>
    public string Side { get; set; } = "";
    public double Volume { get; set; }
    public double OpenPrice { get; set; }
    /// <summary>
    /// Non-nullable doubles, so a missing stop-loss or take-profit field reads as 0 and cannot be
    /// told apart from a level sent as 0.
    /// </summary>
    public double Sl { get; set; }
    public double Tp { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>非空表示信号源已平仓。</summary>
    public DateTime? ClosedAtUtc { get; set; }
    /// <summary>信号源平仓时是否同时平掉跟随者的仓位。</summary>
    public bool AutoCloseFollower { get; set; }
    public string? Source { get; set; }
    public double Profit { get; set; }
}

/// <summary>各品种点差（点）的采样快照。</summary>
public sealed class CopySymbolSpreadsDto
{
    /// <summary>
    /// Keyed by symbol name; the web naming policy renames properties but not dictionary keys, so
    /// symbols keep their original case.
    /// </summary>
    public Dictionary<string, double> Points { get; set; } = new();
    public DateTime SampledAtUtc { get; set; }
}

/// <summary>带单账户统计，随发布与心跳上行。</summary>
public sealed class CopyAccountStatisticsDto
{
    /// <summary>
    /// Every figure is nullable, so a field left out stays distinguishable from a real 0, unlike
    /// the non-nullable Balance and Equity on the request types.
    /// </summary>
    public double? Balance { get; set; }
    public double? Equity { get; set; }
    public double? FloatingProfit { get; set; }
    public double? Credit { get; set; }
    public double? Margin { get; set; }
    public double? FreeMargin { get; set; }
    public string? Currency { get; set; }
    public string? Server { get; set; }
    public string? Broker { get; set; }
    public string? AccountType { get; set; }
    public double? Leverage { get; set; }
    public CopySymbolSpreadsDto? SymbolSpreads { get; set; }
}

/// <summary>POST /api/copy/publish：带单端公开持仓快照。</summary>
public sealed class CopyPublishRequest
{
    public long Mt5Account { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public CopyAccountStatisticsDto? AccountStatistics { get; set; }
    /// <summary>开启带单后的首次发布为 false：服务端不据此平掉快照里缺失的仓位。</summary>
    public bool AutoCloseMissingPositions { get; set; }
    /// <summary>
    /// Starts empty, so a publish with no open positions sends an empty array rather than null.
    /// </summary>
    public List<CopyPositionDto> Positions { get; set; } = new();
}

/// <summary>POST /api/copy/heartbeat：带单端每 10 秒的心跳。</summary>
public sealed class CopyHeartbeatRequest
{
    /// <summary>
    /// The three values every heartbeat needs come through the constructor; AccountStatistics is
    /// optional and stays null unless the caller sets it.
    /// </summary>
    public CopyHeartbeatRequest(long mt5Account, double balance, double equity)
    {
        Mt5Account = mt5Account;
        Balance = balance;
        Equity = equity;
    }

    public long Mt5Account { get; set; }
    public double Balance { get; set; }
    public double Equity { get; set; }
    public CopyAccountStatisticsDto? AccountStatistics { get; set; }
}

/// <summary>发布 / 心跳的应答。服务端给出原因的失败算「被拒」；网络失败 Reason 为空。</summary>
public sealed class CopyPublishResult
{
    public bool Ok { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// The server's followerCount lands here as a nullable int, so its absence can be told apart
    /// from a count of zero.
    /// </summary>
    [JsonPropertyName("followerCount")] public int? FollowerCountValue { get; set; }

    /// <summary>
    /// JsonIgnore keeps these computed properties out of both serialization and deserialization.
    /// </summary>
    [JsonIgnore] public bool HasFollowerCount => FollowerCountValue.HasValue;
    /// <summary>
    /// Reads 0 when no count came back; check HasFollowerCount before treating 0 as a real count.
    /// </summary>
    [JsonIgnore] public int FollowerCount => FollowerCountValue ?? 0;
    /// <summary>
    /// A failure with a reason is a refusal. A failure with an empty reason, as ToPublishResult
    /// builds for transport failures, is not.
    /// </summary>
    [JsonIgnore] public bool IsRejected => !Ok && !string.IsNullOrEmpty(Reason);
}

/// <summary>跟随者对某信号源的订阅。</summary>
public sealed class CopySubscriptionDto
{
    public string LeaderShareCode { get; set; } = "";
    public string LeaderNickname { get; set; } = "";
    public bool LeaderEnabled { get; set; }
    public bool LeaderOnline { get; set; }
    /// <summary>订阅生效时刻：此前已开的带单仓位不补跟。</summary>
    public DateTime EffectiveFromUtc { get; set; }
    /// <summary>0 = 固定手数，1 = 倍率。</summary>
    public int VolumeMode { get; set; }
    /// <summary>
    /// Read together with VolumeMode: a fixed lot size when the mode is 0, a multiplier when it is
    /// 1.
    /// </summary>
    public double Volume { get; set; }
}

/// <summary>GET /api/copy/leaders/{code}/mirror：当前订阅 + 信号源的持仓（含刚平的仓位）。</summary>
public sealed class CopyMirrorResponse
{
    /// <summary>
    /// Nullable, so callers must handle a mirror reply that has no subscription object.
    /// </summary>
    public CopySubscriptionDto? Subscription { get; set; }
    public List<CopyPositionDto> Positions { get; set; } = new();
}

/// <summary>信号源卡片（广场列表、我的信号源、详情）。</summary>
public sealed class CopyLeaderCardDto
{
    /// <summary>
    /// The code used in every /leaders/{code} path; the client trims and escapes it before putting
    /// it in a URL.
    /// </summary>
    public string ShareCode { get; set; } = "";
    public string Nickname { get; set; } = "";
    public string StyleDescription { get; set; } = "";
    /// <summary>带单者自填的品种，逗号分隔。</summary>
    public string Symbols { get; set; } = "";
    public long Mt5Account { get; set; }
    public bool Online { get; set; }
    public int FollowerCount { get; set; }
    public int ClosedTrades { get; set; }
    /// <summary>胜率（小数，0.625 = 62.5%）。</summary>
    public double WinRate { get; set; }
    public double TotalProfit { get; set; }
    /// <summary>
    /// Both flags are taken from the server as given; nothing here derives them from ClosedTrades.
    /// </summary>
    public bool HasEnoughSample { get; set; }
    public bool HasStatistics { get; set; }
    public DateTime? StatisticsCutoffUtc { get; set; }
    /// <summary>
    /// Nullable decimal: null and a set price are distinct states, and decimal keeps the amount
    /// exact.
    /// </summary>
    public decimal? PriceBullPerMonth { get; set; }
    public bool IsMine { get; set; }
    public bool IsFavorite { get; set; }
}

/// <summary>GET /api/copy/leaders/{code}：信号源详情。</summary>
public sealed class CopyLeaderDetailDto
{
    /// <summary>
    /// Initialized, so a detail reply without a card still gives an empty card instead of null.
    /// </summary>
    public CopyLeaderCardDto Card { get; set; } = new();
    /// <summary>带单者净值；不大于 0 表示未公开。</summary>
    public double Equity { get; set; }
    /// <summary>带单者 VIP 剩余天数。</summary>
    public int LeaderVipDays { get; set; }
    public CopySymbolSpreadsDto? SymbolSpreads { get; set; }
    /// <summary>当前持仓。</summary>
    public List<CopyPositionDto> Positions { get; set; } = new();
    /// <summary>请求时间窗内的历史订单首页。</summary>
    public List<CopyPositionDto> Orders { get; set; } = new();
    /// <summary>下一页游标；为空表示没有更多。</summary>
    public string? NextOrderCursor { get; set; }
}

/// <summary>GET /api/copy/leaders/{code}/orders：历史订单的一页。</summary>
public sealed class CopyLeaderOrdersPageDto
{
    public List<CopyPositionDto> Orders { get; set; } = new();
    /// <summary>
    /// Pass this back as the cursor argument of the next GetLeaderOrdersAsync call.
    /// </summary>
    public string? NextCursor { get; set; }
}

/// <summary>POST /api/copy/subscriptions。</summary>
public sealed class CopySubscribeRequest
{
    /// <summary>
    /// The only field of the subscribe body, serialized as shareCode.
    /// </summary>
    public string ShareCode { get; set; } = "";
}

/// <summary>订阅成功后的应答。</summary>
public sealed class CopySubscribeResponse
{
    public CopySubscriptionDto? Subscription { get; set; }
}

/// <summary>我发布的信号源。</summary>
public sealed class CopyMyLeaderDto
{
    public CopyLeaderCardDto Card { get; set; } = new();
    /// <summary>发布开关。</summary>
    public bool Enabled { get; set; }
    /// <summary>绑定的 MT5 账号；不大于 0 表示未绑定。</summary>
    public long Mt5Account { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}

/// <summary>我的收藏。</summary>
public sealed class CopyFavoriteDto
{
    public string ShareCode { get; set; } = "";
    /// <summary>
    /// Nullable here, unlike the nickname on the other cards, so a favourite may arrive without
    /// one.
    /// </summary>
    public string? Nickname { get; set; }
    public bool Enabled { get; set; }
    public bool Online { get; set; }
    public int ClosedTrades { get; set; }
    public double WinRate { get; set; }
    public bool HasEnoughSample { get; set; }
}

/// <summary>发布者卡片（广场的发布者列表）。</summary>
public sealed class CopyPublisherCardDto
{
    /// <summary>
    /// Integer id used as the path segment for the profile and publisher-subscription calls.
    /// </summary>
    public int PublisherCustomerId { get; set; }
    public string Nickname { get; set; } = "";
    public string StyleDescription { get; set; } = "";
    public bool Online { get; set; }
    public int FollowerCount { get; set; }
    public double TotalProfit { get; set; }
    public double MaxDrawdown { get; set; }
    /// <summary>每月订阅价（牛气值）；为空表示发布者尚未定价。</summary>
    public decimal? PriceBullPerMonth { get; set; }
    public bool IsMine { get; set; }
    public bool IsFavorite { get; set; }
    public bool IsSubscribed { get; set; }
}

/// <summary>发布者名下的一条信号源。</summary>
public sealed class CopyPublisherSignalDto
{
    public string ShareCode { get; set; } = "";
    public string Nickname { get; set; } = "";
    public long Mt5Account { get; set; }
    public bool Enabled { get; set; }
    public bool Online { get; set; }
    public bool IsFollowTarget { get; set; }
    public bool CanFollow { get; set; }
    public string? FollowBlockReason { get; set; }
    public int ClosedTrades { get; set; }
    public double WinRate { get; set; }
    public double TotalProfit { get; set; }
    public double MaxDrawdown { get; set; }
    public bool HasEnoughSample { get; set; }
    public bool HasStatistics { get; set; }
    public DateTime? StatisticsCutoffUtc { get; set; }
}

/// <summary>对某发布者的订阅（按月付费，由服务端扣费）。</summary>
public sealed class CopyPublisherSubscriptionDto
{
    public int PublisherCustomerId { get; set; }
    /// <summary>
    /// Model, amount, period and paid-until are all nullable, so a subscription record may carry
    /// none of them.
    /// </summary>
    public string? PriceModel { get; set; }
    public decimal? PriceAmount { get; set; }
    public int? PeriodDays { get; set; }
    public DateTime? PaidUntilUtc { get; set; }
    /// <summary>付费期仍有效。</summary>
    public bool IsActive { get; set; }
    /// <summary>订阅开关（手动停止订阅后为 false，付费期内仍可跟随）。</summary>
    public bool IsSubscribed { get; set; }
    /// <summary>本次是续费（而非首次订阅）。</summary>
    public bool IsRenewal { get; set; }
}

/// <summary>GET /api/copy/publishers/{id}：发布者主页。</summary>
public sealed class CopyPublisherProfileDto
{
    public CopyPublisherCardDto Card { get; set; } = new();
    public List<CopyPublisherSignalDto> Signals { get; set; } = new();
    public CopyPublisherSubscriptionDto? Subscription { get; set; }
}

/// <summary>即将到期的发布者订阅（启动时余额提醒）。</summary>
public sealed class CopyExpiringSubscriptionDto
{
    public int PublisherCustomerId { get; set; }
    public string Nickname { get; set; } = "";
    public DateTime PaidUntilUtc { get; set; }
    /// <summary>续费价（牛气值）。</summary>
    public decimal RenewalPriceBull { get; set; }
}
