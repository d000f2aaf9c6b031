namespace AiTrader.Services;

/// <summary>轮身份 = 账户 + 品种 + 队列目录（record 值相等用于身份比对）。</summary>
public sealed record AnalysisIdentity(long Mt5Account, string Symbol, string FilesDir);
