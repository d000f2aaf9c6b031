using AiTrader.Models;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;

namespace AiTrader.Services
{
    public sealed class SyncService : IDisposable
    {
        /// <summary>
        /// This value sets both the per-kind upload cap and the download page size. One upload
        /// request carries at most 10 runs, 10 trades and 10 closes, so 30 records. A download of
        /// 25 trades takes pages 1, 2 and 3.
        /// </summary>
        const int BatchLimit = 10;
        readonly SemaphoreSlim _gate = new(1, 1);
        readonly SyncApiClient _api;
        readonly AnalysisLogRepository _repo;
        readonly CancellationTokenSource _lifetime = new();

        public event Action<string>? Log;

        // Downloads can be triggered repeatedly. Track the running one
        // separately so repeated triggers collapse into one refresh instead
        // of dozens, and cancel it when the service is disposed.
        readonly object _downloadSync = new();
        Task? _downloadTask;

        public SyncService(SyncApiClient api, AnalysisLogRepository repo, StatusPoller poller, TradeFillDetector fillDetector)
            : this(api, repo)
        {
            // upload when a trade fills or no positions are open
            fillDetector.Filled += fill => _ = UploadPendingAsync();
            // This can fire on every snapshot while flat. The gate turns overlapping calls into
            // no-ops.
            poller.Updated += snap => { if (snap.Positions.Count == 0) _ = UploadPendingAsync(); };
        }

        /// <summary>
        /// This constructor wires no events, so uploads run only when called directly.
        /// </summary>
        internal SyncService(SyncApiClient api, AnalysisLogRepository repo)
        {
            _api = api;
            _repo = repo;
        }

        // one round: gather every not-yet-accepted record, send it in a single
        // request, and only then mark the returned guids accepted. If the
        // server is unreachable nothing is marked, so the same records go out
        // again next round.
        public async Task UploadPendingAsync(CancellationToken ct = default)
        {
            // A zero timeout makes this a try-enter rather than a wait. A trigger that arrives
            // while a round is running returns at once and is not queued. The running round keeps
            // re-gathering until the store is empty, so records written meanwhile still go out.
            if (!await _gate.WaitAsync(0, ct)) return;
            try
            {
                // Backlogs batch by BatchLimit, so a big or long-offline
                // backlog clears over successive batches instead of one giant
                // request.
                // Guids acknowledged this round are never re-uploaded: the
                // repository's "unuploaded" view can briefly keep returning
                // records whose ack already came back. Without this set the
                // same records would be sent again and stored twice.
                var acknowledged = new HashSet<string>(StringComparer.Ordinal);
                while (true)
                {
                    // Each kind is capped separately. A batch can hold 10 trades and no runs while
                    // older runs still wait.
                    var runs = _repo.UnuploadedRuns(BatchLimit);
                    var trades = _repo.UnuploadedTrades(BatchLimit);
                    var closes = _repo.UnuploadedCloses(BatchLimit);
                    if (runs.Count == 0 && trades.Count == 0 && closes.Count == 0) return;
                    if (acknowledged.Overlaps(runs.Select(r => r.ClientGuid)
                                                  .Concat(trades.Select(t => t.ClientGuid))
                                                  .Concat(closes.Select(c => c.ClientGuid))))
                    {
                        // The store hasn't caught up with the acks; sending
                        // this batch again would dupe it. Stop this round and
                        // let a later one re-gather.
                        return;
                    }

                    var batch = new SyncUploadRequest
                    {
                        Analyses = runs.Select(ToDto).ToList(),
                        Trades   = trades.Select(ToDto).ToList(),
                        Closes   = closes.Select(ToDto).ToList()
                    };

                    SyncUploadResponse? res = await _api.UploadAsync(batch, ct);
                    if (res is null) { Log?.Invoke("同步上传失败，稍后重试"); return; }

                    // Mark exactly what the server confirmed: by the guids it
                    // returns (stored now, or already on file from an earlier
                    // attempt). Anything absent from the reply stays
                    // unuploaded and goes out again next round.
                    var confirmedRuns   = res.AnalysisGuids.Intersect(runs.Select(r => r.ClientGuid)).ToArray();
                    var confirmedTrades = res.TradeGuids   .Intersect(trades.Select(t => t.ClientGuid)).ToArray();
                    var confirmedCloses = res.CloseGuids   .Intersect(closes.Select(c => c.ClientGuid)).ToArray();
                    // If the reply names none of the sent guids, the store is unchanged and the
                    // next gather would return the same batch. Returning here stops the loop from
                    // resending it endlessly within one round.
                    if (confirmedRuns.Length == 0 && confirmedTrades.Length == 0 && confirmedCloses.Length == 0) return;

                    // Every kind is marked by the guids the server confirmed.
                    _repo.MarkRunsUploaded(confirmedRuns);
                    _repo.MarkTradesUploaded(confirmedTrades);
                    _repo.MarkClosesUploaded(confirmedCloses);

                    acknowledged.UnionWith(confirmedRuns);
                    acknowledged.UnionWith(confirmedTrades);
                    acknowledged.UnionWith(confirmedCloses);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) { Log?.Invoke("同步上传异常: " + ex.Message); }
            finally { _gate.Release(); }
        }

        // Pull server-side rows for the logged-in user and merge them into the
        // local DB. Meant for a fresh install or a new device: the local
        // archive starts empty and the user's history comes down from the
        // server. Returns immediately; the work runs on a thread-pool thread
        // so callers on the UI thread don't block on network round-trips.
        //
        // Concurrent calls coalesce onto one in-flight download.
        public Task DownloadOnceAsync()
        {
            lock (_downloadSync)
            {
                // A running download is shared. A finished one, whether successful, failed or
                // cancelled, is replaced by a fresh run.
                if (_downloadTask is { IsCompleted: false })
                    return _downloadTask;
                // The lock covers only the check-and-assign, not the download itself. Dispose
                // cancels the lifetime token, which stops every download started here.
                return _downloadTask = Task.Run(() => DownloadCoreAsync(_lifetime.Token));
            }
        }

        async Task DownloadCoreAsync(CancellationToken ct)
        {
            try
            {
                var user = _api.Username;
                var closes = new List<CloseDto>();
                int page = 1;
                while (true)
                {
                    ct.ThrowIfCancellationRequested();
                    // Pages start at 1. A null reply aborts the whole download, so trades merged
                    // from earlier pages stay but no closes are merged.
                    var hist = await _api.HistoryAsync(null, page, BatchLimit, ct).ConfigureAwait(false);
                    if (hist is null) { Log?.Invoke("同步下载失败"); return; }

                    foreach (var a in hist.Analyses)
                    {
                        ct.ThrowIfCancellationRequested();
                        _repo.MergeRun(FromDto(a));
                        // Restore the model-input capture the server kept;
                        // without it this device has no inputs to replay or
                        // audit until it re-analyzes.
                        if (!string.IsNullOrWhiteSpace(a.MarketJson) && !string.IsNullOrWhiteSpace(a.PromptsJson))
                            new AnalysisInputRepository().MergeFromSync(a.ClientGuid, a.MarketJson, a.PromptsJson);
                        // Adopt every non-blank screenshot path, slot by slot.
                        if (a.ScreenshotPaths is { } shots)
                            for (int i = 0; i < shots.Count; i++)
                                if (!string.IsNullOrWhiteSpace(shots[i]))
                                    _repo.SaveImagePath(a.ClientGuid, i, shots[i]);
                    }
                    foreach (var t in hist.Trades)
                    {
                        ct.ThrowIfCancellationRequested();
                        _repo.MergeTrade(FromDto(t), user);
                    }
                    // Merging closes per page could store a close before its
                    // trade when the batch limits split the pair. Merge all
                    // closes only after every trade of the download exists
                    // locally, so MergeClose always finds its trade.
                    closes.AddRange(hist.Closes);

                    if (!hist.HasMore) break;
                    page++;
                }

                // Closes are merged only after the last page arrives. A failure or cancellation on
                // a later page means none of the collected closes are stored.
                foreach (var c in closes)
                {
                    ct.ThrowIfCancellationRequested();
                    _repo.MergeClose(FromDto(c), user);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
            catch (Exception ex) { Log?.Invoke("同步下载异常: " + ex.Message); }
        }

        AnalysisDto ToDto(AnalysisRun r)
        {
            // Attach the model-input capture when present.
            var inputs = new AnalysisInputRepository().ReadRaw(r.ClientGuid);
            return new AnalysisDto
            {
                ClientGuid = r.ClientGuid, Mt5Account = r.Mt5Account, Symbol = r.Symbol,
                CreatedAtUtc = r.StartedAt.ToUniversalTime(), AnalyzedAtLocal = r.StartedAt,
                Stage = r.Stage, Decision = r.AnalysisDecision, Confidence = r.AnalysisConfidence, SlPoints = r.AnalysisSlPoints,
                TpPoints = r.AnalysisTpPoints, MarketState = r.AnalysisMarketState, SupportLevels = r.SupportLevels,
                Reason = r.AnalysisReason, RiskVerdict = r.RiskVerdict, RiskLevel = r.RiskLevel, RiskReason = r.RiskReason,
                MonitorAction = r.MonitorAction, MonitorConfidence = r.MonitorConfidence, MonitorNewSlPoints = r.MonitorNewSlPoints, MonitorReason = r.MonitorReason,
                Error = r.ErrorMessage, PromptText = r.PromptText, ResultText = r.ResultText, ScreenshotPath = r.ScreenshotPath,
                ConversationId = r.ConversationId, TurnIndex = r.TurnIndex,
                // whole slot set (multi-frame analyses can hold several)
                ScreenshotPaths = _repo.LoadImagePaths(r.ClientGuid).ToList(),
                MarketJson = inputs?.MarketJson, PromptsJson = inputs?.PromptsJson
            };
        }

        static TradeDto ToDto(TradeRecord r) => new()
        {
            ClientGuid = r.ClientGuid, Mt5Account = r.Mt5Account, Symbol = r.Symbol, Ticket = r.Ticket, Side = r.Side,
            Volume = r.Volume, OpenPrice = r.OpenPrice, Sl = r.Sl, Tp = r.Tp, OpenedAtUtc = r.OpenedAtUtc,
            AnalysisGuid = r.AnalysisGuid, Comment = r.Comment, CopyLeaderCode = r.CopyLeaderCode
        };

        static CloseDto ToDto(CloseRecord r) => new()
        {
            ClientGuid = r.ClientGuid, Mt5Account = r.Mt5Account, Ticket = r.Ticket, TradeGuid = r.TradeGuid,
            CloseReason = r.CloseReason, ClosePrice = r.ClosePrice, RealizedProfit = r.RealizedProfit,
            ClosedAtUtc = r.ClosedAtUtc, ClosedVolume = r.ClosedVolume, Status = r.Status.ToString()
        };

        static AnalysisRun FromDto(AnalysisDto d) => new()
        {
            ClientGuid = d.ClientGuid, Symbol = d.Symbol, StartedAt = d.AnalyzedAtLocal,
            Mt5Account = d.Mt5Account, ModelName = "server", Stage = d.Stage,
            AnalysisDecision = d.Decision ?? "", AnalysisConfidence = d.Confidence ?? 0, AnalysisSlPoints = d.SlPoints ?? 0,
            AnalysisTpPoints = d.TpPoints ?? 0, AnalysisMarketState = d.MarketState ?? "", SupportLevels = d.SupportLevels,
            AnalysisReason = d.Reason ?? "", RiskVerdict = d.RiskVerdict, RiskLevel = d.RiskLevel, RiskReason = d.RiskReason,
            MonitorAction = d.MonitorAction, MonitorConfidence = d.MonitorConfidence, MonitorNewSlPoints = d.MonitorNewSlPoints, MonitorReason = d.MonitorReason,
            ErrorMessage = d.Error, PromptText = d.PromptText, ResultText = d.ResultText, ScreenshotPath = d.ScreenshotPath,
            ConversationId = d.ConversationId, TurnIndex = d.TurnIndex
        };

        static TradeRecord FromDto(TradeDto d) => new()
        {
            ClientGuid = d.ClientGuid, Mt5Account = d.Mt5Account, Symbol = d.Symbol, Ticket = d.Ticket, Side = d.Side,
            Volume = d.Volume, OpenPrice = d.OpenPrice, Sl = d.Sl, Tp = d.Tp, OpenedAtUtc = d.OpenedAtUtc,
            AnalysisGuid = d.AnalysisGuid, Comment = d.Comment, CopyLeaderCode = d.CopyLeaderCode
        };

        static CloseRecord FromDto(CloseDto d) => new()
        {
            ClientGuid = d.ClientGuid, Mt5Account = d.Mt5Account, Ticket = d.Ticket, TradeGuid = d.TradeGuid,
            CloseReason = d.CloseReason, ClosePrice = d.ClosePrice, RealizedProfit = d.RealizedProfit,
            ClosedAtUtc = d.ClosedAtUtc, ClosedVolume = d.ClosedVolume,
            Status = Enum.TryParse<CloseRecordStatus>(d.Status, true, out var s) ? s : CloseRecordStatus.Confirmed
        };

        public void Dispose()
        {
            // Cancel first so a running download stops before the client it uses is disposed.
            _lifetime.Cancel();
            _api.Dispose();
            _gate.Dispose();
        }
    }
}
