/*
 * Immutable display row for one follower-side position, with raw values set once through init
 * accessors and text properties that format them for a read-only table. Ticket, stop-loss,
 * take-profit and open-time texts show "-" when their value is not positive. The close button is
 * enabled through CanClose only when the leader's state is known and closed.
 */
using System;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>
/// 跟随端历史持仓表的行。只读展示，除"操作"列的平仓按钮之外
/// 不接受任何编辑。
/// </summary>
public sealed class CopyFollowPositionRow
{
    public long Ticket { get; init; }
    public string Symbol { get; init; } = "";
    public string Side { get; init; } = "";
    public double Volume { get; init; }
    public double PriceOpen { get; init; }
    public double Sl { get; init; }
    public double Tp { get; init; }
    public double Profit { get; init; }
    public long OpenTime { get; init; }
    public long Magic { get; init; }

    /// <summary>对应的 leader ticket；0 表示无法识别。</summary>
    public long LeaderTicket { get; init; }

    /// <summary>leader 是否已平仓（历史表平仓按钮用）。</summary>
    public bool LeaderClosed { get; init; }

    /// <summary>是否已知该 leader 的状态。</summary>
    public bool LeaderStateKnown { get; init; }

    public string LeaderTicketText => LeaderTicket > 0 ? LeaderTicket.ToString() : "-";
    public string VolumeText => Volume.ToString("0.##");
    public string PriceOpenText => PriceOpen.ToString("F2");
    public string SlText => Sl > 0 ? Sl.ToString("F2") : "-";
    public string TpText => Tp > 0 ? Tp.ToString("F2") : "-";
    public string ProfitText => Profit.ToString("F2");
    /// <summary>
    /// OpenTime is read as Unix seconds and shown in local time; for example, 0 shows "-".
    /// </summary>
    public string OpenTimeText => OpenTime > 0
        ? DateTimeOffset.FromUnixTimeSeconds(OpenTime).LocalDateTime.ToString("yyyy-MM-dd HH:mm")
        : "-";
    /// <summary>
    /// Three states: unknown when LeaderStateKnown is false, whatever LeaderClosed holds; otherwise
    /// closed or still open.
    /// </summary>
    public string LeaderStateText => LeaderStateKnown
        ? (LeaderClosed ? "已平仓" : "持仓中")
        : "未知";

    /// <summary>历史持仓表的"平仓"按钮是否可用：leader 已知且已平仓。</summary>
    public bool CanClose => LeaderStateKnown && LeaderClosed;
}
