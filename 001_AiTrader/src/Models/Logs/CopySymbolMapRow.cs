/*
 * One mapping per account from a leader's normalized symbol to a local one; new rows start
 * confirmed and followed with a 50-point deviation limit.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>copy_symbol_map 的一行：带单品种（归一化键）↔ 本地品种。</summary>
[Table("copy_symbol_map")]
public sealed class CopySymbolMapRow
{
    public int Id { get; set; }
    public string AccountKey { get; set; } = "";
    public string LeaderSymbol { get; set; } = "";
    public string LeaderDisplay { get; set; } = "";
    public string LocalSymbol { get; set; } = "";
    public bool Confirmed { get; set; } = true;
    public bool Followed { get; set; } = true;
    public int MaxDeviationPoints { get; set; } = 50;
    public DateTime UpdatedAtUtc { get; set; }
}
