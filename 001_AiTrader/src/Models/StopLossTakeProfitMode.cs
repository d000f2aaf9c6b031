/*
 * Stop-and-target source setting, written to and read from JSON as member names, not numbers.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>开仓止损止盈的来源：AI-1 给出的点数、设置里的固定点数，或按 H1 ATR 计算。</summary>
[JsonConverter(typeof(JsonStringEnumConverter<StopLossTakeProfitMode>))]
public enum StopLossTakeProfitMode
{
    Ai,
    FixedPoints,
    AtrAuto,
}
