/*
 * Init-only row models for the account page, holding ready-to-display text and brushes rather than
 * raw data. Every string defaults to empty and every brush to gray, so a property left unset
 * renders blank and gray instead of null. MyLeaderRowVm also carries the flags that decide what a
 * row allows.
 */
using System.Windows.Media;

namespace AiTrader.Views;

public sealed class SubscriptionRowVm
{
    public string Nickname { get; init; } = "";
    public string StateText { get; init; } = "";
    public Brush StateBrush { get; init; } = Brushes.Gray;
    public string VolumeText { get; init; } = "";
    public string EffectiveText { get; init; } = "";
}

public sealed class MyLeaderRowVm
{
    public string ShareCode { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string Mt5AccountText { get; init; } = "";
    /// <summary>
    /// Keeps the numeric account next to its formatted Mt5AccountText, so code needing the number
    /// doesn't parse display text.
    /// </summary>
    public long Mt5Account { get; init; }
    public Brush Mt5AccountBrush { get; init; } = Brushes.Gray;
    public string StateText { get; init; } = "";
    public Brush StateBrush { get; init; } = Brushes.Gray;
    public string FollowerCountText { get; init; } = "";
    public string WinRateText { get; init; } = "";
    public string ClosedTradesText { get; init; } = "";
    public string CreatedText { get; init; } = "";
    /// <summary>
    /// Plain flags, for example whether a stop action or the account text applies to this row.
    /// </summary>
    public bool CanStop { get; init; }
    public bool HasAccount { get; init; }
}

public sealed class FavoriteRowVm
{
    public string ShareCode { get; init; } = "";
    public string Nickname { get; init; } = "";
    public string StateText { get; init; } = "";
    public Brush StateBrush { get; init; } = Brushes.Gray;
    public string WinRateText { get; init; } = "";
    public string ClosedTradesText { get; init; } = "";
}

public sealed class LedgerRowVm
{
    public string TypeText { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string AmountText { get; init; } = "";
    public string BalanceText { get; init; } = "";
    /// <summary>
    /// Note is the only nullable member here, so a missing note is null rather than empty.
    /// </summary>
    public string? Note { get; init; }
    public Brush AmountBrush { get; init; } = Brushes.Gray;
}
