using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>一次平仓（close_records）。部分平仓的 ClosedVolume 为累计平仓量。</summary>
[Table("close_records")]
public sealed class CloseRecord : IUploadable
{
    public int Id { get; set; }

    /// <summary>Sync identity; callers that don't set one get a fresh guid.</summary>
    public string ClientGuid { get; set; } = Guid.NewGuid().ToString("N");
    public bool Uploaded { get; set; }
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    public long Mt5Account { get; set; }
    public long Ticket { get; set; }

    /// <summary>对应开仓 TradeRecord 的 ClientGuid（找不到开仓时为 null）。</summary>
    public string? TradeGuid { get; set; }
    public string? CloseReason { get; set; }
    public double? ClosePrice { get; set; }
    public double? RealizedProfit { get; set; }
    public double ClosedVolume { get; set; }

    /// <summary>Stored as its name; the column default is 'Closed'.</summary>
    public CloseRecordStatus Status { get; set; } = CloseRecordStatus.Closed;
    public DateTime ClosedAtUtc { get; set; }
}

/// <summary>
/// 平仓记录状态，按名称存储。PartiallyClosed 排第一（默认值），历史订单行据此显示“部分平仓”。
/// </summary>
public enum CloseRecordStatus
{
    PartiallyClosed,
    Closed,
    /// <summary>同步下来的仍未平仓状态；不能覆盖本地已平仓记录。</summary>
    Open,
    /// <summary>同步下来的状态名无法识别时使用。</summary>
    Confirmed,
}
