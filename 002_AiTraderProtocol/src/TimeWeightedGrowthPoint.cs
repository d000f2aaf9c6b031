namespace AiTrader.Protocol;

/// <summary>协议层的资金曲线点。</summary>
public sealed record TimeWeightedGrowthPoint(DateTime SampledAtUtc, double Equity, double Percent);
