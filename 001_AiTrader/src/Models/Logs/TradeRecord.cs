using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>一次开仓（trade_records），按 Mt5Account + Ticket 与平仓记录关联。</summary>
[Table("trade_records")]
public sealed class TradeRecord : IUploadable
{
    public int Id { get; set; }

    /// <summary>Sync identity; callers that don't set one get a fresh guid.</summary>
    public string ClientGuid { get; set; } = Guid.NewGuid().ToString("N");
    public bool Uploaded { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public long Mt5Account { get; set; }
    public string Symbol { get; set; } = "";
    public long Ticket { get; set; }

    /// <summary>BUY / SELL。</summary>
    public string Side { get; set; } = "";
    public double Volume { get; set; }
    public double OpenPrice { get; set; }
    public double Sl { get; set; }
    public double Tp { get; set; }
    public DateTime OpenedAtUtc { get; set; }

    /// <summary>触发这笔开仓的分析 run 的 ClientGuid（没有则 null）。</summary>
    public string? AnalysisGuid { get; set; }
    public string? Comment { get; set; }

    /// <summary>跟单来源的带单账号代码。</summary>
    public string? CopyLeaderCode { get; set; }
}
