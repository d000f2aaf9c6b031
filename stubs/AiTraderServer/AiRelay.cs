// Stands in for the vendor server's AI relay (/api/ai/chat, /api/ai/chat/stream, /api/ai/chat/market;
// AuthApiClient) and the model behind it: a call is billed like the server bills it, then answered,
// without a model, in the shape its role asks for (TradeAnalysisAiClient, KLineLayoutService,
// AnalyzeViewModel, PromptGenerator), with values read from the bars the request carries or names.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using AiTrader.Models;
using AiTrader.Protocol;
using static AiTraderServer.AiTraderServerHost;

namespace AiTraderServer;

internal static class AiRelay
{
    private const string NoBalance = "余额不足，请先充值";
    private static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private sealed record ChatBody(string? Role, string? Kind, JsonArray? Messages, string? Note);
    private sealed record MarketBody(string? Role, JsonArray? Messages, AiMarketRequest? Market);
    private sealed record Market(string Symbol, int Digits, List<(string Timeframe, List<MarketCandleDto> Bars)> Frames);

    public static void Map(RouteGroupBuilder auth, ServerState s)
    {
        bool Charge(HttpContext c, string kind, string? note) { lock (s.Sync) return s.TryChargeAi(Me(c), kind, note); }

        auth.MapPost("/api/ai/chat", (ChatBody b, HttpContext c) => Charge(c, b.Kind ?? "", b.Note)
            ? Results.Json(new { content = Answer(s, b.Role, b.Kind, b.Note, b.Messages, null) })
            : Error(NoBalance, 402));
        // Server-sent events: {"delta": text} pieces, then [DONE].
        auth.MapPost("/api/ai/chat/stream", (ChatBody b, HttpContext c) =>
        {
            if (!Charge(c, b.Kind ?? "", b.Note)) return Error(NoBalance, 402);
            var text = Answer(s, b.Role, b.Kind, b.Note, b.Messages, null);
            return Results.Stream(async stream =>
            {
                await using var writer = new StreamWriter(stream);
                for (var i = 0; i < text.Length; i += 24)
                {
                    await writer.WriteAsync($"data: {JsonSerializer.Serialize(new { delta = text.Substring(i, Math.Min(24, text.Length - i)) })}\n\n");
                    await writer.FlushAsync();
                }
                await writer.WriteAsync("data: [DONE]\n\n");
            }, "text/event-stream");
        });
        // The stand-in supplies the bars itself and returns the snapshot it used.
        auth.MapPost("/api/ai/chat/market", (MarketBody b, HttpContext c) =>
        {
            if (b.Market is not { } m) return Error("缺少行情请求");
            var symbol = m.Symbol.StartsWith("XAUUSD", StringComparison.OrdinalIgnoreCase) ? "XAUUSD" : m.Symbol;
            if (MarketRoutes.Find(s, symbol) is not { } seed) return Error("服务器不提供该品种的行情", 404);
            if (m.RequireOpenMarket && MarketHours.IsClosed(MarketHours.Default, s.Clock.GetUtcNow()))
                return Error(AnalysisScheduleMessages.Closed, 409);
            AnalysisMarketSnapshot snapshot;
            try { snapshot = AnalysisMarketSnapshot.Create(MarketRoutes.Batch(seed, MarketRoutes.Cutoff(s)), m.Mt5Account, m.Symbol, m.Timeframes, s.Now); }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException) { return Error(ex.Message); }
            if (!Charge(c, "auto", null)) return Error(NoBalance, 402);
            var market = new Market(m.Symbol, snapshot.Digits, snapshot.Timeframes.Select(f => (f.Timeframe,
                f.Bars.Select(x => new MarketCandleDto(x.OpenTime, x.Open, x.High, x.Low, x.Close, x.TickVolume)).ToList())).ToList());
            return Results.Json(new AiMarketReply(Answer(s, b.Role, "auto", null, b.Messages, market), snapshot.ToJson()));
        });
    }

    private static string Answer(ServerState s, string? role, string? kind, string? note, JsonArray? messages, Market? market)
    {
        var all = (messages ?? []).OfType<JsonObject>().ToList();
        var lastUser = Text(all.LastOrDefault(m => (string?)m["role"] == "user"));
        var texts = string.Join("\n", all.Select(Text));
        market ??= ReadMarket(texts);
        if (kind == "prompt") return PromptSet(Text(all.FirstOrDefault(m => (string?)m["role"] == "system")));
        if (kind == "prompt-revision") return Revision(lastUser);
        if (note == "一键布局" || lastUser.Contains("```json", StringComparison.Ordinal))
            return Layout(market ?? Mentioned(s, texts));
        return role switch
        {
            "ai1" => Decision(market),
            "ai2" => Review(market, texts),
            "ai3" => Monitor(market, texts),
            _ => Talk(market ?? Mentioned(s, texts), all.LastOrDefault(m => (string?)m["role"] == "user"), lastUser),
        };
    }

    private static string Text(JsonObject? message) => message?["content"] switch
    {
        JsonValue v => (string?)v ?? "",
        JsonArray parts => string.Join("\n", parts.OfType<JsonObject>().Where(p => (string?)p["type"] == "text").Select(p => (string?)p["text"])),
        _ => "",
    };

    /// <summary>The market JSON the client puts on its own line (AnalysisMarketSnapshot.ToAiJson).</summary>
    private static Market? ReadMarket(string text)
    {
        foreach (var line in text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith('{') && l.Contains("\"timeframes\"")))
        {
            try
            {
                var node = JsonNode.Parse(line)!;
                var frames = node["timeframes"]!.AsArray().Select(f => ((string)f!["timeframe"]!, f["bars"]!.AsArray()
                    .Select(b => new MarketCandleDto((long)b![0]!, (double)b[1]!, (double)b[2]!, (double)b[3]!, (double)b[4]!, (long)b[5]!)).ToList()))
                    .Where(f => f.Item2.Count > 0).ToList();
                if (frames.Count > 0) return new((string?)node["symbol"] ?? "", (int?)node["digits"] ?? 2, frames);
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException or NullReferenceException or FormatException) { }
        }
        return null;
    }

    /// <summary>The stand-in's own bars of a symbol the request names, when it carries none.</summary>
    private static Market? Mentioned(ServerState s, string text) =>
        s.Seed.Symbols.FirstOrDefault(x => text.Contains(x.Symbol, StringComparison.OrdinalIgnoreCase)) is { } seed
            ? new(seed.Symbol, seed.Digits, MarketRoutes.Batch(seed, MarketRoutes.Cutoff(s)).Timeframes
                .Where(f => MarketTimeframes.All.Contains(f.Timeframe)).Select(f => (f.Timeframe, f.Bars.ToList())).ToList())
            : null;

    private static List<(string Timeframe, MarketRoutes.Reading Reading)> Readings(Market m) => m.Frames
        .OrderBy(f => MarketBarTimeframes.All.ToList().IndexOf(f.Timeframe)).Select(f => (f.Timeframe, MarketRoutes.Read(f.Bars))).ToList();

    private static string Describe(Market m, List<(string Timeframe, MarketRoutes.Reading Reading)> readings) =>
        string.Join("；", readings.Select(r => $"{r.Timeframe} {r.Reading.Direction}（收盘 {r.Reading.Last}，近20根均价 {Math.Round(r.Reading.Average, m.Digits)}）"));

    private static string Decision(Market? m)
    {
        if (m is null)
            return JsonSerializer.Serialize(new
            {
                decision = "hold", confidence = 50, market_state = "ranging", support_levels = "", stop_loss_points = 0, take_profit_points = 0,
                short_term_support = (double?)null, short_term_resistance = (double?)null, reason = "请求中没有 K 线数据，无法判断方向，观望。",
            }, Json);
        var readings = Readings(m);
        var (entry, trend) = (readings[0].Reading, readings[^1].Reading);
        var decision = entry.Direction == trend.Direction && entry.Direction != "HOLD" ? entry.Direction.ToLowerInvariant() : "hold";
        var point = Math.Pow(10, -m.Digits);
        int sl = (int)Math.Round(2 * entry.Atr / point), tp = (int)Math.Round(3 * entry.Atr / point);
        return JsonSerializer.Serialize(new
        {
            decision, confidence = decision == "hold" ? Math.Min(entry.Confidence, 55) : (entry.Confidence + trend.Confidence) / 2,
            market_state = trend.Strength >= 0.5 ? "trending_up" : trend.Strength <= -0.5 ? "trending_down"
                : trend.Resistance - trend.Support > 6 * trend.Atr ? "volatile" : "ranging",
            support_levels = $"支撑 {entry.Support}，阻力 {entry.Resistance}", stop_loss_points = sl, take_profit_points = tp,
            short_term_support = entry.Support, short_term_resistance = entry.Resistance,
            reason = Describe(m, readings) + (decision == "hold" ? "。大小周期方向不一致，观望。"
                : $"。大小周期同向，{decision.ToUpperInvariant()}，止损 {sl} 点、止盈 {tp} 点，参考支撑 {entry.Support}、阻力 {entry.Resistance}。"),
        }, Json);
    }

    private static JsonNode? JsonLine(string text, char start, string name) => text.Split('\n').Select(l => l.Trim())
        .Where(l => l.StartsWith(start) && l.Contains($"\"{name}\"")).Select(l =>
        {
            try { return JsonNode.Parse(l); } catch (JsonException) { return null; }
        }).FirstOrDefault(n => n is not null);

    private static string Review(Market? m, string texts)
    {
        var prior = JsonLine(texts, '{', "decision");
        var direction = ((string?)prior?["decision"])?.ToUpperInvariant() ?? "";
        var confidence = (int?)prior?["confidence"] ?? 0;
        var barDirection = m is null ? null : Readings(m)[0].Reading.Direction;
        var approve = direction is "BUY" or "SELL" && confidence >= 60 && (barDirection is null || barDirection == direction);
        var why = direction is not ("BUY" or "SELL") ? "AI-1 未给出交易方向" : confidence < 60 ? $"AI-1 信心 {confidence} 低于 60"
            : barDirection is not null && barDirection != direction ? $"K 线读数为 {barDirection}，与 AI-1 的 {direction} 不一致" : "";
        return JsonSerializer.Serialize(new
        {
            verdict = approve ? "APPROVE" : "REJECT", risk_level = approve ? confidence >= 80 ? "low" : "medium" : "high",
            approve_reasons = approve ? $"AI-1 {direction} 信心 {confidence}" + (barDirection is null ? "" : "，与 K 线读数一致") : "",
            reject_reasons = why, reason = approve ? $"同意 {direction}，信心 {confidence}。" : $"否决：{why}。", confidence,
        }, Json);
    }

    private static string Monitor(Market? m, string texts)
    {
        var position = (JsonLine(texts, '[', "type") as JsonArray)?.FirstOrDefault();
        if (position is null || m is null)
            return JsonSerializer.Serialize(new { action = "HOLD", confidence = 50, new_sl_points = (int?)null,
                reason = position is null ? "请求中没有持仓，保持不动。" : "请求中没有 K 线数据，保持不动。" }, Json);
        var r = Readings(m)[0].Reading;
        var side = ((string?)position["type"] ?? "").Contains("SELL", StringComparison.OrdinalIgnoreCase) ? "SELL" : "BUY";
        var run = (r.Last - ((double?)position["priceOpen"] ?? r.Last)) * (side == "BUY" ? 1 : -1);
        var action = r.Direction != "HOLD" && r.Direction != side ? "CLOSE" : r.Direction == side && run > 2 * r.Atr ? "TIGHTEN" : "HOLD";
        return JsonSerializer.Serialize(new
        {
            action, confidence = r.Confidence,
            new_sl_points = action == "TIGHTEN" ? (int?)Math.Round(r.Atr / Math.Pow(10, -m.Digits)) : null,
            reason = $"{side} 持仓浮动 {Math.Round(run, m.Digits)}，K 线读数 {r.Direction}（收盘 {r.Last}），" + action switch
            {
                "CLOSE" => "方向已反转，平仓。", "TIGHTEN" => "顺势且已走出两倍平均波幅，收紧止损。", _ => "暂无反转信号，持有。",
            },
        }, Json);
    }

    private static string Layout(Market? m)
    {
        if (m is null) return "请求中既没有可读的 K 线数据，也没有可识别的品种，无法给出挂单方案。\n```json\n[]\n```";
        var readings = Readings(m);
        var r = readings[0].Reading;
        var text = $"{m.Symbol}：{Describe(m, readings)}。";
        if (r.Direction == "HOLD") return text + "短线没有方向，不挂单。\n```json\n[]\n```";
        var sign = r.Direction == "BUY" ? 1 : -1;
        double Round(double v) => Math.Round(v, m.Digits);
        double entry = Round(r.Last - sign * 0.5 * r.Atr), sl = Round(entry - sign * 2 * r.Atr), tp = Round(entry + sign * 3 * r.Atr);
        var reason = $"{readings[0].Timeframe} 收盘偏离均价 {Math.Round(r.Strength, 2)} 倍平均波幅，回撤半个波幅挂{(sign > 0 ? "多" : "空")}";
        return text + $"在 {entry} 挂 {r.Direction}，止损 {sl}（两倍平均波幅），止盈 {tp}（三倍）；主要风险是价格直接反向突破 {(sign > 0 ? r.Support : r.Resistance)}。\n"
            + "```json\n" + JsonSerializer.Serialize(new[] { new { direction = r.Direction, entry, sl, tp, reason } }, Json) + "\n```";
    }

    private static string Talk(Market? m, JsonObject? user, string text)
    {
        var images = (user?["content"] as JsonArray)?.OfType<JsonObject>().Count(p => (string?)p["type"] == "image_url") ?? 0;
        var head = $"收到 {images} 张图片和 {text.Length} 字的说明。";
        if (m is null) return head + "请求里没有可读的 K 线数据，也没有可识别的品种；这个替身不看图，只依据数据作答。";
        var readings = Readings(m);
        return head + $"\n{m.Symbol} 各周期读数：{Describe(m, readings)}。\n"
            + $"短线支撑 {readings[0].Reading.Support}，阻力 {readings[0].Reading.Resistance}；"
            + (readings[0].Reading.Direction == readings[^1].Reading.Direction && readings[0].Reading.Direction != "HOLD"
                ? $"大小周期同向 {readings[0].Reading.Direction}。" : "大小周期方向不一致，建议观望。");
    }

    private static string PromptSet(string settings)
    {
        var frames = string.Join("、", MarketTimeframes.All.Where(tf => settings.Contains(tf)).DefaultIfEmpty("H1"));
        var basis = settings.Length > 160 ? settings[..160] + "…" : settings;
        return $"【AI分析提示词】\n你是交易分析师。按 {frames} 自上而下读 K 线：大周期定方向，小周期找入场；各周期同向时给出 BUY 或 SELL，否则 HOLD。\n依据的设置：{basis}\n\n"
            + $"【AI风控提示词】\n你是风控审核员。审核分析师的决策：止损须在最近的支撑或阻力之外，盈亏比不低于 1.5，{frames} 中任一周期反向即否决。\n\n"
            + $"【AI持仓监控提示词】\n你是持仓监控员。按 {frames} 的 K 线看持仓：趋势反转时平仓，顺势走出两倍平均波幅后收紧止损，否则持有。";
    }

    private static string Revision(string text)
    {
        const string requestMark = "补充要求：\n", contentMark = "\n\n当前提示词正文：\n";
        var at = text.IndexOf(contentMark, StringComparison.Ordinal);
        var request = (at < 0 ? text : text[..at]).Replace(requestMark, "").Trim();
        var content = at < 0 ? "" : text[(at + contentMark.Length)..].TrimEnd();
        return JsonSerializer.Serialize(new
        {
            content = (content.Length > 0 ? content + "\n" : "") + request,
            summary = "在正文末尾加入补充要求：" + (request.Length > 60 ? request[..60] + "…" : request),
        }, Json);
    }
}
