using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>
/// AI-3 持仓管理建议。JSON 名称即 TradeAnalysisAiClient 要求模型返回的字段
/// （action / confidence / new_sl_points / reason）。
/// </summary>
public sealed class MonitorAction
{
    /// <summary>"HOLD", "TIGHTEN" or "CLOSE", any case. A reply without an action keeps Hold.</summary>
    [JsonPropertyName("action")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public MonitorVerdict Verdict { get; set; } = MonitorVerdict.Hold;

    [JsonPropertyName("confidence")]
    public int Confidence { get; set; }

    /// <summary>收紧止损时的新止损距离（点）；其他动作为 null。</summary>
    [JsonPropertyName("new_sl_points")]
    public int? NewSlPoints { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>本地收到结果的时间。</summary>
    public DateTime AnalyzedAt { get; set; }
}

public enum MonitorVerdict
{
    Hold,
    Tighten,
    Close,
}
