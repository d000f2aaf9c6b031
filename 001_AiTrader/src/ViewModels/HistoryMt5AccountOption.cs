namespace AiTrader.ViewModels;

/// <summary>历史订单页顶部 MT5 账号筛选下拉项。</summary>
public sealed record HistoryMt5AccountOption(long Value, string Text);
