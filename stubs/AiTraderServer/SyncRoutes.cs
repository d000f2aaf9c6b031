// Stands in for the vendor server's sync API (/api/sync/*, SyncApiClient in ServerClients.cs):
// uploads are kept per user, history and screenshot reads return them, DELETE removes an analysis.
using System.Text.Json.Nodes;
using AiTrader.Protocol;
using static AiTraderServer.AiTraderServerHost;

namespace AiTraderServer;

internal static class SyncRoutes
{
    public static void Map(RouteGroupBuilder auth, ServerState s)
    {
        auth.MapPost("/api/sync/upload", (JsonObject body, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                return Results.Json(new
                {
                    analysisGuids = Store(me.Analyses, body["analyses"]),
                    tradeGuids = Store(me.Trades, body["trades"]),
                    closeGuids = Store(me.Closes, body["closes"]),
                });
            }
            List<string> Store(Dictionary<string, (JsonObject, DateTime)> into, JsonNode? items)
            {
                var accepted = new List<string>();
                foreach (var item in items?.AsArray().OfType<JsonObject>() ?? [])
                {
                    if ((string?)item["clientGuid"] is not { Length: > 0 } guid) continue;
                    into[guid] = (item.DeepClone().AsObject(), s.Now);
                    accepted.Add(guid);
                }
                return accepted;
            }
        });
        auth.MapGet("/api/sync/history", (HttpContext c, int page, int pageSize, DateTime? since) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                var size = Math.Clamp(pageSize, 1, 500);
                var skip = (Math.Max(page, 1) - 1) * size;
                var more = false;
                JsonNode?[] Page(Dictionary<string, (JsonObject Item, DateTime At)> items)
                {
                    var all = items.Values.Where(v => since is null || v.At > since.Value.ToUniversalTime()).OrderBy(v => v.At).ToList();
                    more |= all.Count > skip + size;
                    return all.Skip(skip).Take(size).Select(v => v.Item.DeepClone()).ToArray();
                }
                return Results.Json(new { analyses = Page(me.Analyses), trades = Page(me.Trades), closes = Page(me.Closes), hasMore = more });
            }
        });
        auth.MapPost("/api/sync/screenshot", async (HttpRequest request, HttpContext c) =>
        {
            var form = await request.ReadFormAsync();
            var guid = form["clientGuid"].ToString();
            if (guid.Length == 0 || form.Files["file"] is not { Length: > 0 } file || !int.TryParse(form["index"], out var index))
                return Error("缺少 clientGuid、index 或图片");
            using var bytes = new MemoryStream();
            await file.CopyToAsync(bytes);
            var path = $"screenshots/{guid}_{index}.png";
            lock (s.Sync)
            {
                var me = Me(c);
                me.Screenshots[(guid, index)] = bytes.ToArray();
                if (me.Analyses.TryGetValue(guid, out var analysis))
                {
                    analysis.Item["screenshotPath"] ??= path;
                    var paths = analysis.Item["screenshotPaths"] as JsonArray ?? (JsonArray)(analysis.Item["screenshotPaths"] = new JsonArray());
                    if (paths.All(p => (string?)p != path)) paths.Add(path);
                }
            }
            return Results.Json(new { screenshotPath = path });
        });
        auth.MapGet("/api/sync/screenshot/{guid}/{index:int}", (string guid, int index, HttpContext c) =>
        {
            lock (s.Sync)
                return Me(c).Screenshots.TryGetValue((guid, index), out var png) ? Results.File(png, "image/png") : Error("截图不存在", 404);
        });
        auth.MapDelete("/api/sync/analysis/{guid}", (string guid, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                // Deleting is idempotent: once it answers, this user has no record under the guid.
                me.Analyses.Remove(guid);
                foreach (var key in me.Screenshots.Keys.Where(k => k.Guid == guid).ToList()) me.Screenshots.Remove(key);
                return Results.Json(new { ok = true });
            }
        });

        auth.MapPost("/api/sync/mt5-account-balance", (Mt5AccountBalanceSnapshot snapshot, HttpContext c) =>
        {
            lock (s.Sync) s.Account(Me(c), snapshot.Mt5Account).Balance = snapshot;
            return Results.Json(new { ok = true });
        });
        auth.MapPost("/api/sync/mt5-account-profile", (Mt5AccountProfileSnapshot snapshot, HttpContext c) =>
        {
            lock (s.Sync) s.Account(Me(c), snapshot.Mt5Account).Profile = snapshot;
            return Results.Json(new { ok = true });
        });
        auth.MapPost("/api/sync/mt5-statistics", (Mt5StatisticsBatch batch, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var account = s.Account(Me(c), batch.Mt5Account);
                // Cash events accumulate by deal id; origins and balance history are the latest sent.
                var events = (account.Statistics?.CashEvents ?? []).Concat(batch.CashEvents ?? [])
                    .GroupBy(e => e.DealId).Select(g => g.Last()).OrderBy(e => e.BrokerTime).ToList();
                account.Statistics = batch with { CashEvents = events };
            }
            return Results.Json(new { ok = true });
        });
        auth.MapPost("/api/sync/mt5-history", (Mt5HistoryUploadRequest body, HttpContext c) =>
        {
            lock (s.Sync)
            {
                var me = Me(c);
                var results = (body.Trades ?? []).Select(trade =>
                {
                    if (trade.PositionId <= 0 || trade.Mt5Account <= 0)
                        return new Mt5HistoryUploadResult(trade.PositionId, null, "", "缺少账号或持仓编号");
                    s.Account(me, trade.Mt5Account).History[trade.PositionId] = trade;
                    return new Mt5HistoryUploadResult(trade.PositionId,
                        trade.TradeGuid ?? Mt5HistoryIdentity.Trade(me.Name, trade.Mt5Account, trade.PositionId),
                        Mt5HistoryIdentity.Close(me.Name, trade.Mt5Account, trade.PositionId), null, trade);
                }).ToList();
                return Results.Json(new Mt5HistoryUploadResponse(results));
            }
        });
    }
}
