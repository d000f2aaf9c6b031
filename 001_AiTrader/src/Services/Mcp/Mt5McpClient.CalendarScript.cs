using System.Text.Json;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.Services.Mcp;

public sealed partial class Mt5McpClient : IDisposable
{
    private const string CalendarScriptName = "McpCalendarFollow";
    private const string CalendarScriptResource = "AiTrader.Mcp.CalendarFollow.ex5";

    /// <summary>Suffix of the chart timeframe the IOC script runs on; unset means an H1 chart.</summary>
    private string? _iocTimeframe;

    /// <summary>MT5 trade server return codes.</summary>
    public static class Retcode
    {
        public const int Done = 10009;
    }

    internal sealed partial record CalendarOrderResult
    {
        private double _point, _tickSize, _stopLoss, _stopDistancePoints;
        private int _stopsLevel;
        private string _message = "", _reason = "";
    }

    /// <summary>Two history rows hold the same values, whatever their key order or number format.</summary>
    private static bool SameValues(JsonElement left, JsonElement right) => JsonElement.DeepEquals(left, right);

    /// <summary>Time of a history deal (its open_time); null when missing or unreadable.</summary>
    private static DateTime? DealTime(JsonElement deal) => HistoryTime(Str(deal, "open_time"));

    /// <summary>
    /// Installs the embedded calendar-follow script once per endpoint. When the MCP terminal runs
    /// on this machine at that data directory, the file is written straight into its
    /// MQL5\Scripts\AiTrader folder; otherwise it goes through MCP write_binary_file. The file
    /// name carries the content hash, so an existing file of that name is already this script.
    /// </summary>
    private async Task<string> InstallCalendarScriptLocallyAsync(
        string? mql5Folder, bool refreshAfterCopy, CancellationToken ct)
    {
        await _calendarScriptInstallGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_calendarFollowScriptPath is { } installed) return installed;
            var dataDirectory = mql5Folder is not null && Path.IsPathFullyQualified(mql5Folder)
                ? Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(mql5Folder))
                : null;
            if (dataDirectory is null || !LocalMt5Terminal.IsLocalEndpoint(_setupEndpoint) ||
                FindCalendarTerminal(_setupEndpoint, dataDirectory) is null)
                return _calendarFollowScriptPath = await InstallEmbeddedScriptAsync(
                    CalendarScriptName, CalendarScriptResource, ct).ConfigureAwait(false);
            var (installName, bytes) = await ReadEmbeddedScriptAsync(
                CalendarScriptName, CalendarScriptResource, ct).ConfigureAwait(false);
            var scripts = Path.Combine(mql5Folder!, "Scripts");
            var folder = Path.Combine(scripts, "AiTrader");
            var path = Path.Combine(folder, installName);
            try
            {
                RejectRedirectedScriptPath(scripts);
                RejectRedirectedScriptPath(folder);
                RejectRedirectedScriptPath(path);
                if (!File.Exists(path))
                {
                    Directory.CreateDirectory(folder);
                    await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
                    if (refreshAfterCopy && !RefreshCalendarScripts(_setupEndpoint, dataDirectory))
                        WriteDiagnostic("日历跟单：脚本已写入，MT5 终端尚未刷新脚本列表。");
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                WriteDiagnostic("日历跟单：无法写入 MT5 脚本：" + ex.Message);
                throw new Mt5TradingEnvironmentUnavailableException();
            }
            return _calendarFollowScriptPath = path;
        }
        finally
        {
            _calendarScriptInstallGate.Release();
        }
    }

    /// <summary>
    /// Starts the calendar script on a chart. The account must still be the expected login, and
    /// for a trading request (verifyTrading) the account must allow trading after the
    /// pre-mutation hook ran. False when the terminal has not loaded the script file yet, in
    /// which case nothing was started.
    /// </summary>
    private async Task<bool> TryStartCalendarScriptAsync(
        object scriptArguments, string symbol, bool verifyTrading, Func<bool>? allowed, long account,
        CancellationToken ct)
    {
        if (allowed?.Invoke() == false)
            throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
        var status = new StatusSnapshot { TradingAllowed = true };
        if (verifyTrading && BeforeMutation is not null) await BeforeMutation(ct).ConfigureAwait(false);
        await FillAccountAsync(status, ct).ConfigureAwait(false);
        if (status.Account.Login != account)
            throw new McpOperationRejectedException($"MT5 账户已变化，{symbol} 日历跟单指令未提交。");
        if (verifyTrading && !status.TradingAllowed)
            throw new McpOperationRejectedException(status.TradingBlockReason);
        try
        {
            await _transport.CallToolAsync("chart_add_script", scriptArguments, ct, allowed).ConfigureAwait(false);
            return true;
        }
        catch (McpToolException ex) when (ex.Message == "MCP 工具报错：Tool 'chart_add_script' specified script not found in base")
        {
            return false;
        }
    }
}
