using System.ComponentModel;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>
/// The symbol chosen for the market calendar, shared by the realtime panel, the calendar page and
/// its pop-out window, so picking a symbol in one shows it in all of them.
/// </summary>
public sealed class MarketCalendarSelection : INotifyPropertyChanged
{
    private const string DefaultSymbol = "XAUUSD";

    /// <summary>The settings are taken for the callers' signature; the choice lasts for the session.</summary>
    public MarketCalendarSelection(AppSettings settings)
    {
    }

    /// <summary>The symbols the server analyses; empty until the first list arrives.</summary>
    public IReadOnlyList<string> Symbols { get; private set; } = Array.Empty<string>();

    public string SelectedSymbol { get; private set; } = DefaultSymbol;

    /// <summary>Raised with the new symbol after the selection changed.</summary>
    public event Action<string>? Changed;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Blanks and repeats are dropped. A selection the new list no longer offers moves to its
    /// first symbol; an empty list keeps the selection.
    /// </summary>
    public void ReplaceSymbols(IReadOnlyList<string> symbols)
    {
        Symbols = symbols.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Symbols)));
        if (Symbols.Count == 0) return;
        var kept = Symbols.FirstOrDefault(s => string.Equals(s, SelectedSymbol, StringComparison.OrdinalIgnoreCase));
        Select(kept ?? Symbols[0]);
    }

    /// <summary>A blank symbol, or one outside a loaded list, leaves the selection unchanged.</summary>
    public void SetSelected(string symbol)
    {
        if (string.IsNullOrWhiteSpace(symbol)) return;
        symbol = symbol.Trim();
        if (Symbols.Count > 0)
        {
            var listed = Symbols.FirstOrDefault(s => string.Equals(s, symbol, StringComparison.OrdinalIgnoreCase));
            if (listed is null) return;
            symbol = listed;
        }
        Select(symbol);
    }

    private void Select(string symbol)
    {
        if (symbol == SelectedSymbol) return;
        SelectedSymbol = symbol;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedSymbol)));
        Changed?.Invoke(symbol);
    }
}
