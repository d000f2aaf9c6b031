using System.ComponentModel;
using System.Windows.Media;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;
using AiTrader.Views.Controls;

namespace AiTrader.ViewModels;

/// <summary>
/// 指标列表中的一项：改名、改色、显示/隐藏立即写回 <see cref="ChartIndicatorRepository"/>。
/// </summary>
public sealed class ChartIndicatorItem : INotifyPropertyChanged
{
    private readonly ChartIndicatorRow _row;
    private readonly ChartIndicatorRepository _repo;

    public ChartIndicatorItem(ChartIndicatorRow row, ChartIndicatorRepository repo)
    {
        _row = row;
        _repo = repo;
        Geometry = ChartIndicatorRepository.Deserialize(row.GeometryJson);
    }

    public int Id => _row.Id;

    public IndicatorGeometryDto Geometry { get; }

    public string Name
    {
        get => _row.Name;
        set
        {
            if (_row.Name == value) return;
            // The repository is written first, so a failed write leaves the item unchanged.
            _repo.Rename(Id, value);
            _row.Name = (value ?? "").Trim();
            Raise(nameof(Name));
        }
    }

    public string ColorHex
    {
        get => _row.ColorHex;
        set
        {
            if (_row.ColorHex == value) return;
            _repo.SetColor(Id, value);
            _row.ColorHex = value ?? "";
            Raise(nameof(ColorHex));
            Raise(nameof(Color));
        }
    }

    /// <summary>
    /// The colour parsed from <see cref="ColorHex"/>; text that is not a colour falls back to the
    /// palette colour of this indicator's sequence number.
    /// </summary>
    public Color Color
    {
        get
        {
            try { return (Color)ColorConverter.ConvertFromString(_row.ColorHex); }
            catch (FormatException) { return (Color)ColorConverter.ConvertFromString(ChartIndicatorRepository.ColorForSeq(_row.Seq - 1)); }
        }
    }

    public bool IsVisible
    {
        get => _row.IsVisible;
        set
        {
            if (_row.IsVisible == value) return;
            _repo.SetVisible(Id, value);
            _row.IsVisible = value;
            Raise(nameof(IsVisible));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
