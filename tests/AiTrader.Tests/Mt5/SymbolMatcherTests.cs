/*
 * Tests that suggestions for a requested symbol put a case-insensitive exact match first and leave
 * out symbols whose trade mode is 3 or 0.
 */
using AiTrader.Models;
using AiTrader.Services;
using AiTrader.Services.Mcp;

namespace AiTrader.Tests.Mt5;

public class SymbolMatcherTests
{
    [Fact]
    public void Suggest_RanksTradableSymbolsByMatchQuality()
    {
        BrokerSymbol S(string name, int mode = 4) => new() { Name = name, TradeMode = mode };
        var local = new[] { S("XAUUSD.pro"), S("XAUUSDm"), S("xauusd"), S("XAUUSD", 3), S("EURUSD") };
        var suggested = SymbolMatcher.Suggest("XAUUSD", local);
        Assert.Equal("xauusd", suggested[0].Name);
        Assert.Equal(SymbolMatchConfidence.Exact, suggested[0].Confidence);
        // The exact-case XAUUSD is absent because of its mode 3, so the lowercase entry ranks
        // first.
        Assert.DoesNotContain(suggested, c => c.Name == "XAUUSD" || c.Name == "EURUSD");
        Assert.Empty(SymbolMatcher.Suggest("XAUUSD", [S("XAUUSD", 0)]));
    }
}
