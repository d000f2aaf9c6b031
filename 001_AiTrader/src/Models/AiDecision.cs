using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>
/// AI-1 决策分析结果。JSON 名称即 TradeAnalysisAiClient 要求模型返回的字段
/// （decision / confidence / market_state / support_levels / stop_loss_points / take_profit_points /
/// short_term_support / short_term_resistance / reason）。
/// </summary>
public sealed class AiDecision
{
    /// <summary>模型原样返回的方向文本（buy / sell / hold）。</summary>
    [JsonPropertyName("decision")]
    public string? DecisionRaw { get; set; }

    /// <summary>
    /// Direction read from <see cref="DecisionRaw"/>, ignoring case and surrounding spaces. Anything
    /// other than buy or sell, a missing value included, is Hold, so an unclear reply never opens a
    /// position.
    /// </summary>
    [JsonIgnore]
    public TradeDecision Decision => DecisionRaw?.Trim().ToLowerInvariant() switch
    {
        "buy" => TradeDecision.Buy,
        "sell" => TradeDecision.Sell,
        _ => TradeDecision.Hold,
    };

    [JsonPropertyName("confidence")]
    public int Confidence { get; set; }

    [JsonPropertyName("market_state")]
    public string MarketState { get; set; } = "";

    [JsonPropertyName("support_levels")]
    public string? SupportLevels { get; set; }

    [JsonPropertyName("stop_loss_points")]
    public int StopLossPoints { get; set; }

    [JsonPropertyName("take_profit_points")]
    public int TakeProfitPoints { get; set; }

    /// <summary>离当前价最近的短期支撑位；模型无法判断时为 null。</summary>
    [JsonPropertyName("short_term_support")]
    public double? ShortTermSupport { get; set; }

    /// <summary>离当前价最近的短期阻力位；模型无法判断时为 null。</summary>
    [JsonPropertyName("short_term_resistance")]
    public double? ShortTermResistance { get; set; }

    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";

    /// <summary>本地收到结果的时间。</summary>
    public DateTime AnalyzedAt { get; set; }

    /// <summary>浅拷贝：下单链路可改写副本的止损/止盈，AI-1 原始结论保持不变。</summary>
    public AiDecision Clone() => (AiDecision)MemberwiseClone();
}
