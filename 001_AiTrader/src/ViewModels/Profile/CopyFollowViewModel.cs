using System.Collections.ObjectModel;
using System.ComponentModel;
using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services;

namespace AiTrader.ViewModels.Profile;

/// <summary>
/// 跟单页的持仓表：本机 MT5 持仓中由所看信号源镜像出来的那些（按 copy_mirror_map 的 ticket / magic
/// 对上）。每次轮询快照整表重建。
/// </summary>
public sealed class CopyFollowViewModel : INotifyPropertyChanged
{
    private bool _isActive;

    public ObservableCollection<CopyFollowPositionRow> Positions { get; } = new();

    /// <summary>是否正在跟随所看的信号源；否则表里是停止跟随后留下的仓位。</summary>
    public string SummaryText => _isActive
        ? $"跟单中 · 当前 {Positions.Count} 笔跟单仓位"
        : Positions.Count > 0
            ? $"未在跟随此信号源 · 仍有 {Positions.Count} 笔此前的跟单仓位，需自行决定是否平仓"
            : "未在跟随此信号源";

    public void Apply(IReadOnlyList<PositionInfo> positions, IReadOnlyList<CopyMirrorRow> mirrorRows, bool active)
    {
        _isActive = active;
        Positions.Clear();
        foreach (var row in CopyFollowPositions.Filter(positions, mirrorRows)) Positions.Add(row);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SummaryText)));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
