/*
 * Stores, per account, the link between each leader position (leader customer id plus leader
 * ticket) and the local copy position it produced, through an EF Core AppDbContext opened fresh
 * for every call. A row is created by InsertFollowing or InsertAwaitingConfirm with a magic from
 * NextMagic. BindLocalTicket fills in its local ticket once the order is placed, and the Mark and
 * Sync methods then move its state and partial-close fields. Lookups by magic, ticket or order
 * comment map a local position back to its leader share code. Every public method catches its own
 * exceptions, reports them through Error and returns an empty, null or false result instead of
 * throwing.
 */
namespace AiTrader.Services.Data;

// 跟单仓位映射仓库 —— 记录每个由带单仓位触发的本机跟单仓位与其来源的对应关系。
//
// 一行 = 带单一侧的一个仓位 ↔ 本机的一个跟单仓位，按 (AccountKey, LeaderCustomerId, LeaderTicket) 定位。
// 本机跟单仓位（魔术号 / ticket / 部分平仓 / 平仓）都按关系行记录与管理。
//
// 写入失败不打断下单主流程，仅通过 Error 事件报告错误。

using Microsoft.EntityFrameworkCore;
using AiTrader.Models.Logs;

public sealed class CopyMirrorRepository
{
    /// <summary>
    /// When null, NewCtx uses AppDbContext's parameterless constructor; otherwise it opens the
    /// given database file.
    /// </summary>
    private readonly string? _dbPath;

    /// <summary>
    /// Raised with a readable message each time a database call fails; the exception itself never
    /// reaches the caller.
    /// </summary>
    public event Action<string>? Error;

    public CopyMirrorRepository() { }

    // 指定数据库文件路径，包含扩展名。用于隔离独立库。
    public CopyMirrorRepository(string dbPath) { _dbPath = dbPath; }

    /// <summary>
    /// A new context per call means no tracked entity survives between methods, and each write is
    /// its own SaveChanges.
    /// </summary>
    private AppDbContext NewCtx() => _dbPath is null ? new() : new(_dbPath);

    /// <summary>列出指定账户对某一带单身份的全部映射行。</summary>
    public List<CopyMirrorRow> List(string accountKey, int leaderCustomerId)
    {
        try
        {
            using var ctx = NewCtx();
            // AsNoTracking returns detached rows, so edits to the returned list are never saved;
            // changes must go through the Mark and Sync methods.
            return ctx.CopyMirrorMap.AsNoTracking()
                .Where(r => r.AccountKey == accountKey && r.LeaderCustomerId == leaderCustomerId)
                .ToList();
        }
        catch (Exception ex) { Error?.Invoke($"读取跟单映射失败: {ex.Message}"); return []; }
    }

    /// <summary>本号已绑定本地 ticket 的跟单仓位的本地 ticket 集合（只含 <c>LocalTicket&gt;0</c> 的行）。</summary>
    public IReadOnlySet<long> ActiveLocalTickets(string accountKey)
    {
        try
        {
            using var ctx = NewCtx();
            // State is not filtered here, so rows in any state, including Closed, Failed or
            // Abandoned, still contribute their bound ticket.
            return ctx.CopyMirrorMap.AsNoTracking()
                .Where(r => r.AccountKey == accountKey && r.LocalTicket > 0)
                .Select(r => r.LocalTicket)
                .ToHashSet();
        }
        catch (Exception ex) { Error?.Invoke($"读取跟单持仓单号失败: {ex.Message}"); return new HashSet<long>(); }
    }

    /// <summary>按本机魔术号查带单信号源短码；未命中或为空返 null。</summary>
    public string? FindLeaderCodeByMagic(string accountKey, long localMagic)
    {
        try
        {
            using var ctx = NewCtx();
            // No ordering is applied, so if several rows share the magic, the database decides
            // which row's code comes back.
            var code = ctx.CopyMirrorMap.AsNoTracking()
                .Where(r => r.AccountKey == accountKey && r.LocalMagic == localMagic)
                .Select(r => r.LeaderShareCode)
                .FirstOrDefault();
            return string.IsNullOrEmpty(code) ? null : code;
        }
        catch (Exception ex) { Error?.Invoke($"查询跟单信号源短码失败: {ex.Message}"); return null; }
    }

    /// <summary>
    /// 按持仓身份查带单信号源短码：先按本地 ticket 唯一命中，多笔命中返 null；
    /// 未命中时再按成交注释身份匹配，仅唯一命中才返回。
    /// </summary>
    public string? FindLeaderCodeByPosition(string accountKey, long localTicket, string comment)
    {
        try
        {
            using var ctx = NewCtx();
            // The comment match below calls CopyOrderIdentity.Matches in memory, which is why all
            // of the account's rows are loaded with ToList first.
            var rows = ctx.CopyMirrorMap.AsNoTracking().Where(r => r.AccountKey == accountKey).ToList();
            // A localTicket of 0 or less matches nothing, which sends the lookup straight to the
            // comment match.
            var ticketMatches = rows.Where(r => localTicket > 0 && r.LocalTicket == localTicket).ToArray();
            if (ticketMatches.Length == 1)
                return string.IsNullOrEmpty(ticketMatches[0].LeaderShareCode) ? null : ticketMatches[0].LeaderShareCode;
            // Two or more rows on the same ticket stop the search with null instead of falling
            // through to the comment match; BindLocalTicket refuses to create such duplicates.
            if (ticketMatches.Length > 1)
                return null;

            // Example: if the comment identifies share code X with leader ticket 7 and exactly one
            // row matches, X is returned; two matching rows give null.
            var identityMatches = rows.Where(r => CopyOrderIdentity.Matches(comment, r.LeaderShareCode, r.LeaderTicket)).ToArray();
            return identityMatches.Length == 1 && !string.IsNullOrEmpty(identityMatches[0].LeaderShareCode)
                ? identityMatches[0].LeaderShareCode
                : null;
        }
        catch (Exception ex) { Error?.Invoke($"按持仓身份查询跟单信号源失败: {ex.Message}"); return null; }
    }

    /// <summary>
    /// Allocates the next magic as one past the account's highest, wrapping back to sequence 0 once
    /// CopyMagic.MaxSeq is reached.
    /// </summary>
    public long NextMagic(string accountKey)
{
    try
    {
        using var ctx = NewCtx();
        // With no rows, Max over the nullable projection gives null, which GetValueOrDefault turns
        // into 0.
        var max = ctx.CopyMirrorMap.AsNoTracking()
            .Where(r => r.AccountKey == accountKey)
            .Select(r => (long?)r.LocalMagic)
            .Max()
            .GetValueOrDefault();
        // Example: a highest magic of CopyMagic.Base + 4 gives seq 5; a highest value below Base
        // starts again at seq 0.
        var seq = max >= CopyMagic.Base ? max - CopyMagic.Base + 1 : 0L;
        // After a wrap, a reused magic is still checked by Insert, which rejects any magic held by
        // a Following or AwaitingConfirm row.
        if (seq >= CopyMagic.MaxSeq)
            seq = 0L;
        return CopyMagic.FromSeq(seq);
    }
    catch (Exception ex)
    {
        Error?.Invoke($"分配跟单 magic 失败: {ex.Message}");
        // On failure the sequence-0 magic is returned, so the caller still gets a value that
        // Insert will check.
        return CopyMagic.FromSeq(0);
    }
}

/// <summary>建立关系仓位并直接停在"已开启"状态。</summary>
public bool InsertFollowing(string accountKey, int leaderCustomerId, long leaderTicket,
    string symbol, string side, long localMagic, string leaderShareCode)
    => Insert(accountKey, leaderCustomerId, leaderTicket, symbol, side, localMagic, CopyMirrorState.Following, leaderShareCode);

/// <summary>建立关系仓位但停在「待确认」。</summary>
public bool InsertAwaitingConfirm(string accountKey, int leaderCustomerId, long leaderTicket,
    string symbol, string side, long localMagic, string leaderShareCode)
    => Insert(accountKey, leaderCustomerId, leaderTicket, symbol, side, localMagic, CopyMirrorState.AwaitingConfirm, leaderShareCode);

/// <summary>待确认 → 已开启。</summary>
public void MarkFollowing(string accountKey, int leaderCustomerId, long leaderTicket)
    => Update(accountKey, leaderCustomerId, leaderTicket, r =>
    { r.State = CopyMirrorState.Following; r.LastError = null; });

/// <summary>待确认 → 拒绝（记原因与关闭时间）。</summary>
public void MarkDeclined(string accountKey, int leaderCustomerId, long leaderTicket, string reason)
    => Update(accountKey, leaderCustomerId, leaderTicket, r =>
    { r.State = CopyMirrorState.Declined; r.LastError = reason; r.ClosedAtUtc = DateTime.UtcNow; });

    /// <summary>
    /// 写入一条关系仓位。同一带单仓位已存在时幂等返回 false；
    /// 魔术号已被在手（已开启/待确认）仓位占用时报告错误并返回 false。
    /// </summary>
    private bool Insert(string accountKey, int leaderCustomerId, long leaderTicket,
        string symbol, string side, long localMagic, CopyMirrorState state, string leaderShareCode)
    {
        try
        {
            using var ctx = NewCtx();
            // Matches on the leader key: a second insert for the same leader position returns
            // false without touching the existing row or raising Error.
            if (ctx.CopyMirrorMap.Any(r => r.AccountKey == accountKey
                    && r.LeaderCustomerId == leaderCustomerId
                    && r.LeaderTicket == leaderTicket))
                return false; // 唯一索引兜底，纯幂等

            // Only positive magics are checked, and only against Following and AwaitingConfirm
            // rows, so Closed, Declined, Failed or Abandoned rows may share the magic.
            if (localMagic > 0
                && ctx.CopyMirrorMap.Any(r => r.AccountKey == accountKey
                    && r.LocalMagic == localMagic
                    && (r.State == CopyMirrorState.Following || r.State == CopyMirrorState.AwaitingConfirm)))
            {
                Error?.Invoke($"跟单魔术号 {localMagic} 已被在手仓位占用，" +
                    $"带单单号 {leaderTicket} 本笔不下单");
                return false;
            }

            // LocalTicket is not set here; it keeps its default until BindLocalTicket runs.
            ctx.CopyMirrorMap.Add(new CopyMirrorRow
            {
                AccountKey = accountKey,
                LeaderCustomerId = leaderCustomerId,
                LeaderTicket = leaderTicket,
                LeaderShareCode = leaderShareCode ?? "",
                Symbol = symbol,
                Side = side,
                LocalMagic = localMagic,
                State = state,
                CreatedAtUtc = DateTime.UtcNow,
            });
            // The existence checks and this insert share no transaction, so a concurrent duplicate
            // shows up as an exception from SaveChanges, which is reported below with false.
            ctx.SaveChanges();
            return true;
        }
        catch (Exception ex) { Error?.Invoke($"写入跟单映射失败: {ex.Message}"); return false; }
    }

    /// <summary>回填本地订单号（下单成功后才能知道）。</summary>
    public void BindLocalTicket(string accountKey, int leaderCustomerId, long leaderTicket, long localTicket)
    {
        // A nonpositive ticket is ignored silently and the row stays unbound.
        if (localTicket <= 0) return;
        try
        {
            using var ctx = NewCtx();
            var row = ctx.CopyMirrorMap.FirstOrDefault(r => r.AccountKey == accountKey
                && r.LeaderCustomerId == leaderCustomerId && r.LeaderTicket == leaderTicket);
            // If no row exists for the leader key there is nothing to bind, and no error is
            // reported.
            if (row is null) return;

            // The row itself is excluded, so binding the same ticket to the same row again
            // succeeds.
            var collision = ctx.CopyMirrorMap.FirstOrDefault(r => r.AccountKey == accountKey
                && r.LocalTicket == localTicket && r.Id != row.Id);
            if (collision is not null)
            {
                Error?.Invoke($"本地持仓 ticket {localTicket} 已绑定到其他信号仓位，拒绝覆盖映射");
                return;
            }

            row.LocalTicket = localTicket;
            ctx.SaveChanges();
        }
        catch (Exception ex) { Error?.Invoke($"绑定跟单本地 ticket 失败: {ex.Message}"); }
    }

    /// <summary>带单部分平仓后同步跟单目标手数，并清除待处理与阻塞标记。</summary>
    public void SyncPartialCloseState(string accountKey, int leaderCustomerId, long leaderTicket,
        double leaderVolume, double targetVolume, double theoreticalTargetVolume, bool atMinimum)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        {
            // The leader's new volume becomes the baseline for the next partial close.
            r.LastLeaderVolume = leaderVolume;
            // FollowerTargetVolume takes theoreticalTargetVolume.
            r.FollowerTargetVolume = theoreticalTargetVolume;
            // A zero means no partial close is pending; the three pending fields are always
            // cleared together.
            r.PendingFollowerTargetVolume = 0.0;
            r.PendingLeaderVolume = 0.0;
            r.PendingFollowerTheoreticalTargetVolume = 0.0;
            r.PartialCloseBlocked = false;
            r.PartialCloseBlockedFollowerVolume = 0.0;
            r.PartialCloseAtMinimum = atMinimum;
            r.LastError = null;
        });

    /// <summary>记录待处理的部分平仓目标手数。</summary>
    public void MarkPartialClosePending(string accountKey, int leaderCustomerId, long leaderTicket,
        double leaderVolume, double targetVolume, double theoreticalTargetVolume, bool atMinimum)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        {
            // These pending values stay until SyncPartialCloseState or MarkPartialCloseRejected
            // resets them to 0.
            r.PendingFollowerTargetVolume = targetVolume;
            r.PendingLeaderVolume = leaderVolume;
            r.PendingFollowerTheoreticalTargetVolume = theoreticalTargetVolume;
            r.PartialCloseBlocked = false;
            r.PartialCloseBlockedFollowerVolume = 0.0;
            r.PartialCloseAtMinimum = atMinimum;
            r.LastError = null;
        });

    /// <summary>部分平仓被拒 → 清除待处理目标，置阻塞标记并记下本地手数与错误。</summary>
    public void MarkPartialCloseRejected(string accountKey, int leaderCustomerId, long leaderTicket,
        double localVolume, string? error)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        {
            r.PendingFollowerTargetVolume = 0.0;
            r.PendingLeaderVolume = 0.0;
            r.PendingFollowerTheoreticalTargetVolume = 0.0;
            // The blocked flag and the local volume at rejection stay set until the next Sync or
            // Pending call clears them; PartialCloseAtMinimum is left as it was.
            r.PartialCloseBlocked = true;
            r.PartialCloseBlockedFollowerVolume = localVolume;
            r.LastError = error;
        });

    /// <summary>带单 SL/TP 成功应用后记录所应用的止损止盈。</summary>
    public void MarkSlTpApplied(string accountKey, int leaderCustomerId, long leaderTicket, double sl, double tp)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        { r.SlTpApplied = true; r.AppliedSl = sl; r.AppliedTp = tp; });

    /// <summary>本地仓位已全平 → 标记关系仓位为「已平仓」，并记关闭时间。</summary>
    public void MarkClosed(string accountKey, int leaderCustomerId, long leaderTicket)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        { r.State = CopyMirrorState.Closed; r.ClosedAtUtc = DateTime.UtcNow; });

    /// <summary>标记「已移除」，不再跟单也不再自动平，并记关闭时间。</summary>
    public void MarkAbandoned(string accountKey, int leaderCustomerId, long leaderTicket)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        { r.State = CopyMirrorState.Abandoned; r.ClosedAtUtc = DateTime.UtcNow; });

    /// <summary>下单失败 → 标记「失败」，记原因与关闭时间。</summary>
    public void MarkFailed(string accountKey, int leaderCustomerId, long leaderTicket, string? error)
        => Update(accountKey, leaderCustomerId, leaderTicket, r =>
        { r.State = CopyMirrorState.Failed; r.LastError = error; r.ClosedAtUtc = DateTime.UtcNow; });

    /// <summary>按带单仓位定位关系行并修改；行不存在时不做任何事。</summary>
    private void Update(string accountKey, int leaderCustomerId, long leaderTicket,
        Action<CopyMirrorRow> mutate)
        => Mutate(ctx =>
        {
            // A tracked query is used so that whatever mutate changes is picked up by the
            // SaveChanges in Mutate.
            var row = ctx.CopyMirrorMap.FirstOrDefault(r => r.AccountKey == accountKey
                && r.LeaderCustomerId == leaderCustomerId && r.LeaderTicket == leaderTicket);
            // mutate runs whatever the row's current State is, so MarkFollowing, for example,
            // would also move a Closed row back to Following.
            if (row is not null) mutate(row);
        });

    private void Mutate(Action<AppDbContext> body)
    {
        // An exception from the lookup, from mutate or from SaveChanges lands in the same catch,
        // and nothing is written.
        try { using var ctx = NewCtx(); body(ctx); ctx.SaveChanges(); }
        catch (Exception ex) { Error?.Invoke($"写入跟单映射失败: {ex.Message}"); }
    }
}
