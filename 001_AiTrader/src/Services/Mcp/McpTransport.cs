/*
 * Sends JSON-RPC 2.0 messages as HTTP POSTs to one configured endpoint and hands results back as
 * JSON elements or joined tool text. Configure sets the endpoint and key and drops the session.
 * The first RpcAsync call after that runs HandshakeAsync (initialize, capture the Mcp-Session-Id
 * header, post the initialized notification) and then SendAsync, with every step held under one
 * semaphore. BuildRequest attaches the bearer key, protocol version and session id. EnsureOkAsync
 * maps HTTP failures to typed exceptions, and UnwrapSse accepts either plain JSON or an SSE-framed
 * reply. Only Configure resets the session id, so a fresh handshake happens only after Configure
 * is called again.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace AiTrader.Services.Mcp;

/// <summary>
/// 最小可用的 Streamable-HTTP MCP 客户端（协议 2025-06-18）：
/// 按需初始化会话并缓存 Mcp-Session-Id；调用 tools/call 提取工具文本。
/// 会话 404（会话过期）抛 <see cref="McpSessionExpiredException"/>，调用方重登重试。
/// 收到服务端的 SSE 应答时解出我们的 data 行。
/// </summary>
public sealed class McpTransport : IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// Lets one RPC run at a time, so a handshake and the use of its session id never interleave
    /// with another caller's request.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private string _endpoint = "";   // 完整服务地址（含路径）
    private string _key = "";
    /// <summary>
    /// Null means no handshake yet; HandshakeAsync sets it and Configure clears it.
    /// </summary>
    private string? _sessionId;
    private const string ProtocolVersion = "2025-06-18";
    /// <summary>
    /// NextId increments before returning, so the first id sent is 2.
    /// </summary>
    private int _nextId = 1;

    public McpTransport(HttpClient? http = null)
    {
        // Dispose disposes this client even when the caller injected it.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
    }

    public void Configure(string endpoint, string key)
    {
        _endpoint = endpoint ?? "";
        _key = key ?? "";
        _sessionId = null; // 配置变化 => 下次调用重新握手
    }

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_endpoint) && !string.IsNullOrWhiteSpace(_key);

    /// <summary>调用工具并返回拼接后的文本内容（服务返回 JSON 字符串）。</summary>
    public async Task<string> CallToolAsync(string tool, object args, CancellationToken ct,
        Func<bool>? beforeSend = null)
    {
        // A null args value serializes as an empty object under "arguments".
        object a = args ?? new Dictionary<string, object?>();
        Dictionary<string, object?> p = new()
        {
            ["name"] = tool,
            ["arguments"] = a
        };
        JsonElement result = await RpcAsync("tools/call", p, ct, beforeSend).ConfigureAwait(false);
        return ExtractToolText(result);
    }

    /// <summary>获取工具清单（原始 JSON 元素：tools 数组）。</summary>
    public Task<JsonElement> ListToolsAsync(CancellationToken ct)
    {
        // No params and no beforeSend, so the envelope carries no "params" member.
        return RpcAsync("tools/list", null, ct);
    }

    private async Task<JsonElement> RpcAsync(string method, object? p, CancellationToken ct,
        Func<bool>? beforeSend = null)
    {
        // This check runs before the gate is taken, so an unconfigured call fails at once.
        if (!IsConfigured) throw new InvalidOperationException("MCP 未配置：缺少地址或密钥");
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_sessionId == null) await HandshakeAsync(ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The check runs under the gate after any handshake, just before the request is built.
            // When it returns false nothing is sent for this call, although a handshake may
            // already have happened.
            if (beforeSend != null && !beforeSend())
                throw new McpOperationRejectedException("MCP 指令被连接或账户状态阻止");
            return await SendAsync(method, p, ct).ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task HandshakeAsync(CancellationToken ct)
    {
        Dictionary<string, object?> initParams = new()
        {
            ["protocolVersion"] = ProtocolVersion,
            ["capabilities"] = new Dictionary<string, object?>(),
            ["clientInfo"] = new Dictionary<string, object?> { ["name"] = "AiTrader", ["version"] = "1.0" }
        };
        // For example, Envelope("initialize", initParams, 2) yields
        // {"jsonrpc":"2.0","method":"initialize","id":2,"params":{...}}.
        string json = Envelope("initialize", initParams, NextId());
        using HttpRequestMessage req = BuildRequest(json);
        using HttpResponseMessage res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureOkAsync(res, ct).ConfigureAwait(false);
        string body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        string payload = UnwrapSse(body);
        using JsonDocument doc = JsonDocument.Parse(payload);
        if (doc.RootElement.TryGetProperty("error", out _)
            || !doc.RootElement.TryGetProperty("result", out _))
            throw new InvalidOperationException("MCP initialize 握手失败");

        // Only the first header value is used; a missing or empty value aborts the handshake.
        if (res.Headers.TryGetValues("Mcp-Session-Id", out IEnumerable<string>? sids))
            _sessionId = sids.FirstOrDefault();
        if (string.IsNullOrEmpty(_sessionId))
            throw new InvalidOperationException("MCP 握手未返回会话 ID");

        // 通知握手完成，告知服务端本客户端已准备就绪
        string note = Envelope("notifications/initialized", null, null);
        using HttpRequestMessage noteReq = BuildRequest(note);
        using HttpResponseMessage noteRes = await _http.SendAsync(noteReq, ct).ConfigureAwait(false);
        // The notification has no id, and only its status is checked; its body is never read.
        await EnsureOkAsync(noteRes, ct).ConfigureAwait(false);
    }

    private async Task<JsonElement> SendAsync(string method, object? p, CancellationToken ct)
    {
        string json = Envelope(method, p, NextId());
        using HttpRequestMessage req = BuildRequest(json);
        using HttpResponseMessage res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        await EnsureOkAsync(res, ct).ConfigureAwait(false);
        string body = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        string payload = UnwrapSse(body);
        using JsonDocument doc = JsonDocument.Parse(payload);
        if (doc.RootElement.TryGetProperty("error", out JsonElement err))
        {
            // When the error object has no "message", msg stays null and the raw error JSON is
            // used instead.
            string msg = err.TryGetProperty("message", out JsonElement m) ? m.GetString()! : null!;
            throw new InvalidOperationException("MCP 返回错误：" + (msg ?? err.ToString()));
        }
        if (!doc.RootElement.TryGetProperty("result", out JsonElement result))
            throw new InvalidOperationException("MCP 应答缺少 result");
        // Clone copies the element out of the document, which is disposed when this method
        // returns.
        return result.Clone();
    }

    private int NextId() => Interlocked.Increment(ref _nextId);

    private static string Envelope(string method, object? p, int? id)
    {
        Dictionary<string, object?> root = new() { ["jsonrpc"] = "2.0", ["method"] = method };
        // Leaving out the id makes the message a notification, which expects no result.
        if (id.HasValue) root["id"] = id.Value;
        if (p != null) root["params"] = p;
        return JsonSerializer.Serialize(root);
    }

    private HttpRequestMessage BuildRequest(string json)
    {
        HttpRequestMessage req = new(HttpMethod.Post, _endpoint)
        {
            Content = new StringContent(json, new UTF8Encoding(false), "application/json")
        };
        // Accepting both media types lets the server reply with plain JSON or an event stream.
        req.Headers.TryAddWithoutValidation("Accept", "application/json, text/event-stream");
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + _key);
        req.Headers.TryAddWithoutValidation("MCP-Protocol-Version", ProtocolVersion);
        // The initialize request goes out without a session header because none exists yet.
        if (_sessionId != null) req.Headers.TryAddWithoutValidation("Mcp-Session-Id", _sessionId);
        return req;
    }

    private static async Task EnsureOkAsync(HttpResponseMessage res, CancellationToken ct)
    {
        if (res.IsSuccessStatusCode) return;
        // Any 404 is reported as session expiry, including one returned for the initialize
        // request.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) throw new McpSessionExpiredException();
        if (res.StatusCode == System.Net.HttpStatusCode.Unauthorized
            || res.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new McpUnauthorizedException();
        string b = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        // At most the first 200 characters of the error body go into the message.
        string head = b.Length > 200 ? b.Substring(0, 200) : b;
        throw new InvalidOperationException($"MCP HTTP {(int)res.StatusCode}：{head}");
    }

    /// <summary>剥离 SSE 包裹（event:/data: 行），取首个 data: 载荷；提取不到则原样返回。</summary>
    private static string UnwrapSse(string body)
    {
        string trimmed = body.TrimStart();
        bool looksSse = trimmed.StartsWith("event:", StringComparison.Ordinal)
                     || trimmed.StartsWith("data:", StringComparison.Ordinal);
        if (!looksSse) return body;
        foreach (string line in body.Split('\n'))
        {
            string t = line.TrimEnd('\r');
            // For example, "event: message\ndata: {\"result\":{}}\n\n" returns {"result":{}}. Only
            // the first data line is used.
            if (t.StartsWith("data:", StringComparison.Ordinal)) return t.Substring(5).Trim();
        }
        return body;
    }

    private static string ExtractToolText(JsonElement result)
    {
        // The error flag is set only by a JSON true value.
        bool isError = result.TryGetProperty("isError", out JsonElement ie) && ie.ValueKind == JsonValueKind.True;
        string text = "";
        if (result.TryGetProperty("content", out JsonElement content) && content.ValueKind == JsonValueKind.Array)
        {
            StringBuilder sb = new();
            foreach (JsonElement item in content.EnumerateArray())
            {
                // Items without a string "text" are skipped, and texts are joined with no
                // separator.
                if (item.TryGetProperty("text", out JsonElement t) && t.ValueKind == JsonValueKind.String)
                    sb.Append(t.GetString());
            }
            text = sb.ToString();
        }
        // The text is gathered first so the exception message can include it.
        if (isError) throw new McpToolException("MCP 工具报错：" + Brief(text));
        return text;
    }

    private static string Brief(string? s)
    {
        string v = s ?? "";
        // Empty text becomes a placeholder; longer text is cut to 300 characters.
        return v.Length == 0 ? "(无详情)" : (v.Length > 300 ? v.Substring(0, 300) : v);
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>
/// Derives from Exception rather than InvalidOperationException, so handlers for
/// InvalidOperationException do not catch it.
/// </summary>
public sealed class McpSessionExpiredException : Exception
{
    public McpSessionExpiredException() : base("MCP 会话已过期") { }
}

public sealed class McpUnauthorizedException : Exception
{
    public McpUnauthorizedException() : base("MCP 密钥无效或已失效") { }
}

/// <summary>
/// As an InvalidOperationException it is also caught by handlers for the generic MCP failures
/// thrown in this file.
/// </summary>
public sealed class McpToolException : InvalidOperationException
{
    public McpToolException(string message) : base(message) { }
}

public class McpOperationRejectedException : InvalidOperationException
{
    public McpOperationRejectedException(string message = "MCP 指令被连接或账户状态阻止") : base(message) { }
}

/// <summary>
/// Derives from McpOperationRejectedException, so handlers for that type also catch it, and its
/// message is always the fixed UserMessage.
/// </summary>
internal sealed class Mt5TradingEnvironmentUnavailableException : McpOperationRejectedException
{
    internal const string UserMessage = "MT5 下单环境暂未就绪，本次订单未提交。请稍后重试。";
    public Mt5TradingEnvironmentUnavailableException() : base(UserMessage) { }
}
