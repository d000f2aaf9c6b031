using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>Broker-time windows for reading a number of bars of a timeframe through MCP.</summary>
public static class BarWindow
{
    public static bool IsKnown(string timeframe) => TimeframePresets.Minutes(timeframe) > 0;

    /// <summary>
    /// A window ending one bar after <paramref name="brokerNow"/> and reaching back twice the span of
    /// <paramref name="count"/> bars plus three days, so weekends, daily breaks and holidays still
    /// leave count bars inside it.
    /// </summary>
    public static (DateTime From, DateTime To) ForCount(DateTime brokerNow, string timeframe, int count)
    {
        var bar = TimeSpan.FromMinutes(TimeframePresets.Minutes(timeframe));
        return (brokerNow - bar * Math.Max(1, count) * 2 - TimeSpan.FromDays(3), brokerNow + bar);
    }

    /// <summary>How many bars of the timeframe can open inside the range (both ends included).</summary>
    public static int LimitForRange(DateTime from, DateTime to, string timeframe)
    {
        var slots = Math.Ceiling((to - from).TotalMinutes / TimeframePresets.Minutes(timeframe)) + 1;
        return (int)Math.Clamp(slots, 1, int.MaxValue);
    }
}
