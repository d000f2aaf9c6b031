/*
 * Tests CopyMirrorRepository on a fresh SQLite file. Mirror rows are keyed by account, the value 7
 * and the leader ticket, and carry state, magic, local ticket and volumes. Refused writes return
 * false or are reported through the Error event, which is counted rather than thrown. Dispose
 * clears the connection pools before deleting the file.
 */
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.Services.Data;
using Microsoft.Data.Sqlite;

namespace AiTrader.Tests.Copy;

public sealed class CopyMirrorRepositoryTests : IDisposable
{
    private readonly string _db = Path.Combine(Path.GetTempPath(), $"copy-mirror-{Guid.NewGuid():N}.db");
    private readonly CopyMirrorRepository _repo;
    private readonly List<string> _errors = [];

    public CopyMirrorRepositoryTests()
    {
        // The schema is created through AppDbContext before the repository opens the same file.
        using (var ctx = new AppDbContext(_db)) ctx.Database.EnsureCreated();
        _repo = new CopyMirrorRepository(_db);
        _repo.Error += _errors.Add;
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        File.Delete(_db);
    }

    [Fact]
    public void Insert_IsIdempotentPerLeaderTicket_AndRefusesAMagicStillInUse()
    {
        var magic = _repo.NextMagic("acc");
        // The first magic for a new account is sequence 0.
        Assert.Equal(CopyMagic.FromSeq(0), magic);
        Assert.True(_repo.InsertFollowing("acc", 7, 1001, "XAUUSD", "BUY", magic, "ABC123"));
        // A replayed insert for the same account, key and leader ticket returns false without
        // raising an error.
        Assert.False(_repo.InsertFollowing("acc", 7, 1001, "XAUUSD", "BUY", magic, "ABC123"));   // replayed signal
        Assert.Empty(_errors);
        // A new leader ticket that reuses a magic still held by an open row is refused and
        // reported, and NextMagic moves past the used value.
        Assert.False(_repo.InsertAwaitingConfirm("acc", 7, 1002, "XAUUSD", "SELL", magic, "ABC123"));
        Assert.Single(_errors);
        Assert.Equal(magic + 1, _repo.NextMagic("acc"));
        // Magic is tracked per account, so another account can reuse it.
        Assert.True(_repo.InsertFollowing("other", 7, 1001, "XAUUSD", "BUY", magic, "ABC123"));   // other account

        var row = Assert.Single(_repo.List("acc", 7));
        Assert.Equal(CopyMirrorState.Following, row.State);
        Assert.Equal("ABC123", row.LeaderShareCode);
        // Listing filters on the second key as well.
        Assert.Empty(_repo.List("acc", 8));
    }

    [Fact]
    public void StateChanges_ArePersisted()
    {
        _repo.InsertFollowing("acc", 7, 1001, "XAUUSD", "BUY", 0, "ABC123");
        _repo.InsertAwaitingConfirm("acc", 7, 1002, "XAUUSD", "BUY", 0, "ABC123");
        _repo.BindLocalTicket("acc", 7, 1001, 555);
        // Local ticket 555 is already bound to 1001, so binding it to 1002 is refused. That
        // refusal is the only error in this test.
        _repo.BindLocalTicket("acc", 7, 1002, 555);                 // a ticket binds to one row only
        _repo.MarkPartialClosePending("acc", 7, 1001, 0.4, 0.2, 0.2, false);
        _repo.MarkSlTpApplied("acc", 7, 1001, 1990, 2050);
        // Declining a row also stamps ClosedAtUtc.
        _repo.MarkDeclined("acc", 7, 1002, "用户放弃");

        var rows = _repo.List("acc", 7).ToDictionary(r => r.LeaderTicket);
        Assert.Equal(555, rows[1001].LocalTicket);
        Assert.Equal(0, rows[1002].LocalTicket);
        Assert.Equal(0.2, rows[1001].PendingFollowerTargetVolume);
        Assert.True(rows[1001].SlTpApplied);
        Assert.Equal(2050, rows[1001].AppliedTp);
        Assert.Equal(CopyMirrorState.Declined, rows[1002].State);
        Assert.NotNull(rows[1002].ClosedAtUtc);
        // Only 555 counts as active. The declined row never got a local ticket.
        Assert.Equal(new HashSet<long> { 555 }, _repo.ActiveLocalTickets("acc"));
        Assert.Equal("ABC123", _repo.FindLeaderCodeByPosition("acc", 555, ""));

        // After these two calls the last leader volume of 0.4 is kept and the pending follower
        // target is cleared.
        _repo.SyncPartialCloseState("acc", 7, 1001, 0.4, 0.2, 0.2, false);
        _repo.MarkClosed("acc", 7, 1001);
        var closed = _repo.List("acc", 7).Single(r => r.LeaderTicket == 1001);
        Assert.Equal(CopyMirrorState.Closed, closed.State);
        Assert.Equal(0.4, closed.LastLeaderVolume);
        Assert.Equal(0, closed.PendingFollowerTargetVolume);
        Assert.Single(_errors);                                      // the refused second bind
    }
}
