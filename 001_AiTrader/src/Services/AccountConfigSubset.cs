/*
 * Holds the per-account slice of settings that travels with the cloud account config, identified
 * by MT5 login and web user and carrying sync metadata, serialized under explicit JSON names.
 * FromSettings builds a slice from local AppSettings plus identity and sync data supplied by the
 * caller. ApplyTo writes the option sections back, replacing each local section wholesale rather
 * than merging individual fields.
 */
using System.Text.Json.Serialization;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>云端账号配置的本地类型化切片：随账号同步的 Trading / Capture / Ai1–Ai3 / 风控 / 消息过滤 / 时段过滤 / 复制交易，
/// 附 MT5 登录号、Web 用户与同步元数据。FromSettings 从本地设置取切片，ApplyTo 把切片整体写回本地设置。</summary>
public sealed class AccountConfigSubset
{
    /// <summary>切片所属账号的 MT5 登录号。</summary>
    [JsonPropertyName("Mt5Login")] public long Mt5Login { get; set; } = 0;

    [JsonPropertyName("RawWebUser")] public string RawWebUser { get; set; } = "";
    /// <summary>
    /// Serialized under the key SyncMeta rather than Sync, so renaming the property does not change
    /// the wire name.
    /// </summary>
    [JsonPropertyName("SyncMeta")] public SyncMeta Sync { get; set; } = new();

    [JsonPropertyName("Trading")] public AppSettings.TradingOptions Trading { get; set; } = new();
    [JsonPropertyName("Capture")] public AppSettings.CaptureOptions Capture { get; set; } = new();
    [JsonPropertyName("Ai1")] public Ai1Options Ai1 { get; set; } = new();
    [JsonPropertyName("Ai2")] public Ai2Options Ai2 { get; set; } = new();
    [JsonPropertyName("Ai3")] public Ai3Options Ai3 { get; set; } = new();
    [JsonPropertyName("RiskControl")] public RiskControlOptions RiskControl { get; set; } = new();
    [JsonPropertyName("NewsFilter")] public NewsFilterOptions NewsFilter { get; set; } = new();
    [JsonPropertyName("SessionFilter")] public SessionFilterOptions SessionFilter { get; set; } = new();
    [JsonPropertyName("CopyTrading")] public CopyTradingOptions CopyTrading { get; set; } = new();

    /// <summary>
    /// Identity and sync metadata come from the caller, not from the settings object; the nine
    /// option sections are read as-is from s.
    /// </summary>
    public static AccountConfigSubset FromSettings(AppSettings s, string webUser, long mt5Login, SyncMeta sync) => new()
    {
        RawWebUser = webUser, Mt5Login = mt5Login, Sync = sync,
        Trading = s.Trading, Capture = s.Capture, Ai1 = s.Ai1, Ai2 = s.Ai2, Ai3 = s.Ai3,
        RiskControl = s.RiskControl, NewsFilter = s.NewsFilter, SessionFilter = s.SessionFilter,
        CopyTrading = s.CopyTrading,
    };

    /// <summary>
    /// Mt5Login, RawWebUser and Sync are not written back; only the nine option sections replace
    /// their local counterparts.
    /// </summary>
    public void ApplyTo(AppSettings s)
    {
        s.Trading = Trading;
        s.Capture = Capture;
        s.Ai1 = Ai1;
        s.Ai2 = Ai2;
        s.Ai3 = Ai3;
        // 风控/消息过滤/时段过滤/复制交易 = 账户切片成员：远端下拉若不落盘本地，随后自动
        // 推送会把本机回灌上云，跨机改动永远传不过去。
        s.RiskControl = RiskControl;
        s.NewsFilter = NewsFilter;
        s.SessionFilter = SessionFilter;
        s.CopyTrading = CopyTrading;
    }
}
