/*
 * Two-field sync record; a new one is version 0, time null.
 */
namespace AiTrader.Models;

/// <summary>账户配置的云同步元数据：本地最后一次与服务端对齐的版本与时间。</summary>
public sealed class SyncMeta
{
    public long Version { get; set; }
    public DateTime? UpdatedAtUtc { get; set; }
}
