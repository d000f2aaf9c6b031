/*
 * Holds one selectable symbol for a bound list, raising PropertyChanged and then the optional
 * callback only when the selection actually flips; the constructor sets the initial state without
 * notifying.
 */
using System;
using System.ComponentModel;

namespace AiTrader.ViewModels;

public sealed class SymbolChoiceItem : INotifyPropertyChanged
{
    private readonly Action? _onChanged;
    private bool _selected;

    public SymbolChoiceItem(string name, bool selected, bool inLocalTable, Action? onChanged = null)
    {
        Name = name;
        _selected = selected;
        InLocalTable = inLocalTable;
        _onChanged = onChanged;
    }

    public string Name { get; }

    /// <summary>本地 Meta 是否已同步过该品种。</summary>
    public bool InLocalTable { get; }

    /// <summary>
    /// Symbols missing from the local table get a marker suffix appended.
    /// </summary>
    public string DisplayName => InLocalTable ? Name : Name + "（本地无此品种）";

    public bool Selected
    {
        get => _selected;
        set
        {
            // Assigning the current value returns early, so neither the event nor the callback
            // fires.
            if (_selected == value) return;
            _selected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Selected)));
            // The callback runs after PropertyChanged, so it sees the new value.
            _onChanged?.Invoke();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
