/*
 * Lists the preset time ranges for history orders; All, being zero, is the enum's default.
 */
namespace AiTrader.Services;

/// <summary>历史订单的时间范围预设，换算见 HistoryDateRange。</summary>
public enum HistoryRangePreset
{
    All,
    Today,
    LastWeek,
    LastMonth,
    Custom,
}
