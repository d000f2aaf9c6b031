/*
 * Defines candle and timeframe-frame records plus timeframe lists, and maps each timeframe code to
 * bar counts through switches that reject unknown codes.
 */
namespace AiTrader.Protocol;

// Strongly serializable OHLC candle.
public sealed record MarketCandleDto(
    long OpenTime,
    double Open,
    double High,
    double Low,
    double Close,
    long TickVolume);

// One timeframe as an array of candles.
public sealed record MarketBarFrameDto(
    string Timeframe,
    IReadOnlyList<MarketCandleDto> Bars);

public static class MarketBarTimeframes
{
    /// <summary>
    /// Lists every timeframe that RequiredCount accepts, from M1 through D1.
    /// </summary>
    public static IReadOnlyList<string> All { get; } = ["M1", "M5", "M15", "M30", "H1", "H4", "D1"];

    /// <summary>
    /// These are exactly the timeframes AnalysisCount accepts; M1 is left out, so passing it there
    /// throws.
    /// </summary>
    public static IReadOnlyList<string> Server { get; } = ["M5", "M15", "M30", "H1", "H4", "D1"];

    // Bar counts used for automatic analysis:
    // M5=120, M15=100, M30=100, H1=80, H4=80, D1=50.
    public static int AnalysisCount(string timeframe) => timeframe switch
    {
        "M5"  => 120,
        "M15" => 100,
        "M30" => 100,
        "H1"  =>  80,
        "H4"  =>  80,
        "D1"  =>  50,
        _     => throw new ArgumentOutOfRangeException(
                    nameof(timeframe),
                    timeframe,
                    "Automatic analysis supports M5/M15/M30/H1/H4/D1.")
    };

    /// <summary>
    /// Covers every entry of All and throws ArgumentOutOfRangeException for anything else; for each
    /// server timeframe the value is AnalysisCount plus 199, e.g. H1 gives 80 + 199 = 279.
    /// </summary>
    public static int RequiredCount(string timeframe) => timeframe switch
    {
        "M1"  => 449,
        "M5"  => 319,
        "M15" => 299,
        "M30" => 299,
        "H1"  => 279,
        "H4"  => 279,
        "D1"  => 249,
        _     => throw new ArgumentOutOfRangeException(nameof(timeframe), timeframe, "Unsupported market-bar timeframe.")
    };
}
