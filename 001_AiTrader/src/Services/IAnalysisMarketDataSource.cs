using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>分析行情上游抽象：协调器只认这个接口，不含任何桥语义。</summary>
public interface IAnalysisMarketDataSource
{
    /// <summary>取行情轮；expected 非 null 时按身份（账户/品种/目录）绑定，currentIdentity 提供当前身份用于比对。</summary>
    Task<AnalysisMarketSnapshot> CaptureAsync(string csv, AnalysisIdentity? expected, Func<AnalysisIdentity?> currentIdentity, CancellationToken ct);
    /// <summary>只读取一次当前行情快照（非交易轮，无身份闸门）。
    /// isCurrent 是「本轮仍当前」闸门：本轮已不再当前时不得采用结果。</summary>
    Task<AnalysisMarketSnapshot> CaptureReadOnlyAsync(string csv, string symbol, Func<bool> isCurrent, CancellationToken ct);

    /// <summary>Optional analysis room opening check. A known MT5 market_closed status or actual stale data means
    /// this room cannot be opened; Null is only an availability gap, never closed-proof.</summary>
    Task<DateTimeOffset?> EnsureAnalysisScheduleOpenAsync(string symbol, bool localMarket, CancellationToken ct) => Task.FromResult<DateTimeOffset?>(null);

    /// <summary>
    /// Defaults return null, meaning no notice or status is available; sources without MT5 support
    /// need not implement them.
    /// </summary>
    Task<string?> GetManualMarketNoticeAsync(string symbol, AnalysisIdentity? identity, CancellationToken ct) => Task.FromResult<string?>(null);
    Task<Mt5AnalysisMarketStatus?> ReadMt5StatusAsync(AnalysisIdentity? identity, CancellationToken ct) => Task.FromResult<Mt5AnalysisMarketStatus?>(null);

}
