/*
 * Validates the MT5 terminal's trading environment and holds the setup state that later gates
 * trading status. It also installs the embedded MQL5 order script, reads market status without
 * blocking, and validates closed-position history. CheckTradingSetupAsync takes a gate, resets the
 * check fields, and inspects the workspace, the tool list, symbol metadata and open charts to
 * decide whether orders need the script route. Any failure becomes a stored problem message
 * instead of an exception. ApplyTradingSetupAsync turns that shared state into block reasons on a
 * status snapshot. RepairTradingSetupAsync only proceeds after a check that allowed repair and
 * only for the same terminal process.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using AiTrader.Models;
using AiTrader.Protocol;
using AiTrader.Services;

namespace AiTrader.Services.Mcp;

public sealed partial class Mt5McpClient : IDisposable
{
    private static readonly TimeSpan IocConfirmationTimeout = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Set by each setup check and by ApplyTradingSetupAsync, and cleared by ResetTradingSetup;
    /// RepairTradingSetupAsync refuses to run unless its CanRepair is true.
    /// </summary>
    public Mt5TradingSetupCheck? TradingSetup { get; private set; }

    /// <summary>
    /// Empty string until a setup check has matched a local terminal.
    /// </summary>
    public string TerminalExecutablePath => _setupTarget?.Executable ?? "";

    /// <summary>
    /// Accepts a history row only when it describes a fully closed position that is no longer open;
    /// on false, trade is null and reason holds the generic missing-field message unless one of the
    /// two specific cases below applied.
    /// </summary>
    private static bool TryReadCompleteHistory(
        JsonElement row, long account, HashSet<long> active, out Mt5HistoryTrade trade, out string reason)
    {
        trade = null!;
        reason = "字段缺失或数值无效";
        var positionId = Integer(row, "position_id");
        var side = Str(row, "type").ToUpperInvariant();
        var symbol = Str(row, "symbol");
        var openRaw = Str(row, "open_time");
        var closeRaw = Str(row, "close_time");
        var openedAt = HistoryTime(openRaw);
        var closedAt = HistoryTime(closeRaw);
        // Profit only has to be a finite number, so zero or negative results pass, while volumes
        // and prices must be positive and the close time may equal but not precede the open time.
        if (positionId <= 0 || side is not ("BUY" or "SELL") || string.IsNullOrWhiteSpace(symbol) ||
            openedAt is null || closedAt is null || openedAt < DateTime.UnixEpoch ||
            closedAt < openedAt || !HistoryNumber(row, "open_volume", out var openedVolume) || openedVolume <= 0d ||
            !HistoryNumber(row, "close_volume", out var closedVolume) || closedVolume <= 0d ||
            !HistoryNumber(row, "open_price", out var openPrice) || openPrice <= 0d ||
            !HistoryNumber(row, "close_price", out var closePrice) || closePrice <= 0d ||
            !HistoryNumber(row, "profit", out var profit))
            return false;
        // Relative tolerance: for an open volume of 0.5 the limit is max(1e-8, 5e-9) = 1e-8, so a
        // row with 0.5 opened and 0.25 closed is rejected as still partly open.
        if (Math.Abs(openedVolume - closedVolume) > Math.Max(1e-8, openedVolume * 1e-8))
        { reason = "累计开平量不相等，仓位尚未完全平仓"; return false; }
        // Matching volumes are not enough; a position id still listed among active positions is
        // rejected.
        if (active.Contains(positionId)) { reason = "仓位仍在当前持仓中"; return false; }
        // Volume takes the opened amount, which the check above has shown equals the closed amount
        // within tolerance.
        trade = new Mt5HistoryTrade
        {
            Mt5Account = account, PositionId = positionId, Side = side, Symbol = symbol,
            Volume = openedVolume, OpenPrice = openPrice, ClosePrice = closePrice,
            Profit = profit, OpenedAtUtc = openedAt.Value, ClosedAtUtc = closedAt.Value,
            RawOpenTime = openRaw, RawCloseTime = closeRaw,
            Comment = Str(row, "comment") is { Length: > 0 } comment ? comment : null
        };
        return true;
    }

    /// <summary>
    /// Cross-checks a trade against its deal rows. It succeeds only if every non-cost deal is
    /// consistent and the earliest entry and latest exit match the trade's open and close times
    /// exactly. An empty row set fails because both lists stay empty.
    /// </summary>
    private static bool HasCompleteDealEvidence(Mt5HistoryTrade trade, JsonElement[] rows)
    {
        var entries = new List<DateTime>();
        var exits = new List<DateTime>();
        foreach (var group in rows.GroupBy(r => Integer(r, "deal_id")))
        {
            // A deal id of zero or below fails the whole check, and so does a repeated deal id
            // whose rows differ in any byte of raw JSON.
            if (group.Key <= 0) return false;
            var row = group.First();
            if (group.Skip(1).Any(r => r.GetRawText() != row.GetRawText())) return false;
            // Cost rows are skipped before the order, symbol and time checks, so they only need a
            // valid, consistent deal id.
            if (Mt5TradingCosts.IsCost(Str(row, "action").Trim().ToLowerInvariant())) continue;
            if (Integer(row, "order_id") <= 0 || Str(row, "symbol") != trade.Symbol) return false;
            // The deal's own timestamp is read from its open_time field and must fall inside the
            // trade's open-to-close window.
            var at = HistoryTime(Str(row, "open_time"));
            if (at is null || at < trade.OpenedAtUtc || at > trade.ClosedAtUtc) return false;
            var entry = Str(row, "entry").ToLowerInvariant();
            var action = Str(row, "action").ToUpperInvariant();
            // For a BUY trade, "in" with BUY counts as an entry and "out" or "out by" with SELL as
            // an exit; any other pairing, such as "in" with SELL, rejects the trade.
            if (entry == "in" && action == trade.Side)
                entries.Add(at.Value);
            else if (IsClosingEntry(entry) && action == (trade.Side == "BUY" ? "SELL" : "BUY"))
                exits.Add(at.Value);
            else return false;
        }
        return entries.Count > 0 && exits.Count > 0 &&
               entries.Min() == trade.OpenedAtUtc && exits.Max() == trade.ClosedAtUtc;
    }

    /// <summary>
    /// Both the spaced and the underscored spelling are accepted, case-insensitively.
    /// </summary>
    private static bool IsCloseByEntry(string entry)
        => entry.Equals("out by", StringComparison.OrdinalIgnoreCase)
           || entry.Equals("out_by", StringComparison.OrdinalIgnoreCase);

    private static bool IsClosingEntry(string entry)
        => entry.Equals("out", StringComparison.OrdinalIgnoreCase) || IsCloseByEntry(entry);

    /// <summary>
    /// True only when all ten aggregate fields exist on both rows with identical text. Numbers
    /// compare by their raw JSON text, so 1.0 and 1 differ.
    /// </summary>
    private static bool SameHistoryAggregate(JsonElement a, JsonElement b)
        => new[] { "position_id", "type", "symbol", "open_time", "close_time", "open_volume",
            "close_volume", "open_price", "close_price", "profit" }.All(k =>
            a.TryGetProperty(k, out var left) && b.TryGetProperty(k, out var right) &&
            left.ToString() == right.ToString());

    /// <summary>
    /// Accepts a JSON number or a numeric string parsed with invariant culture, so "1.5e2" yields
    /// 150. NaN and infinities are refused by the final finiteness test even when they parse.
    /// </summary>
    private static bool HistoryNumber(JsonElement row, string name, out double value)
    {
        value = 0d;
        if (!row.TryGetProperty(name, out var raw)) return false;
        return (raw.ValueKind == JsonValueKind.Number && raw.TryGetDouble(out value) ||
                raw.ValueKind == JsonValueKind.String && double.TryParse(
                    raw.GetString(), System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out value)) &&
               double.IsFinite(value);
    }

    /// <summary>
    /// Trailing Z characters are stripped and the text must match one of four exact layouts. The
    /// result is only labelled UTC; no time-zone conversion takes place.
    /// </summary>
    private static DateTime? HistoryTime(string raw)
    {
        var formats = new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF",
            "yyyy-MM-dd HH:mm:ss", "yyyy.MM.dd HH:mm:ss" };
        return DateTime.TryParseExact(raw.Trim().TrimEnd('Z'), formats,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var at)
            ? DateTime.SpecifyKind(at, DateTimeKind.Utc) : null;
    }

    /// <summary>
    /// Caches the installed path after the first successful install. A failed install leaves the
    /// cache empty, so the next call tries again.
    /// </summary>
    internal async Task<string> PrepareIocScriptAsync(CancellationToken ct)
    {
        if (_iocScriptPath is not null) return _iocScriptPath;
        // The payload is content-addressed; one install serves both the quote
        // probe and the actual IOC request.
        _iocScriptPath = await InstallEmbeddedScriptAsync(
            "McpMarketIOC_1_2", "AiTrader.Mcp.MarketIOC.ex5", ct).ConfigureAwait(false);
        return _iocScriptPath;
    }

    /// <summary>
    /// Writes the resource as hex under MQL5/Scripts/AiTrader. An invalid MQL5 folder is rejected,
    /// and a tool error is logged and mapped to an environment-unavailable exception. Other
    /// exceptions propagate unchanged.
    /// </summary>
    private async Task<string> InstallEmbeddedScriptAsync(
        string fileName, string resourceName, CancellationToken ct)
    {
        var folder = await GetMql5FolderAsync(ct).ConfigureAwait(false)
                     ?? throw new McpOperationRejectedException("MCP MQL5 目录无效");
        var (installName, bytes) = await ReadEmbeddedScriptAsync(
            fileName, resourceName, ct).ConfigureAwait(false);
        var path = Path.Combine(folder, "Scripts", "AiTrader", installName);
        try
        {
            // No preceding read/stat round trips.  Existing identical MCP files are
            // reused.
            await _transport.CallToolAsync("write_binary_file", new
            {
                path,
                content = Convert.ToHexString(bytes),
                only_if_changed = true
            }, ct).ConfigureAwait(false);
        }
        catch (McpToolException ex)
        {
            WriteDiagnostic($"MT5 无法安装 {fileName}：{ex.Message}");
            throw new Mt5TradingEnvironmentUnavailableException();
        }
        return path;
    }

    private async Task<(string InstallName, byte[] Bytes)> ReadEmbeddedScriptAsync(
        string fileName, string resourceName, CancellationToken ct)
    {
        await using var resource = typeof(Mt5McpClient).Assembly.GetManifestResourceStream(resourceName);
        if (resource is null)
        {
            WriteDiagnostic($"客户端缺少 MT5 脚本 {fileName}。");
            throw new Mt5TradingEnvironmentUnavailableException();
        }
        await using var binary = new MemoryStream();
        await resource.CopyToAsync(binary, ct).ConfigureAwait(false);
        var bytes = binary.ToArray();
        // The install name carries the first 12 hex digits of the SHA-256 of the bytes, so any
        // change to the embedded script yields a new file name such as McpMarketIOC_1_2_<12
        // hex>.ex5.
        var revision = Convert.ToHexString(SHA256.HashData(bytes))[..12];
        return ($"{fileName}_{revision}.ex5", bytes);
    }

    /// <summary>
    /// Runs the normal order path with validateOnly set, so the request is validated rather than
    /// executed.
    /// </summary>
    internal Task<TradeResult> ValidateIocMarketOrderAsync(
        string symbol, bool isBuy, double volume, double? sl, double? tp,
        string comment, long magic, CancellationToken ct)
        => PlaceOrderAsync(symbol, isBuy, volume, magic, false, comment, sl, tp, null, null, ct, validateOnly: true);

    /// <summary>
    /// Chooses a script filling code from the symbol's metadata. A missing or non-object metadata
    /// element returns null.
    /// </summary>
    private static int? SelectScriptFilling(JsonElement metadata, bool requireIoc)
    {
        if (metadata.ValueKind != JsonValueKind.Object ||
            !metadata.TryGetProperty("trade_filling_mode", out _))
            return null;
        var filling = (int)Num(metadata, "trade_filling_mode");
        // Bit 2 wins regardless of requireIoc. For filling 3 this returns 1, and for filling 1 it
        // returns 0 only when requireIoc is false.
        if ((filling & 2) != 0) return 1;
        if (requireIoc) return null;
        if ((filling & 1) != 0) return 0;
        // With neither bit set, the execution mode decides: 0, 1 or 3 gives 2; anything else, or a
        // missing field, gives null.
        return metadata.TryGetProperty("trade_exemode", out _) &&
               (int)Num(metadata, "trade_exemode") is 0 or 1 or 3
            ? 2
            : null;
    }

    /// <summary>
    /// Returns default for a non-positive account, a symbol other than the client's Symbol, or a
    /// symbol containing separator or whitespace characters. The other case of default is described
    /// below.
    /// </summary>
    internal async Task<Mt5AnalysisMarketStatus> ReadAnalysisMarketStatusAsync(
        long account, string symbol, TimeProvider clock, CancellationToken ct)
    {
        if (account <= 0 || symbol != Symbol ||
            symbol.IndexOfAny(new[] { ',', '=', ' ', '\r', '\n' }) >= 0)
            return default;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 8-second deadline covers both waiting for the market-probe semaphore and the read
        // itself.
        deadline.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            await _marketProbe.WaitAsync(deadline.Token).ConfigureAwait(false);
            try
            {
                // A null result from the read is also reported as default.
                return await TryReadMarketStatusAsync(
                    symbol, account, clock, deadline.Token).ConfigureAwait(false) ?? default;
            }
            finally
            {
                _marketProbe.Release();
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            // Market status is explanatory analysis context; a busy terminal or a
            // stalled query must never block the account/history/position turn.
            return default;
        }
    }

    /// <summary>
    /// Null until a setup check has derived the data directory.
    /// </summary>
    internal LocalMt5Target? FindStartupTerminal()
    {
        var directory = _setupDirectory;
        return directory is null ? null : LocalMt5Terminal.Find(_setupEndpoint, directory);
    }

    /// <summary>
    /// Clears all setup state for a new endpoint. With _setupEnabled false, ApplyTradingSetupAsync
    /// does nothing until the next check.
    /// </summary>
    private void ResetTradingSetup(string endpoint)
    {
        _setupEndpoint = endpoint;
        _setupEnabled = false;
        _setupDirectory = null;
        _setupProblem = null;
        _scriptNeedsRestart = false;
        _nativePermissionRejected = false;
        _setupTarget = null;
        TradingSetup = null;
    }

    /// <summary>
    /// The gate serializes checks. While _setupChecking is set, status application reports a check
    /// in progress, and a cancelled check leaves a problem message so trading stays blocked.
    /// </summary>
    public async Task<Mt5TradingSetupCheck> CheckTradingSetupAsync(CancellationToken ct)
    {
        await _setupCheckGate.WaitAsync(ct).ConfigureAwait(false);
        _setupChecking = true;
        try
        {
            return await CheckTradingSetupCoreAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            _setupProblem = "MT5 下单环境检查未完成，请重新检查";
            throw;
        }
        finally
        {
            _setupChecking = false;
            _setupCheckGate.Release();
        }
    }

    /// <summary>
    /// Check failures are stored in _setupProblem, not thrown. Cancellation is the only exception
    /// that escapes.
    /// </summary>
    private async Task<Mt5TradingSetupCheck> CheckTradingSetupCoreAsync(CancellationToken ct)
    {
        _setupEnabled = true;
        _setupProblem = null;
        _scriptNeedsRestart = false;
        _setupTarget = null;
        _setupDirectory = null;
        try
        {
            if (!LocalMt5Terminal.IsLocalEndpoint(_setupEndpoint))
                throw new InvalidOperationException("远程 MCP 无法在本机验证或修复终端配置，请在 MT5 所在电脑检查交易权限");
            using var workspace = JsonDocument.Parse(await _transport.CallToolAsync(
                "get_workspace_info", null, ct).ConfigureAwait(false));
            var mql5Folder = Str(workspace.RootElement.GetProperty("workspace"), "mql5_folder");
            // The folder must be a fully qualified, non-UNC path whose last segment is MQL5. For
            // C:\X\MQL5\ the data directory becomes C:\X.
            if (!Path.IsPathFullyQualified(mql5Folder) ||
                mql5Folder.StartsWith(@"\\", StringComparison.Ordinal) ||
                !Path.GetFileName(Path.TrimEndingDirectorySeparator(mql5Folder))
                    .Equals("MQL5", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("无法验证当前 MT5 数据目录，请检查 MCP 工作目录");
            _setupDirectory = Path.GetDirectoryName(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(mql5Folder)));
            _setupTarget = LocalMt5Terminal.Find(_setupEndpoint, _setupDirectory);
            // The tool list is fetched once and reused by later checks.
            var tools = _tools ??= await _transport.ListToolsAsync(ct).ConfigureAwait(false);
            var names = tools.GetProperty("tools").EnumerateArray()
                .Select(t => Str(t, "name")).ToHashSet(StringComparer.Ordinal);
            if (!names.Contains("trade_send_market_order"))
                throw new InvalidOperationException("当前 MT5 MCP 未提供市价下单工具，请更新 MT5 后重新检查");
            using var metadata = JsonDocument.Parse(await _transport.CallToolAsync(
                "get_marketwatch_symbols", new { symbol = Symbol }, ct).ConfigureAwait(false));
            var symbolInfo = metadata.RootElement.GetProperty("symbols").EnumerateArray()
                .FirstOrDefault(e => Str(e, "symbol") == Symbol);
            // A symbol missing from the market watch gives filling 0.
            var filling = symbolInfo.ValueKind == JsonValueKind.Object
                ? (int)Num(symbolInfo, "trade_filling_mode") : 0;
            var nativeMagic = tools.GetProperty("tools").EnumerateArray().Any(tool =>
                Str(tool, "name") == "trade_send_market_order" &&
                tool.TryGetProperty("inputSchema", out var schema) &&
                schema.TryGetProperty("properties", out var properties) &&
                properties.TryGetProperty("magic", out _));
            // The script route is used when the native order tool lacks a magic parameter, or when
            // the symbol sets bit 2 without bit 1. Filling 2 takes the script route; filling 3
            // stays native if magic is supported.
            if (!nativeMagic || (filling & 2) != 0 && (filling & 1) == 0)
            {
                // requireIoc mirrors nativeMagic, so when the native tool has magic the symbol
                // must offer bit 2 here.
                if (SelectScriptFilling(symbolInfo, nativeMagic) is null)
                    throw new InvalidOperationException("无法确认品种支持的兼容成交方式，请检查 MT5 品种信息");
                foreach (var required in new[] { "write_binary_file", "chart_add_script", "list_open_charts",
                             "list_available_mql5_programs", "get_time_information", "get_expert_journal" })
                {
                    if (!names.Contains(required))
                        throw new InvalidOperationException("当前 MT5 MCP 缺少兼容成交所需工具，请更新 MT5 后重新检查");
                }
                var path = await PrepareIocScriptAsync(ct).ConfigureAwait(false);
                using var programs = JsonDocument.Parse(await _transport.CallToolAsync(
                    "list_available_mql5_programs", new { type = "script" }, ct).ConfigureAwait(false));
                // If the installed path is missing from the terminal's script list, the terminal
                // has not loaded this revision yet. This is flagged for restart rather than
                // treated as a failure.
                _scriptNeedsRestart = !programs.RootElement.EnumerateObject()
                    .Where(p => p.Value.ValueKind == JsonValueKind.Array)
                    .SelectMany(p => p.Value.EnumerateArray())
                    .Any(row => Str(row, "path").Equals(path, StringComparison.OrdinalIgnoreCase));
                if (_scriptNeedsRestart)
                    WriteDiagnostic("MT5 下单环境检查：兼容脚本已安装，终端目录尚未加载此版本。");
                using var charts = JsonDocument.Parse(await _transport.CallToolAsync(
                    "list_open_charts", null, ct).ConfigureAwait(false));
                // The script route needs an open chart for the client's symbol.
                if (!charts.RootElement.GetProperty("charts").EnumerateArray()
                        .Any(row => Str(row, "symbol") == Symbol))
                    throw new InvalidOperationException($"请在 MT5 打开 {Symbol} 图表后重新检查，以执行兼容下单");
            }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Messages of the InvalidOperationException instances raised above are shown verbatim.
            // MCP tool errors and every other exception get a generic message.
            _setupProblem = ex is InvalidOperationException && ex is not McpToolException
                ? ex.Message
                : "无法完成 MT5 下单环境检查，请检查 MCP 工具与终端配置";
        }
        // Cleared here, before the status read, so that status does not report the check as still
        // running.
        _setupChecking = false;
        var status = await GetStatusAsync(ct).ConfigureAwait(false);
        return TradingSetup = new Mt5TradingSetupCheck(
            status.TradingAllowed,
            TradingSetup?.CanRepair ?? false,
            status.TradingAllowed
                ? "下单环境检查通过（实际成交仍取决于行情、保证金及券商规则）"
                : status.TradingBlockReason);
    }

    /// <summary>
    /// Mutates the given snapshot. It gathers every current issue, and repair is offered only when
    /// the terminal process is known and some repair condition holds.
    /// </summary>
    private async Task ApplyTradingSetupAsync(StatusSnapshot status, CancellationToken ct)
    {
        if (!_setupEnabled) return;
        var issues = new List<string>();
        if (_setupChecking) issues.Add("正在检查 MT5 下单环境，请稍候");
        if (!status.TradingAllowed) issues.Add(status.TradingBlockReason);
        if (_setupProblem is not null) issues.Add(_setupProblem);
        var configRepair = false;
        // Compared with false, so an unknown (null) permission does not trigger repair.
        var nativeConfigRepair = status.AlgorithmTradingAllowed == false || status.McpTradingAllowed == false;
        if (_setupDirectory is not null)
        {
            var configuration = await Mt5TradingConfiguration.ReadAsync(_setupDirectory, ct).ConfigureAwait(false);
            if (!configuration.IsReady) issues.Add(configuration.Message);
            configRepair = configuration.NeedsRepair;
        }
        if (_scriptNeedsRestart) issues.Add("MT5 下单环境暂未就绪，请稍后重新检查");
        if (_nativePermissionRejected) issues.Add("MT5 实际执行权限拒绝下单，需要修复配置并重启终端使权限生效");
        var repairNeeded = configRepair || nativeConfigRepair || _scriptNeedsRestart || _nativePermissionRejected;
        if (_setupTarget is null && repairNeeded)
            issues.Add("无法确认当前 MCP 对应的本机终端进程，请手动设置交易权限并重启当前 MT5 后重新连接");
        // The &= means setup state can only revoke trading permission, never grant it. Duplicate
        // messages are dropped before joining.
        status.TradingAllowed &= issues.Count == 0;
        status.TradingBlockReason = string.Join("；", issues.Distinct());
        TradingSetup = new Mt5TradingSetupCheck(
            status.TradingAllowed,
            _setupTarget is not null && repairNeeded,
            status.TradingAllowed ? "下单环境检查通过" : status.TradingBlockReason);
    }

    /// <summary>
    /// Repair needs a prior check that allowed it. It also requires the terminal found now to have
    /// the same process id and start time as at check time, and it runs the configuration repair
    /// while the terminal is stopped during the restart.
    /// </summary>
    internal async Task RepairTradingSetupAsync(CancellationToken ct)
    {
        if (_setupDirectory is null || TradingSetup?.CanRepair != true)
            throw new McpOperationRejectedException("无法自动修复当前 MT5，请按检查提示手动设置");
        var target = LocalMt5Terminal.Find(_setupEndpoint, _setupDirectory)
                     ?? throw new McpOperationRejectedException("无法确认当前 MCP 对应的 MT5 进程，未修改配置");
        if (_setupTarget is null || target.ProcessId != _setupTarget.ProcessId ||
            target.StartedAt != _setupTarget.StartedAt)
            throw new McpOperationRejectedException("MT5 进程已变化，请重新检查后修复");
        await LocalMt5Terminal.RestartAsync(
            target,
            token => LocalMt5Terminal.RepairStoppedTerminalAsync(target, token),
            ct).ConfigureAwait(false);
    }

    internal sealed partial record CalendarOrderResult
    {
        /// <summary>
        /// Copies each argument into its property; Reason defaults to null, and StopLoss and
        /// StopDistancePoints default to zero.
        /// </summary>
        public CalendarOrderResult(
            bool Ready, bool Attempted, int Retcode, long PositionId, double Point,
            double TickSize, int StopsLevel, string Message, string? Reason = null,
            double StopLoss = 0d, double StopDistancePoints = 0d)
        {
            this.Ready = Ready;
            this.Attempted = Attempted;
            this.Retcode = Retcode;
            this.PositionId = PositionId;
            this.Point = Point;
            this.TickSize = TickSize;
            this.StopsLevel = StopsLevel;
            this.Message = Message;
            this.Reason = Reason;
            this.StopLoss = StopLoss;
            this.StopDistancePoints = StopDistancePoints;
        }

        public bool Ready { get; init; }

        public bool Attempted { get; init; }

        public int Retcode { get; init; }

        public long PositionId { get; init; }
    }
}
