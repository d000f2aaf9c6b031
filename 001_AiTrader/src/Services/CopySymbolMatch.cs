/*
 * Reduces broker symbol names to a base form by stripping known suffixes and separators; IsSame
 * and AllowedByWhitelist compare only these normalized forms.
 */
using System;

namespace AiTrader.Services;

/// <summary>
/// 合作商与跟单端交易商的品种命名可能不同：交易商常带的 <c>ecn</c>、
/// <c>.cash</c>、<c>.m</c> 等后缀无法逐一列举。因此带单匹配统一归一化到去后缀后的
/// 基础品种形式（XAUUSD、XAUUSDecn、XAUUSD.m 均视为同一品种），不做
/// 同义词映射。
/// </summary>
public static class CopySymbolMatch
{
    /// <summary>
    /// Tried in order with the first match winning, so separator forms like .cash precede bare cash
    /// and remove the separator too.
    /// </summary>
    private static readonly string[] Suffixes =
    {
        "_ecn", "_raw", "_pro", "_stp", "-ecn", "-raw", "-pro",
        ".ecn", ".raw", ".pro", ".cash", ".spot", "zero", "micro", "cash", "spot",
        "ecn", "raw", "pro", "stp", ".m", ".c", ".z", ".a", ".b", ".i", "_m", "_c", "-m", "-c"
    };

    /// <summary>去首尾空白、转大写，并反复剥离交易商附加的后缀（至少保留
    /// 三个基础字符，避免误剥短名称）。分隔符（. _ - /）在后缀剥离后删除
    /// （EUR.USD → EURUSD）。</summary>
    public static string Normalize(string? symbol)
    {
        var s = (symbol ?? "").Trim().ToUpperInvariant();
        if (s.Length == 0) return "";
        bool stripped = true;
        // Repeats until nothing matches, so EURUSD.ECN.M loses .M and then .ECN; at least three
        // characters always remain, so ECN alone is kept.
        while (stripped && s.Length > 3)
        {
            stripped = false;
            foreach (var suf in Suffixes)
            {
                var upperSuf = suf.ToUpperInvariant();
                if (s.Length - upperSuf.Length >= 3 && s.EndsWith(upperSuf, StringComparison.Ordinal))
                {
                    s = s[..^upperSuf.Length];
                    stripped = true;
                    break;
                }
            }
        }
        // Separators are removed only after stripping, because several suffixes begin with one.
        s = s.Replace(".", "").Replace("-", "").Replace("_", "").Replace("/", "");
        return s;
    }

    public static bool IsSame(string? a, string? b)
    {
        var na = Normalize(a);
        // An empty result never matches, so two blank symbols are not the same.
        return na.Length > 0 && na == Normalize(b);
    }

    /// <summary>发布端白名单匹配：归一化后相等即通过。交易商常给品种附加
    /// 后缀（EURUSD.m、GBPUSD_c、XAUUSDecn），
    /// 字面比较会把它们静默滤掉，公开持仓始终为空。空白名单不过滤。</summary>
    public static bool AllowedByWhitelist(string? whitelistCsv, string? symbol)
    {
        if (string.IsNullOrWhiteSpace(whitelistCsv)) return true;
        var normalized = Normalize(symbol);
        // A blank symbol fails any non-empty whitelist.
        if (normalized.Length == 0) return false;
        // Entries are trimmed and blanks dropped, so the list "XAUUSD, EURUSD" allows EURUSD.m.
        foreach (var entry in whitelistCsv.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            if (Normalize(entry) == normalized) return true;
        return false;
    }
}
