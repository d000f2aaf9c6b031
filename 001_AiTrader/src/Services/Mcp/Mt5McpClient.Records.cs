/*
 * Holds the data records the MetaTrader client returns: symbol, chart and trade details, plus the
 * outcome of an order placed around a calendar event. The order outcome exposes init-only
 * properties over backing fields, and its Rejected flag is computed from the attempt flag and
 * return code rather than stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;

namespace AiTrader.Services.Mcp;

/// <summary>
/// Client for MetaTrader 5 over the Model Context Protocol.
/// </summary>
public sealed partial class Mt5McpClient : IDisposable
{
    /// <summary>
    /// Outcome of an order placed around a calendar event.
    /// </summary>
    internal sealed partial record CalendarOrderResult
    {
        /// <summary>
        /// Each init accessor writes its backing field, so the value is fixed once an object
        /// initializer or a with-expression copy has run.
        /// </summary>
        public double Point
        {
            get => _point;
            init => _point = value;
        }

        public double TickSize
        {
            get => _tickSize;
            init => _tickSize = value;
        }

        public int StopsLevel
        {
            get => _stopsLevel;
            init => _stopsLevel = value;
        }

        public string Message
        {
            get => _message;
            init => _message = value;
        }

        public string Reason
        {
            get => _reason;
            init => _reason = value;
        }

        public double StopLoss
        {
            get => _stopLoss;
            init => _stopLoss = value;
        }

        public double StopDistancePoints
        {
            get => _stopDistancePoints;
            init => _stopDistancePoints = value;
        }

        /// <summary>
        /// True when no order was attempted or the terminal answered with a rejecting retcode.
        /// </summary>
        internal bool Rejected =>
            !Attempted || Retcode is 10004 or 10006 or 10013 or 10014 or 10015 or 10016 or 10017
                or 10018 or 10019 or 10021 or 10026 or 10027 or 10030 or 10035;
    }

    /// <summary>
    /// Two instances are equal when Symbol, Period and Title all match.
    /// </summary>
    public sealed record ChartInfo(string Symbol, string Period, string Title);

    /// <summary>
    /// The trailing parameters are optional: when omitted, TradeMode stays null and TickSize and
    /// TickValueLoss are zero, so a zero can mean the value was not supplied.
    /// </summary>
    public sealed record SymbolInfo(
        string Symbol,
        string Description,
        int Digits,
        double Point,
        double Bid,
        double Ask,
        double VolumeMin,
        double VolumeMax,
        double VolumeStep,
        int StopsLevel,
        int? TradeMode = null,
        double TickSize = 0d,
        double TickValueLoss = 0d);

    /// <summary>
    /// PermissionDenied, NotSubmitted and PositionTicket default to false, false and 0 when they
    /// are not passed, so a construction with only the first four arguments is valid.
    /// </summary>
    public sealed record TradeResult(
        bool Ok,
        int Retcode,
        string Message,
        long Ticket,
        bool PermissionDenied = false,
        bool NotSubmitted = false,
        long PositionTicket = 0L);
}
