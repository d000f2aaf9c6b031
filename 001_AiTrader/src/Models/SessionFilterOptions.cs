/*
 * Plain bag of the account-level session filter settings; it only holds values, and nothing here
 * checks the range strings or applies the filter.
 */
namespace AiTrader.Models;

/// <summary>时段过滤（账户级）：预设时段或 Custom（勾选的内置时段 + 3 个自定义区间 "H:MM-HH:MM"），见 SessionWindow。</summary>
public sealed class SessionFilterOptions
{
    public bool Enabled { get; set; }
    public string Preset { get; set; } = "AllDay";
    /// <summary>"Beijing" 或 "ServerGmt"。</summary>
    public string TimezoneMode { get; set; } = "Beijing";
    public int ServerGmtOffset { get; set; }
    public bool AllowAsia { get; set; } = true;
    public bool AllowEurope { get; set; } = true;
    public bool AllowUs { get; set; } = true;
    public bool AllowTail { get; set; } = true;
    /// <summary>
    /// All three custom ranges start empty, so a fresh Custom filter has no custom interval.
    /// </summary>
    public string CustomRange1 { get; set; } = "";
    public string CustomRange2 { get; set; } = "";
    public string CustomRange3 { get; set; } = "";
}
