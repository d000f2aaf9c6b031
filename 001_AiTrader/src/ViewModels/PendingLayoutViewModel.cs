using System.Collections.ObjectModel;
using AiTrader.Models;

namespace AiTrader.ViewModels;

/// <summary>
/// The AI layout's pending-order plans, one editable row each, confirmed together.
/// </summary>
public sealed class PendingLayoutViewModel
{
    public PendingLayoutViewModel(List<PendingPlan> plans, double volume)
    {
        Items = new ObservableCollection<PendingPlanEditItem>(plans.Select(p => new PendingPlanEditItem(p, volume)));
    }

    public ObservableCollection<PendingPlanEditItem> Items { get; }

    /// <summary>
    /// Every row must pass its own check; the first failing row is named in the error and nothing
    /// is confirmed.
    /// </summary>
    public bool TryBuildConfirmed(out List<PendingPlanEditItem> items, out string error)
    {
        items = new List<PendingPlanEditItem>();
        if (Items.Count == 0)
        {
            error = "没有可提交的挂单方案";
            return false;
        }
        for (int i = 0; i < Items.Count; i++)
        {
            if (!Items[i].Validate(out var rowError))
            {
                error = $"第 {i + 1} 个挂单：{rowError}";
                return false;
            }
        }
        items = Items.ToList();
        error = "";
        return true;
    }
}
