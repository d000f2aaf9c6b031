using System.Net.Http;
using System.Text.Json;
using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>AI 对话中继抽象：手动/流式对话、自动分析轮（kind = auto，json_object 回复）、定时轮与带行情快照的分析预览。
/// <see cref="IAiChatRelay"/> 在单元测试里可被 stub。</summary>
public interface IAiChatRelay
{
    /// <summary>
    /// Implementations surface business failures as exceptions and never return an error text as
    /// content.
    /// </summary>
    Task<string> ChatAsync(string role, string kind, object[] messages, string responseFormat, string? note, CancellationToken ct);

    Task<string> ChatStreamAsync(string role, string kind, object[] messages, string responseFormat, string? note, Action<string> onDelta, CancellationToken ct);

    /// <summary>Automatic run call on the ai.chat auto route with a JSON object reply.</summary>
    Task<string> ChatAutomaticAsync(string role, object[] messages, string runClientGuid, CancellationToken ct)
        => ChatAsync(role, "auto", messages, "json_object", null, ct);

    /// <summary>Scheduled desktop run entrypoint. It stays on the existing ai.chat auto route,
    /// but carries the run identity and symbol to the server.
    /// Production implementations must override this; the forwarding default is only for test fakes.</summary>
    Task<string> ChatScheduledAsync(string role, object[] messages, string runClientGuid, string symbol, CancellationToken ct)
        => ChatAutomaticAsync(role, messages, runClientGuid, ct);


    /// <summary>Preview-only analysis transport. It carries one MT5 market snapshot and prompt answer for Web comparison.</summary>
    Task<AiMarketReply> ChatWithMarketAsync(string role, object[] messages, AiMarketRequest market, CancellationToken ct)
        => throw new NotSupportedException("This relay does not support analysis market snapshots.");
}

/// <summary>真实实现：经共享的 AuthApiClient 转发；业务失败（返回错误文本）一律抛 HttpRequestException，
/// 内容为空时返回 ""。</summary>
public sealed class AiChatRelayClient : IAiChatRelay
{
    private readonly AuthApiClient _auth;
    public AiChatRelayClient(AuthApiClient auth) => _auth = auth;

    public async Task<string> ChatAutomaticAsync(string role, object[] messages, string runClientGuid, CancellationToken ct)
    {
        // Same auto route and json_object format as the interface default, but also forwards the
        // run GUID; the symbol slot stays null, unlike the scheduled call.
        var (content, err) = await _auth.ChatAsync(role, "auto", messages, "json_object", null, ct, runClientGuid, null).ConfigureAwait(false);
        if (err is not null) throw new HttpRequestException(err);
        return content ?? "";
    }

    public async Task<string> ChatScheduledAsync(string role, object[] messages, string runClientGuid, string symbol, CancellationToken ct)
    {
        // Overrides the forwarding default so the run GUID and symbol actually reach the server;
        // without it a scheduled round would lose both.
        var (content, err) = await _auth.ChatAsync(role, "auto", messages, "json_object", null, ct, runClientGuid, symbol).ConfigureAwait(false);
        if (err is not null) throw new HttpRequestException(err);
        return content ?? "";
    }

    public async Task<string> ChatAsync(string role, string kind, object[] messages, string responseFormat, string? note, CancellationToken ct)
    {
        // 三层业务错误形态统一裹成 exception，重新汇流到下游 catch — 不让调用方各自解读 `ok:false`
        var (content, err) = await _auth.ChatAsync(role, kind, messages, responseFormat, note, ct).ConfigureAwait(false);
        if (err is not null) throw new HttpRequestException(err);
        // A null content with no error becomes an empty string, so callers must treat "" as a
        // reply with no text rather than a failure.
        return content ?? "";
    }

    public async Task<AiMarketReply> ChatWithMarketAsync(string role, object[] messages, AiMarketRequest market, CancellationToken ct)
    {
        var (reply, err) = await _auth.ChatWithMarketAsync(role, messages, market, ct).ConfigureAwait(false);
        if (err is not null) throw new HttpRequestException(err);
        // A missing reply without an error is still a failure here, because a preview has no use
        // without its market snapshot.
        return reply ?? throw new HttpRequestException("服务器未返回分析行情");
    }

    public async Task<string> ChatStreamAsync(string role, string kind, object[] messages, string responseFormat, string? note, Action<string> onDelta, CancellationToken ct)
    {
        // onDelta receives partial text while streaming; the returned string is the final content,
        // which an error still discards by throwing.
        var (content, err) = await _auth.ChatStreamAsync(role, kind, messages, responseFormat, note, onDelta, ct).ConfigureAwait(false);
        if (err is not null) throw new HttpRequestException(err);
        return content ?? "";
    }
}
