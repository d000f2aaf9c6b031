/*
 * Computes a quote's mid price, or null when the quote is missing or invalid.
 */
using AiTrader.Protocol;

namespace AiTrader.Services;

public static class MarketQuoteMath
{
    public static double? MidPrice(MarketQuoteDto? quote)
        => quote?.IsValid == true ? (quote.Bid + quote.Ask) / 2.0 : null;
}
