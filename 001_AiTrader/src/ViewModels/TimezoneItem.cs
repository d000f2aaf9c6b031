namespace AiTrader.ViewModels;

/// <summary>
/// Option for the session-filter time basis: the code stored in SessionFilterOptions.TimezoneMode
/// and its label.
/// </summary>
public sealed record TimezoneItem(string Code, string Label);
