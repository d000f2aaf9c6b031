using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.Tests.Copy;

public class CopyAccountModeGateTests
{
    [Fact]
    public void OnlyKnownNettingAccountsAreRefused()
    {
        Assert.True(CopyAccountModeGate.IsKnownNetting(new Account { MarginMode = 0 }));
        Assert.True(CopyAccountModeGate.IsKnownNetting(new Account { MarginMode = 1 }));
        Assert.NotEmpty(CopyAccountModeGate.Reason(new Account { MarginMode = 0 }));
        Assert.False(CopyAccountModeGate.IsKnownNetting(new Account { MarginMode = 2 }));
        Assert.False(CopyAccountModeGate.IsKnownNetting(new Account { MarginMode = null }));
        Assert.False(CopyAccountModeGate.IsKnownNetting(null));
    }
}
