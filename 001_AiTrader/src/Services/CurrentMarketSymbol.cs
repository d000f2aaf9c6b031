namespace AiTrader.Services;

/// <summary>
/// The symbol the market pages and the analysis follow. Every change bumps a version, so work
/// that captured a selection can tell whether it is still current when it finishes.
/// </summary>
public sealed class CurrentMarketSymbol
{
    private readonly object _sync = new();
    private string? _value;
    private long _version;

    /// <summary>Raised after a change, with the new symbol.</summary>
    public event Action<string?>? Changed;

    public string? Value
    {
        get { lock (_sync) return _value; }
    }

    public void Set(string? symbol)
    {
        var value = string.IsNullOrWhiteSpace(symbol) ? null : symbol.Trim();
        lock (_sync)
        {
            if (_value == value) return;
            _value = value;
            _version++;
        }
        Changed?.Invoke(value);
    }

    /// <summary>The symbol and version read together.</summary>
    public Selection Capture()
    {
        lock (_sync) return new Selection(_value, _version);
    }

    public bool IsCurrent(string? symbol, long version)
    {
        lock (_sync) return _version == version && _value == symbol;
    }

    /// <summary>Symbol is null while nothing is selected.</summary>
    public readonly record struct Selection(string? Symbol, long Version)
    {
        /// <summary>Retry markers of the scheduler keep a selection as (Symbol, AttemptId).</summary>
        public static implicit operator (string Symbol, long AttemptId)(Selection selection) =>
            (selection.Symbol ?? "", selection.Version);
    }
}
