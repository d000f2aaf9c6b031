namespace AiTrader.ViewModels;

/// <summary>
/// Option for the trading-session preset picker of the filter settings: the code stored in
/// SessionFilterOptions.Preset and its label.
/// </summary>
public sealed record PresetItem(string Code, string Label);
