/*
 * Holds a bid/ask quote snapshot with a computed check of its fields.
 */
namespace AiTrader.Protocol;

using System.Text.Json.Serialization;

public sealed record MarketQuoteDto(
    double Bid,
    double Ask,
    double? AtrH1,
    DateTime CapturedAtUtc,
    DateTime? TickAtUtc = null)
{
    /// <summary>
    /// Not serialized; fails when Ask is below Bid, when any value is nonpositive or non-finite, or
    /// when a timestamp is not UTC-kind or not after the Unix epoch.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        double.IsFinite(Bid) && Bid > 0 &&
        double.IsFinite(Ask) && Ask >= Bid &&
        (AtrH1 is null || (double.IsFinite(AtrH1.Value) && AtrH1.Value > 0)) &&
        CapturedAtUtc.Kind == DateTimeKind.Utc &&
        CapturedAtUtc > DateTime.UnixEpoch &&
        (TickAtUtc is null || (TickAtUtc.Value.Kind == DateTimeKind.Utc && TickAtUtc.Value > DateTime.UnixEpoch));
}
