/*
 * One cached candle keyed by symbol, timeframe and open time, so storing the same bar twice
 * targets one row; prices are doubles, volume a whole number.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>K 线共享库（bars.db）中的一根 K 线；键为 (Symbol, Timeframe, OpenTime)。</summary>
[Table("bars")]
public sealed class BarRow
{
    public string Symbol { get; set; } = "";
    public string Timeframe { get; set; } = "";

    /// <summary>开盘时间（Unix 秒）。</summary>
    public long OpenTime { get; set; }
    public double Open { get; set; }
    public double High { get; set; }
    public double Low { get; set; }
    public double Close { get; set; }
    public long Volume { get; set; }
}
