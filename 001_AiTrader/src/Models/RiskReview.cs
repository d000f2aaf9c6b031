using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>
/// AI-2 风控审核结果。JSON 名称即 TradeAnalysisAiClient 要求模型返回的字段
/// （verdict / risk_level / approve_reasons / reject_reasons / reason，可选 confidence）。
/// </summary>
public sealed class RiskReview
{
    /// <summary>
    /// "APPROVE" or "REJECT", any case. A reply without a verdict keeps Reject, so it cannot let an
    /// order through.
    /// </summary>
    [JsonPropertyName("verdict")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RiskVerdict Verdict { get; set; } = RiskVerdict.Reject;

    /// <summary>low / medium / high。</summary>
    [JsonPropertyName("risk_level")]
    public string RiskLevel { get; set; } = "";

    [JsonPropertyName("approve_reasons")]
    public string? ApproveReasons { get; set; }

    [JsonPropertyName("reject_reasons")]
    public string? RejectReasons { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>放行信心度；模型未给出时为 0（不做门槛判断）。</summary>
    [JsonPropertyName("confidence")]
    public int Confidence { get; set; }

    /// <summary>本地收到结果的时间。</summary>
    public DateTime ReviewedAt { get; set; }
}

public enum RiskVerdict
{
    Reject,
    Approve,
}
