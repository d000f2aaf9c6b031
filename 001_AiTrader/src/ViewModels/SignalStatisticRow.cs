/*
 * Immutable view-model records carrying signal statistics for display: labeled rows, headline
 * metrics, funding rows, a win/loss split sized as WPF grid lengths, and groups that single out
 * one featured row and list the rest as details.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace AiTrader.ViewModels;

public sealed record SignalStatisticRow(
    string Label,
    string Value,
    string Note = "",
    string Tone = "");

public sealed record SignalHeadlineMetric(
    string Label,
    string Value,
    string Unit = "",
    string Tone = "",
    string Note = "")
{
    public bool IsPercent => Unit == "%";
}

public sealed record SignalFundingRow(
    string Label,
    double? Amount,
    string ValueText,
    double Percent,
    Brush Fill,
    string Note);

public sealed record SignalTradeComposition(
    string TotalText,
    string Caption,
    string WinText,
    string LossText,
    GridLength WinWidth,
    GridLength LossWidth,
    GridLength OtherWidth,
    bool HasProportions,
    string Note);

public sealed record SignalStatisticGroup(
    string Title,
    IReadOnlyList<SignalStatisticRow> Rows,
    int FeaturedIndex = -1,
    SignalTradeComposition? TradeComposition = null)
{
    public bool IsTradeComposition => TradeComposition is not null;
    /// <summary>
    /// Yields null when FeaturedIndex is negative (the default -1) or past the end, such as index 3
    /// with 3 rows.
    /// </summary>
    public SignalStatisticRow? Featured => FeaturedIndex is >= 0 && FeaturedIndex < Rows.Count
        ? Rows[FeaturedIndex]
        : null;

    /// <summary>
    /// Skips only the featured position, so an out-of-range index keeps every row.
    /// </summary>
    public IEnumerable<SignalStatisticRow> DetailRows =>
        Rows.Where((_, index) => index != FeaturedIndex);
}
