using System.ComponentModel;
using System.Runtime.CompilerServices;
using AiTrader.Models;

namespace AiTrader.ViewModels;

/// <summary>
/// One AI pending-order plan as the user confirms it: the direction and reason stay as the AI gave
/// them, the prices and the volume can be edited before the order is written.
/// </summary>
public sealed class PendingPlanEditItem : INotifyPropertyChanged
{
    private double _entry, _sl, _tp, _volume;

    /// <summary>The volume comes from the trading settings; the plan carries none.</summary>
    public PendingPlanEditItem(PendingPlan plan, double volume)
    {
        Direction = (plan.Direction ?? "").Trim().ToUpperInvariant();
        Reason = plan.Reason ?? "";
        _entry = plan.Entry;
        _sl = plan.Sl;
        _tp = plan.Tp;
        _volume = volume;
    }

    /// <summary>"BUY" or "SELL", upper-cased.</summary>
    public string Direction { get; }

    /// <summary>The order side the writer sends: the same BUY / SELL as <see cref="Direction"/>.</summary>
    public string Action => Direction;

    public string Reason { get; }

    public double Entry { get => _entry; set => Set(ref _entry, value); }
    public double Sl { get => _sl; set => Set(ref _sl, value); }
    public double Tp { get => _tp; set => Set(ref _tp, value); }
    public double Volume { get => _volume; set => Set(ref _volume, value); }

    /// <summary>
    /// A stop or target of 0 means none; a set one must lie on the loss or profit side of the
    /// entry, e.g. a BUY at 1.1000 needs a stop below and a target above it.
    /// </summary>
    public bool Validate(out string error)
    {
        bool isBuy = Direction == "BUY";
        error = "";
        if (!isBuy && Direction != "SELL") error = "方向必须为 BUY 或 SELL";
        else if (!double.IsFinite(Entry) || Entry <= 0) error = "入场价必须大于 0";
        else if (!double.IsFinite(Volume) || Volume <= 0) error = "手数必须大于 0";
        else if (!double.IsFinite(Sl) || Sl < 0) error = "止损价不能为负数";
        else if (!double.IsFinite(Tp) || Tp < 0) error = "止盈价不能为负数";
        else if (Sl > 0 && (isBuy ? Sl >= Entry : Sl <= Entry))
            error = isBuy ? "买入挂单的止损价必须低于入场价" : "卖出挂单的止损价必须高于入场价";
        else if (Tp > 0 && (isBuy ? Tp <= Entry : Tp >= Entry))
            error = isBuy ? "买入挂单的止盈价必须高于入场价" : "卖出挂单的止盈价必须低于入场价";
        return error.Length == 0;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Set(ref double field, double value, [CallerMemberName] string? name = null)
    {
        if (field.Equals(value)) return;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
