/*
 * Tests three pure client rules: turning a yuan amount into fen, naming and reclaiming the claim
 * file for an MT5 Files folder, and reading an invite code from a trailer at the end of a file.
 */
using AiTrader.Logic;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Tests.Clients;

public class ClientRulesTests
{
    [Fact]
    public void RechargeAmount_TurnsYuanIntoFen_AndRefusesBadAmounts()
    {
        // Surrounding spaces are trimmed. 50 yuan becomes 5000 fen, and 0.01 yuan becomes 1 fen.
        Assert.True(RechargeAmount.TryParseYuanToFen(" 50 ", out var fen, out var error));
        Assert.Equal(5000, fen);
        Assert.Null(error);
        Assert.True(RechargeAmount.TryParseYuanToFen("0.01", out fen, out _));
        Assert.Equal(1, fen);
        // Empty input, letters, negative, zero, more than two decimals and exponent form are all
        // refused, with fen reset to 0 and an error message given.
        foreach (var bad in new[] { "", "abc", "-5", "0", "1.005", "1e3" })
        {
            Assert.False(RechargeAmount.TryParseYuanToFen(bad, out fen, out error));
            Assert.Equal(0, fen);
            Assert.False(string.IsNullOrEmpty(error));
        }
    }

    [Fact]
    public void ClaimPolicy_NamesOneFileForOneFolder_AndReclaimsDeadOrHungOwners()
    {
        var name = ClaimPolicy.FileNameFor(@"C:\MT5\MQL5\Files");
        // Case, slash style and a trailing separator do not change the name. A different folder
        // gets a different name, and the name contains no backslash.
        Assert.Equal(name, ClaimPolicy.FileNameFor("c:/mt5/mql5/files/"));
        Assert.NotEqual(name, ClaimPolicy.FileNameFor(@"C:\MT5-2\MQL5\Files"));
        Assert.DoesNotContain('\\', name);

        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // A live owner's claim can be taken once it is 10 minutes old but not at 1 minute. A dead
        // owner's claim can be taken even when it is fresh.
        Assert.False(ClaimPolicy.IsReclaimable(now.AddMinutes(-1), now, ownerAlive: true));
        Assert.True(ClaimPolicy.IsReclaimable(now.AddMinutes(-10), now, ownerAlive: true));
        Assert.True(ClaimPolicy.IsReclaimable(now, now, ownerAlive: false));
    }

    [Fact]
    public void DealerChannel_ReadsTheInviteCodeFromTheTrailer_AndFailsWithoutOne()
    {
        var path = Path.GetTempFileName();
        try
        {
            // 300 zero bytes come before the trailer, so the reader has to find it at the end. A
            // trailer with no code gives null, and a file with no trailer throws.
            File.WriteAllBytes(path, [.. new byte[300], .. InstallerChannel.Encode("1.2.3", "123456")]);
            Assert.Equal("123456", DealerChannel.LoadInviteCode(path));
            File.WriteAllBytes(path, [.. new byte[300], .. InstallerChannel.Encode("1.2.3", null)]);
            Assert.Null(DealerChannel.LoadInviteCode(path));
            File.WriteAllBytes(path, new byte[300]);
            Assert.Throws<InvalidDataException>(() => DealerChannel.LoadInviteCode(path));
        }
        finally { File.Delete(path); }
    }
}
