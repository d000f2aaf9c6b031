/*
 * Suggests local broker symbols that may match a leader's symbol, comparing names only. Each
 * tradable, named local symbol is ranked in one of three ways. Case-insensitive equality is Exact.
 * Equal CopySymbolMatch.Normalize results are Normalized. A normalized name that is a prefix of
 * the other is Prefix, and all other symbols are dropped.
 */
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 品种候选的纯匹配器：仅依据名称推导，不保证行情/合约规格等价。
/// </summary>
public sealed record SymbolCandidate(string Name, SymbolMatchConfidence Confidence, string Reason);

public static class SymbolMatcher
{
    public const int MaxCandidates = 5;

    public static List<SymbolCandidate> Suggest(string? leaderSymbol, IReadOnlyList<BrokerSymbol> local)
    {
        var candidates = new List<SymbolCandidate>();
        // Blank or empty input gives an empty list, never null.
        if (string.IsNullOrWhiteSpace(leaderSymbol) || local.Count == 0) return candidates;
        var normalized = CopySymbolMatch.Normalize(leaderSymbol);
        if (normalized.Length == 0) return candidates;

        foreach (var symbol in local)
        {
            // Symbols that are not tradable, or whose names normalize to nothing, are never
            // suggested.
            if (!symbol.Tradable || string.IsNullOrWhiteSpace(symbol.Name)) continue;
            var candidateNormalized = CopySymbolMatch.Normalize(symbol.Name);
            if (candidateNormalized.Length == 0) continue;

            if (string.Equals(symbol.Name, leaderSymbol, StringComparison.OrdinalIgnoreCase))
                candidates.Add(new SymbolCandidate(symbol.Name, SymbolMatchConfidence.Exact, "名称完全一致"));
            else if (candidateNormalized == normalized)
                candidates.Add(new SymbolCandidate(symbol.Name, SymbolMatchConfidence.Normalized, "去后缀后一致"));
            else if (candidateNormalized.StartsWith(normalized, StringComparison.Ordinal)
                || normalized.StartsWith(candidateNormalized, StringComparison.Ordinal))
                candidates.Add(new SymbolCandidate(symbol.Name, SymbolMatchConfidence.Prefix, "名称前缀相近，请人工确认"));
        }

        // Candidates are ordered by the confidence's enum value, then by shorter name, then by
        // name, and only the first five are kept.
        return candidates
            .OrderBy(c => c.Confidence)
            .ThenBy(c => c.Name.Length)
            .ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
            .Take(MaxCandidates)
            .ToList();
    }
}
