using System.Globalization;

namespace AiTrader.Logic;

/// <summary>The recharge amount typed in yuan, checked and turned into fen for the server.</summary>
public static class RechargeAmount
{
    /// <summary>
    /// Accepts a positive amount with at most two decimals, e.g. "50" gives 5000 fen and "0.01"
    /// gives 1. Anything else gives false and the reason.
    /// </summary>
    public static bool TryParseYuanToFen(string? text, out long fen, out string? error)
    {
        fen = 0;
        error = null;
        var trimmed = text?.Trim() ?? "";
        if (trimmed.Length == 0) { error = "请输入充值金额"; return false; }
        if (!decimal.TryParse(trimmed, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var yuan))
        { error = "金额格式不正确"; return false; }
        if (yuan <= 0) { error = "充值金额必须大于 0"; return false; }
        var scaled = yuan * 100;
        if (scaled != decimal.Truncate(scaled)) { error = "金额最多保留两位小数"; return false; }
        fen = (long)scaled;
        return true;
    }
}
