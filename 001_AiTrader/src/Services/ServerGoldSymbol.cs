/*
 * Recognizes supported gold symbols by exact, case-insensitive match against seven XAUUSD
 * spellings. Null or any other text, including padded names, returns false.
 */
namespace AiTrader.Services;

/// <summary>
/// 支持的黄金品种白名单 (不区分大小写)。
/// </summary>
public static class ServerGoldSymbol
{
    private static readonly HashSet<string> Symbols = new(StringComparer.OrdinalIgnoreCase)
    {
        "XAUUSD", "XAUUSDm", "XAUUSDc",
        "XAUUSDcent", "XAUUSD.m", "XAUUSD.c", "XAUUSD.cent",
    };

    public static bool IsSupported(string? symbol) =>
        symbol != null && Symbols.Contains(symbol);
}
