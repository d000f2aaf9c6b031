namespace AiTrader.Models;

/// <summary>One broker symbol with its volume rules, from MCP or from the EA's symbol table.</summary>
public sealed class BrokerSymbol
{
    public string Name { get; set; } = "";
    public int Digits { get; set; }
    public double Point { get; set; }
    public double VolumeMin { get; set; }
    public double VolumeMax { get; set; }
    public double VolumeStep { get; set; }
    /// <summary>MT5 SYMBOL_TRADE_MODE: 0 disabled, 1 long only, 2 short only, 3 close only, 4 full.</summary>
    public int TradeMode { get; set; }
    /// <summary>New positions can be opened; an unknown mode (0) counts as not tradable.</summary>
    public bool Tradable => TradeMode is 1 or 2 or 4;
}

/// <summary>The EA's exported symbol table.</summary>
public sealed class BrokerSymbolTable
{
    public List<BrokerSymbol> Symbols { get; set; } = new();
}
