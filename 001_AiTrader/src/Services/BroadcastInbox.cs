/*
 * Holds the user's broadcast inbox: after Start it loads messages at once and then every 20
 * seconds, keeps them sorted, and reports list changes through Changed and never-before-seen
 * unread messages through NewMessages. Refreshes and mark-read calls share one semaphore, so they
 * never overlap. A 401 or 403 ends the session permanently, and Dispose cancels pending work.
 * BroadcastInboxHttp supplies the two server delegates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AiTrader.Protocol;

namespace AiTrader.Services;

public sealed class BroadcastInbox : IDisposable
{
    private readonly Func<CancellationToken, Task<BroadcastMessageDto[]>> _readInbox;
    private readonly Func<long, CancellationToken, Task> _markRead;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _stopping;
    private readonly SemaphoreSlim _operation = new(1, 1);
    /// <summary>
    /// Holds the ids loaded so far, whether read or not, so NewMessages never fires twice for the
    /// same message.
    /// </summary>
    private readonly HashSet<long> _seen = [];
    private bool _started;

    public BroadcastInbox(
        Func<CancellationToken, Task<BroadcastMessageDto[]>> readInbox,
        Func<long, CancellationToken, Task> markRead)
    {
        _readInbox = readInbox;
        _markRead = markRead;
        _stopping = _lifetime.Token;
    }

    public event Action? Changed;
    public event Action<IReadOnlyList<BroadcastMessageDto>>? NewMessages;

    public IReadOnlyList<BroadcastMessageDto> Messages { get; private set; } = [];
    public string? Error { get; private set; }
    public bool SessionEnded { get; private set; }

    public void Start()
    {
        // Start runs only once and refuses to run after Dispose; the poll task is not awaited.
        if (_started || _stopping.IsCancellationRequested) return;
        _started = true;
        _ = PollAsync();
    }

    private async Task PollAsync()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        try
        {
            do
            {
                // The loop refreshes before its first wait and stops once the session ends;
                // Dispose cancels the wait, and that cancellation is swallowed below.
                await RefreshAsync();
            } while (!SessionEnded && await timer.WaitForNextTickAsync(_stopping));
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested)
        {
        }
    }

    public Task RefreshAsync() => RunAsync(async () =>
    {
        var messages = await _readInbox(_stopping);
        _stopping.ThrowIfCancellationRequested();
        // Pinned messages come first, then later SentAtUtc, then higher Id, so messages sent at
        // the same time still get a stable order.
        var ordered = messages.OrderByDescending(m => m.PinUntilUtc is not null)
            .ThenByDescending(m => m.SentAtUtc).ThenByDescending(m => m.Id).ToArray();
        // Add runs before the IsRead test, so read messages are recorded as seen too; ToArray
        // makes this happen exactly once, here.
        var unseenUnread = ordered.Where(message => _seen.Add(message.Id) && !message.IsRead).ToArray();
        // Changed fires only when the sorted list differs element by element, or when a successful
        // load clears an earlier error.
        if (!Messages.SequenceEqual(ordered) || Error is not null)
        {
            Messages = ordered;
            Error = null;
            Changed?.Invoke();
        }
        // 马上通知只针对本次之前从未加载过的未读消息
        if (unseenUnread.Length is not 0) NewMessages?.Invoke(unseenUnread);
    }, "无法刷新后台消息，请稍后重试。");

    public Task<bool> MarkReadAsync(long id) => MarkReadAsync([id]);

    public Task<bool> MarkReadAsync(IReadOnlyList<long> ids) => RunAsync(async () =>
    {
        // Ids are sent one at a time; if one fails, the rest are skipped and false is returned,
        // but the ones already sent stay marked.
        foreach (var id in ids) await MarkReadCoreAsync(id);
    }, "无法标为已读，请稍后重试。");

    private async Task MarkReadCoreAsync(long id)
    {
        // Ids that are unknown or already read make no server call.
        if (!Messages.Any(m => m.Id == id && !m.IsRead)) return;
        await _markRead(id, _stopping);
        _stopping.ThrowIfCancellationRequested();
        // The local list is updated without fetching the inbox again.
        Messages = Messages.Select(m => m.Id == id ? m with { IsRead = true } : m).ToArray();
        Error = null;
        Changed?.Invoke();
    }

    private async Task<bool> RunAsync(Func<Task> operation, string failure)
    {
        try
        {
            await _operation.WaitAsync(_stopping);
            try
            {
                // This is checked under the lock, so no operation starts after a 401/403 or after
                // Dispose.
                if (SessionEnded) return false;
                await operation();
                return true;
            }
            finally { _operation.Release(); }
        }
        catch (OperationCanceledException) when (_stopping.IsCancellationRequested) { return false; }
        catch (Exception ex) when (ex is HttpRequestException or JsonException
            or OperationCanceledException or NotSupportedException)
        {
            // Other cancellations, such as a request timeout, land here and are reported like a
            // network failure; this check covers Dispose happening in the meantime.
            if (_stopping.IsCancellationRequested) return false;
            if (ex is HttpRequestException
            {
                StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
            })
            {
                failure = "登录已失效，无法查看后台消息。";
                SessionEnded = true;
                // The list is dropped, and through SessionEnded every later call and the poll loop
                // stop.
                Messages = [];
            }
            // Repeating the same failure does not raise Changed again.
            if (Error != failure)
            {
                Error = failure;
                Changed?.Invoke();
            }
            return false;
        }
    }

    public void Dispose()
    {
        if (_stopping.IsCancellationRequested) return;
        SessionEnded = true;
        _lifetime.Cancel();
        _lifetime.Dispose();
        Messages = [];
        _seen.Clear();
        Error = null;
        Changed?.Invoke();
    }}

// 对后端 inbox API 的适配。
internal static class BroadcastInboxHttp
{
    public static BroadcastInbox Create(
        HttpClient http,
        Uri inboxUri,
        string token,
        Action<HttpResponseMessage>? checkSession = null)
    {
        // Trailing slashes are trimmed so that mark-read builds root/{id}/read with a single
        // separator.
        var root = inboxUri.AbsoluteUri.TrimEnd('/');
        HttpRequestMessage Create(HttpMethod method, string uri) =>
            new(method, uri) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        async Task<BroadcastMessageDto[]> ReadAsync(CancellationToken ct)
        {
            using var request = Create(HttpMethod.Get, root);
            using var response = await http.SendAsync(request, ct);
            // checkSession sees every response, 401/403 included, before EnsureSuccessStatusCode
            // turns a failure into the HttpRequestException that RunAsync maps to errors.
            Normalize(response);
            // A JSON null body is read as an empty inbox.
            return await response.Content.ReadFromJsonAsync<BroadcastMessageDto[]>(ct) ?? [];
        }
        async Task MarkReadAsync(long id, CancellationToken ct)
        {
            using var request = Create(HttpMethod.Post,
                $"{root}/{id.ToString(CultureInfo.InvariantCulture)}/read");
            using var response = await http.SendAsync(request, ct);
            Normalize(response);
        }
        void Normalize(HttpResponseMessage response)
        {
            checkSession?.Invoke(response);
            response.EnsureSuccessStatusCode();
        }
        return new(ReadAsync, MarkReadAsync);
    }
}
