/*
 * Builds OpenAI-style chat message arrays and sends them through the injected relay for three
 * analysis roles and for prompt generation, prompt revision and multi-turn chat. Messages hold
 * system, user and assistant entries, and images go in as PNG data URIs. The three analysis steps
 * share CallAnalysisAsync. In local mode it prepends the market JSON to the last user message.
 * Otherwise it lets the relay attach market data, then replaces input.Market with the snapshot the
 * server reports. Replies have any code fence stripped before JSON parsing, and generated or
 * revised prompt text passes through BarDataPromptConverter before it is returned.
 */
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;
using AiTrader.Models;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// The three fields are set once in the constructor and shared by every instance call, while the
/// message builders are static and need no instance.
/// </summary>
public sealed class TradeAnalysisAiClient
{
    /// <summary>AI 下达的止损/止盈距离不得少于此点数。</summary>
    private const int MinimumAiStopDistancePoints = 500;

    private readonly PromptStore _prompts;
    private readonly IAiChatRelay _relay;
    private readonly AppSettings _settings;

    /// <summary>本地行情模式下，本轮行情 JSON 插入最后一条用户消息之前。</summary>
    internal const string MarketPrefix = "本轮实际使用的多周期行情 K 线数据：\n";

    /// <summary>AI 连接层日志（自包含一节），用于写入分析日志文件。</summary>
    public event Action<string>? Log;

    public TradeAnalysisAiClient(PromptStore prompts, IAiChatRelay relay, AppSettings settings)
    {
        _prompts = prompts;
        _relay = relay;
        _settings = settings;
    }

    /// <summary>构造 OpenAI 兼容消息列表（供内置客户端 / 多模态回退）：
    /// system 为分析提示词、user 为指标/截图快照。</summary>
    public static object[] BuildMessages(string system, string userText, string? imageDataUri)
    {
        // With an image, the user content becomes an array with the image part first and the text
        // part second; without one it stays a plain string.
        var userContent = imageDataUri != null
            ? (object)new object[]
            {
                new { type = "image_url", image_url = new { url = imageDataUri } },
                new { type = "text", text = userText },
            }
            : userText;
        return
        [
            new { role = "system", content = system },
            new { role = "user", content = userContent },
        ];
    }

    /// <summary>对话继续：由各轮「用户提示词/截图 + 助手结果」构造消息列表（供 MCP 的 COT 对话）。</summary>
    public static object[] BuildConversationMessages(string system,
        IReadOnlyList<ConversationTurn> priorTurns, string newPrompt, IReadOnlyList<BitmapSource> newImages)
    {
        var list = new List<object> { new { role = "system", content = system } };
        // Each turn is deconstructed positionally as (Prompt, Result, Images), so a turn's images
        // return with its user message and its result becomes the following assistant message.
        foreach (var (prompt, content, images) in priorTurns)
        {
            list.Add(new { role = "user", content = UserContent(prompt, images) });
            list.Add(new { role = "assistant", content });
        }
        list.Add(new { role = "user", content = UserContent(newPrompt, newImages) });
        return list.ToArray();
    }

    private static object UserContent(string text, IReadOnlyList<BitmapSource> images)
    {
        // A null or empty list keeps the content a plain string; two images give [image, image,
        // text].
        if (images == null || images.Count == 0) return text;
        var items = new List<object>(images.Count + 1);
        foreach (var img in images)
            items.Add(new { type = "image_url", image_url = new { url = ToDataUri(img) } });
        items.Add(new { type = "text", text });
        return items.ToArray();
    }

    /// <summary>构造继续消息列表：在原基础上追加上一轮 AI 回复与追加请求（多轮，避免重图落回纯文本）。</summary>
    public static object[] BuildContinueMessages(string system, string userText, string? imageDataUri,
        string priorAssistant, string followUpText)
    {
        var userContent = imageDataUri != null
            ? (object)new object[]
            {
                new { type = "image_url", image_url = new { url = imageDataUri } },
                new { type = "text", text = userText },
            }
            : userText;
        return
        [
            new { role = "system", content = system },
            new { role = "user", content = userContent },
            new { role = "assistant", content = priorAssistant },
            new { role = "user", content = followUpText },
        ];
    }

    private static string ToDataUri(BitmapSource img)
        => "data:image/png;base64," + Convert.ToBase64String(ImageStitcher.ToPngBytes(img));

    /// <summary>顺序数周期提示文本（AI 据此识别各图的 K线周期，支持 1 张或多张）。</summary>
    public static string DescribeFrames(string? orderedCsv)
    {
        // Example: " M5, H1 ,," splits into M5 and H1 and yields the multi-frame sentence joined
        // with 、; null or blank input yields the generic sentence.
        var frames = (orderedCsv ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (frames.Length == 0) return "附图为 K线截图。";
        if (frames.Length == 1) return $"附图为 {frames[0]} K线截图。";
        return $"附图自上而下依次为 {string.Join("、", frames)} K线截图。";
    }

    /// <summary>第1步 AI-1 决策分析：返回方向、信心、止损/止盈距离、市场状态（不可作为真实交易参数）。</summary>
    public async Task<AiDecision> AnalyzeAsync(AnalysisInput input,
        CancellationToken ct, IReadOnlyList<Models.PositionInfo>? positions = null, Models.Quote? quote = null)
    {
        // The user text carries only the reply contract and no image, because CallAnalysisAsync
        // adds the market data afterwards and its local path expects string user content.
        var messages = BuildMessages(input.Prompts.Analysis,
            """

            short_term_support 和 short_term_resistance 必须从本轮多周期K线中选择离当前价格最近的单一价位；无法可靠判断时返回null；禁止数组、区间或数字字符串。
            请严格返回如下 JSON（不要代码块围栏）：{"decision":"buy|sell|hold","confidence":0-100,"market_state":"trending_up|trending_down|ranging|volatile","support_levels":"关键支撑位和阻力位，如1234","stop_loss_points":正整数,"take_profit_points":正整数,"short_term_support":最接近当前价格的短期支撑位数字或null,"short_term_resistance":最接近当前价格的短期阻力位数字或null,"reason":"180字的中文说明，需包含各周期信号、支撑阻力位分析、入场理由"}
            """,
            null);
        var raw = await CallAnalysisAsync("ai1", input, messages, ct).ConfigureAwait(false);
        var decision = Deserialize<AiDecision>(raw, ReadAnalysisDecision);
        // Next's upper bound is exclusive, so a hold decision always gets a confidence from 46 to
        // 59, replacing whatever value the model sent.
        if (decision.Decision == TradeDecision.Hold)
        {
            decision.Confidence = Random.Shared.Next(46, 60);
        }
        decision.AnalyzedAt = DateTime.Now;
        return decision;
    }

    /// <summary>第2步 AI-2 第二道关：对决策进行风控二次审核，可否决（不可作为真实交易参数）。</summary>
    public async Task<RiskReview> ReviewAsync(AnalysisInput input,
        AiDecision prior, CancellationToken ct, IReadOnlyList<Models.PositionInfo>? positions = null, Models.Quote? quote = null)
    {
        // The earlier decision is serialized as a whole, and the K-line data is not repeated here;
        // CallAnalysisAsync supplies it again from input.Market, which the AI-1 call may already
        // have replaced.
        var userText =
            "AI-1 分析结果：\n"
            + JsonSerializer.Serialize(prior)
            + "\n请基于同一份 K 线数据审核上述决策。"
            + "\n\n"
            + """

            请严格返回如下 JSON（不要代码块围栏）：{"verdict":"APPROVE|REJECT","risk_level":"low|medium|high","approve_reasons":"...","reject_reasons":"...","reason":"最终判断说明，不超过150字"}
            """;
        var messages = BuildMessages(input.Prompts.Risk, userText, null);
        var raw = await CallAnalysisAsync("ai2", input, messages, ct).ConfigureAwait(false);
        var review = Deserialize<RiskReview>(raw);
        review.ReviewedAt = DateTime.Now;
        return review;
    }

    /// <summary>第3步 AI-3 持仓管理（按需）：基于 K 线对现有持仓给出 HOLD/TIGHTEN/CLOSE（不直接执行）。</summary>
    public async Task<MonitorAction> MonitorAsync(AnalysisInput input,
        PositionInfo pos, CancellationToken ct, Models.Quote? quote = null)
    {
        // The quote is passed as null, so the suffix holds only the position list and the digits
        // argument has no effect.
        var suffix = BuildPositionSuffix([pos], null, input.Market.Digits);
        var userText = suffix + "\n请基于上述 K 线数据给出持仓管理建议。"
            + "\n\n"
            + """
            请严格返回如下 JSON（不要代码块围栏）：{"action":"HOLD|TIGHTEN|CLOSE","confidence":0-100,"new_sl_points":整数或null,"reason":"不超过150字的中文说明"}
            """;
        var messages = BuildMessages(input.Prompts.Monitor, userText, null);
        var raw = await CallAnalysisAsync("ai3", input, messages, ct).ConfigureAwait(false);
        var action = Deserialize<MonitorAction>(raw);
        action.AnalyzedAt = DateTime.Now;
        return action;
    }

    private async Task<string> CallAnalysisAsync(string role, AnalysisInput input, object[] messages, CancellationToken ct)
    {
        var market = input.Market;
        try
        {
            // For the "mcp-local" source the market JSON is inserted client-side and the market
            // check below is skipped; every other source goes through the server-side market
            // request.
            if (market.SourceId == "mcp-local")
            {
                var localMessages = WithLocalMarket(messages, market.ToAiJson());
                // RequireAnalysisSchedule selects the scheduled chat, which also receives the
                // symbol, instead of the automatic one.
                return input.RequireAnalysisSchedule
                    ? await _relay.ChatScheduledAsync(role, localMessages, input.RunClientGuid, market.Symbol, ct).ConfigureAwait(false)
                    : await _relay.ChatAutomaticAsync(role, localMessages, input.RunClientGuid, ct).ConfigureAwait(false);
            }
            // The whole prompt set is serialized into the request along with the configured
            // timeframes, account and run id, so the server can rebuild the same analysis context.
            var request = new AiMarketRequest(input.RunClientGuid, market.Symbol, input.Prompts.Timeframes,
                market.Mt5Account, null, JsonSerializer.Serialize(input.Prompts), DateTimeOffset.Now,
                input.RequireAnalysisSchedule);
            var reply = await _relay.ChatWithMarketAsync(role, messages, request, ct).ConfigureAwait(false);
            // A reply without market JSON is rejected. input.Market is replaced only after the
            // symbol (ordinal comparison) and account both match, so the AI-2 and AI-3 calls using
            // the same input see the server's snapshot.
            if (string.IsNullOrWhiteSpace(reply.MarketJson))
            {
                throw new InvalidOperationException("服务器未返回本轮实际使用的 K 线数据");
            }
            var returned = AnalysisMarketSnapshot.FromJson(reply.MarketJson);
            if (!string.Equals(returned.Symbol, market.Symbol, StringComparison.Ordinal)
                || returned.Mt5Account != market.Mt5Account)
            {
                throw new InvalidOperationException("服务器返回的行情身份与本轮分析不匹配");
            }
            input.Market = returned;
            return reply.Content;
        }
        catch
        {
            throw;
        }
    }

    private static object[] WithLocalMarket(object[] messages, string marketJson)
    {
        // Clone copies only the array, so the caller's message array is left untouched and only
        // the chosen slot in the copy is replaced by a new node.
        var copy = (object[])messages.Clone();
        // Scanning backwards puts the prefix on the last user message. That message is rebuilt as
        // a JsonNode because anonymous objects are read-only, and its content must be a string for
        // GetValue<string>.
        for (var index = copy.Length - 1; index >= 0; index--)
        {
            var node = JsonSerializer.SerializeToNode(copy[index])!;
            if (node?["role"]?.GetValue<string>() != "user") continue;
            node["content"] = $"{MarketPrefix}{marketJson}\n{node["content"]?.GetValue<string>()}";
            copy[index] = node;
            return copy;
        }
        // Reached only when no entry has role "user".
        throw new InvalidOperationException("分析请求缺少用户消息");
    }

    /// <summary>生成提示词模式：返回原始文本（不做 JSON 解析）。
    /// 支持可选的图片（用于让克隆提示词读取现有提示词截图）。</summary>
    public async Task<string> GenerateRawAsync(string systemPrompt, BitmapSource? image,
        string userText, string role, string kind, CancellationToken ct)
    {
        // The raw reply is returned as the relay gives it, without trimming or fence stripping.
        var messages = BuildMessages(systemPrompt, userText,
            image == null ? null : ToDataUri(image));
        return await _relay.ChatAsync(role, kind, messages, null, null, ct).ConfigureAwait(false);
    }

    /// <summary>生成提示词模式流式：逐 token 回调 onDelta（含思考，用于在指定框展示）；完成返回全文。
    /// note 为列表快照备注（AI 光流面板展示用，如克隆分析师状态文案）。</summary>
    public async Task<string> GenerateRawStreamAsync(string systemPrompt, BitmapSource? image,
        string userText, string role, string kind, Action<string> onDelta, CancellationToken ct,
        string? note = null)
    {
        var messages = BuildMessages(systemPrompt, userText,
            image == null ? null : ToDataUri(image));
        return await _relay.ChatStreamAsync(role, kind, messages, null, note, onDelta, ct).ConfigureAwait(false);
    }

    /// <summary>一次请求生成完整提示词集合：以 JSON 结构化格式返回。</summary>
    public async Task<IReadOnlyDictionary<string, string>> GeneratePromptSetStreamAsync(string systemPrompt, Action<string> onDelta, CancellationToken ct)
    {
        const string userText = "请根据以上设置参数完整生成分析、风控和持仓监控三段提示词。";
        var raw = await GenerateRawStreamAsync(systemPrompt, null, userText, "ai1",
            "prompt", onDelta, ct, note: "克隆分析师").ConfigureAwait(false);
        // Completeness is checked before the sections are read, so a partial stream raises instead
        // of returning fewer sections.
        if (!PromptGenerationResult.IsComplete(raw))
        {
            throw new InvalidOperationException("未收到完整的三段提示词，请重新生成");
        }
        return PromptGenerationResult.ReadSections(raw)
            .ToDictionary(section => section.Key, section => BarDataPromptConverter.Convert(section.Value));
    }

    /// <summary>提示词编辑：在完整对话历史上下文中让 AI 修改指定段的提示词。
    /// 行情数据、指标等仅出现一次（来自历史对话首条用户消息），不重复发送。
    /// onProgress 逐次接收累计解析的 <see cref="PromptRevisionResult"/>（含流式增量）。</summary>
    public async Task<PromptRevisionResult> RevisePromptStreamAsync(string systemPrompt,
        IReadOnlyList<ConversationTurn> priorTurns, string currentContent, string request,
        Action<PromptRevisionResult> onProgress, CancellationToken ct)
    {
        var editSystem =
            "你是专业的交易提示词编辑器。以下是生成当前提示词时的背景要求：\n" + systemPrompt +
            "\n\n本轮任务是编辑现有提示词，而非重新生成整套提示词。只返回一个 JSON 对象，"
            + "包含两个字符串字段：先输出 content（修改后的完整提示词正文，不含修改说明），"
            + "再输出 summary（中文简要修改说明，1～3 句话，不重复正文）。"
            + "以本轮提供的当前正文为准（可能包含用户手工修改），仅修改本段并保留无关内容。";
        var userText =
            "补充要求：\n" + request + "\n\n当前提示词正文：\n" + currentContent;
        var messages = BuildConversationMessages(editSystem, priorTurns, userText,
            Array.Empty<BitmapSource>());
        // Each delta is appended and the whole accumulated text is re-parsed. Every progress
        // callback therefore gets a cumulative result, with content stripped for display by
        // StripForDisplay.
        var buffer = new StringBuilder();
        // The "json_object" argument asks the relay for a JSON-object reply, and "提示词修改" is the
        // note shown for this request.
        var full = await _relay.ChatStreamAsync("ai1", "prompt-revision", messages,
            "json_object", "提示词修改",
            delta =>
            {
                buffer.Append(delta);
                var parsed = PromptRevisionResult.ReadProgress(buffer.ToString());
                onProgress(parsed with
                {
                    Content = AnalysisInputContractText.StripForDisplay(parsed.Content),
                });
            }, ct).ConfigureAwait(false);

        // Only the final full text decides success; a failed parse throws so the caller keeps the
        // current prompt.
        if (!PromptRevisionResult.TryParse(full, out var revision))
        {
            throw new InvalidOperationException("AI 未返回完整的修改说明与提示词正文，已保留原文");
        }

        return revision with { Content = BarDataPromptConverter.Convert(revision.Content) };
    }

    /// <summary>多轮对话继续：在对话历史上下文中提交当前输入，流式返回完整回复。</summary>
    public async Task<string> ContinueConversationStreamAsync(string systemPrompt,
        IReadOnlyList<ConversationTurn> priorTurns, string newPrompt, IReadOnlyList<BitmapSource> newImages,
        string role, string kind,
        Action<string> onDelta, CancellationToken ct, string? note = null)
    {
        var messages = BuildConversationMessages(systemPrompt, priorTurns, newPrompt, newImages);
        return await _relay.ChatStreamAsync(role, kind, messages, null, note, onDelta, ct).ConfigureAwait(false);
    }

    public async Task<string> ContinueRawAsync(string systemPrompt, BitmapSource? image,
        string userText, string priorAssistant, string followUpText, string role, string kind,
        CancellationToken ct, string? note = null)
    {
        var messages = BuildContinueMessages(systemPrompt, userText,
            image == null ? null : ToDataUri(image), priorAssistant, followUpText);
        // The reply is trimmed before StripCodeFence because the fence check looks at the very
        // start of the string.
        var raw = (await _relay.ChatAsync(role, kind, messages, null, note, ct).ConfigureAwait(false)).Trim();
        return StripCodeFence(raw);
    }


    // ---------- helpers ----------

    private static string BuildPositionSuffix(IReadOnlyList<PositionInfo>? positions, Models.Quote? quote = null, int digits = 2)
    {
        // Each block is appended only when its input is non-null. The quote uses invariant culture
        // with digits decimals, so a bid of 1234.5 with digits 2 prints "1234.50".
        var suffix = string.Empty;
        if (positions != null)
        {
            suffix += $"\n\n当前持仓（共 {positions.Count} 笔）：\n" + JsonSerializer.Serialize(positions);
        }
        if (quote != null)
        {
            suffix += $"\n\n当前报价：\n"
                      + $"  买价(Bid): {quote.Bid.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture)}\n"
                      + $"  卖价(Ask): {quote.Ask.ToString($"F{digits}", System.Globalization.CultureInfo.InvariantCulture)}";
        }
        return suffix;
    }

    /// <summary>解析交易决策，并强制止损/止盈距离不得少于最小限制。</summary>
    private static AiDecision? ReadAnalysisDecision(string json)
    {
        // The JSON is parsed once as a document to test which keys exist, because a missing key
        // and an explicit 0 both deserialize to 0; only keys that are present are raised to the
        // floor.
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var decision = JsonSerializer.Deserialize<AiDecision>(root);
        if (decision == null) return null;
        if (root.TryGetProperty("stop_loss_points", out _))
        {
            decision.StopLossPoints = Math.Max(MinimumAiStopDistancePoints, decision.StopLossPoints);
        }
        if (root.TryGetProperty("take_profit_points", out _))
        {
            decision.TakeProfitPoints = Math.Max(MinimumAiStopDistancePoints, decision.TakeProfitPoints);
        }
        return decision;
    }

    private static T Deserialize<T>(string json) where T : new()
        => Deserialize(json, content => JsonSerializer.Deserialize<T>(content));

    /// <summary>
    /// Shared by all analysis replies: trim, strip any fence, then read. A null result becomes a
    /// default-constructed T, and a JsonException is rewrapped with the first 200 characters of the
    /// reply.
    /// </summary>
    private static T Deserialize<T>(string json, Func<string, T?> read) where T : new()
    {
        try
        {
            var j = StripCodeFence(json.Trim());
            return read(j) ?? new T();
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException($"AI 返回 JSON 解析失败: {ex.Message}; 原文: {Truncate(json, 200)}", ex);
        }
    }

    private static string StripCodeFence(string s)
    {
        // Example: "```json\n{...}\n```" loses its first line and the closing fence, leaving
        // "{...}" after the final trim.
        if (s.StartsWith("```"))          // 去 ```json ... ```
        {
            var nl = s.IndexOf('\n');
            if (nl >= 0) s = s[(nl + 1)..];
            if (s.EndsWith("```")) s = s[..^3];
        }
        return s.Trim();
    }

    /// <summary>
    /// A 250-character string becomes its first 200 characters plus "...".
    /// </summary>
    private static string Truncate(string s, int max) => s.Length > max ? s[..max] + "..." : s;
}

/// <summary>一轮对话：用户输入 + AI 回复 + 该轮携带的截图（供后续轮作为历史上下文）。</summary>
public sealed record ConversationTurn(string Prompt, string Result, IReadOnlyList<BitmapSource> Images);
