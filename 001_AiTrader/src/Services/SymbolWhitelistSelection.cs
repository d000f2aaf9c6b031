namespace AiTrader.Services;

/// <summary>
/// Pure helpers for mapping the comma-separated <c>ProSymbols</c> whitelist to the multi-select
/// dialog and back. Kept free of WPF/EF dependencies so it is trivially unit-testable.
/// </summary>
public static class SymbolWhitelistSelection
{
    /// <summary>Splits a CSV into trimmed, non-empty symbol names, preserving order and dropping normalized duplicates.</summary>
    public static List<string> Split(string? csv)
    {
        // Null, empty or whitespace-only input yields an empty list, so callers never need a null
        // check.
        var result = new List<string>();
        if (string.IsNullOrWhiteSpace(csv)) return result;

        // Dedupe on the normalized key but keep the first raw spelling, so "EURUSD, EURUSD.m" may
        // collapse to a single entry when both normalize alike.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var part in csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var key = CopySymbolMatch.Normalize(part);
            // An entry that normalizes to nothing is dropped even though it survived trimming.
            if (key.Length == 0) continue;
            if (seen.Add(key)) result.Add(part);
        }
        return result;
    }

    /// <summary>One row of the multi-select dialog.</summary>
    public readonly record struct Choice(string Name, bool Selected, bool InLocalTable);

    /// <summary>
    /// Build the dialog rows: every local <c>Symbols</c> row (checked when already in the whitelist),
    /// followed by any whitelist names that are not local rows (so saved selections never disappear),
    /// each flagged <see cref="Choice.InLocalTable"/> = false.
    /// </summary>
    public static List<Choice> Merge(string? csv, IEnumerable<string> localSymbols)
    {
        // Keyed by normalized form so a local row matches a whitelist entry written with a
        // different suffix or case; the last raw spelling wins, though Split already removed such
        // duplicates.
        var selected = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var name in Split(csv))
            selected[CopySymbolMatch.Normalize(name)] = name;

        var result = new List<Choice>();
        var localNormalized = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in localSymbols)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var key = CopySymbolMatch.Normalize(raw);
            if (key.Length == 0) continue;
            if (!localNormalized.Add(key)) continue; // dedupe local rows too
            // The row shows the local table's spelling, not the whitelist's, so saving rewrites
            // matched entries in local form.
            result.Add(new Choice(raw.Trim(), selected.ContainsKey(key), InLocalTable: true));
        }

        // Whitelist-only names follow all local rows and are always checked, so saving without
        // edits keeps them.
        foreach (var (key, name) in selected)
        {
            if (localNormalized.Contains(key)) continue;
            result.Add(new Choice(name, Selected: true, InLocalTable: false));
        }
        return result;
    }

    /// <summary>
    /// Whether a list row matches the search keyword. An empty keyword matches everything; otherwise
    /// the row matches when its name contains the keyword directly, or — ignoring the broker suffix
    /// and case, consistent with the whitelist's own matching — when the normalized forms overlap.
    /// </summary>
    public static bool Matches(string? keyword, string name)
    {
        var q = (keyword ?? "").Trim();
        if (q.Length == 0) return true;
        var n = (name ?? "").Trim();
        // The raw substring test runs first so keywords that normalize to nothing still match
        // literally.
        if (n.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        var qn = CopySymbolMatch.Normalize(q);
        // A keyword that normalizes to empty matches nothing here, rather than everything.
        return qn.Length > 0 && CopySymbolMatch.Normalize(n).Contains(qn, StringComparison.Ordinal);
    }

    /// <summary>Comma-joins the checked choices, returning "" when nothing is checked.</summary>
    public static string ToCsv(IEnumerable<Choice> choices)
        => string.Join(",", choices.Where(c => c.Selected).Select(c => (c.Name ?? "").Trim()).Where(n => n.Length > 0));

    /// <summary>True when <paramref name="csv"/> contains at least one non-empty entry.</summary>
    public static bool HasSelection(string? csv) => Split(csv).Count > 0;
}
