/*
 * Holds the copy page's stages, its list filter and sort choices, and the rule for where the
 * detail page's back button leads. CopyBrowsingRequests keeps one cancellation source per key in a
 * locked dictionary: a new request for a key cancels the one before it, and CancelAll cancels
 * every request still registered.
 */
namespace AiTrader.Services;

/// <summary>跟单页的阶段：广场列表 / 发布者主页 / 信号源详情 / 跟单。</summary>
public enum CopyStage
{
    List,
    Publisher,
    Detail,
    Follow
}

/// <summary>广场列表筛选。</summary>
public enum CopyListFilter
{
    All,
    Subscribed,
    Favorite,
    Mine
}

/// <summary>广场列表排序。</summary>
public enum CopyListSort
{
    Default,
    Profit,
    Drawdown,
    Followers
}

/// <summary>筛选下拉框的一项。</summary>
public sealed record CopyListFilterOption(CopyListFilter Filter, string Label);

/// <summary>排序下拉框的一项。</summary>
public sealed record CopyListSortOption(CopyListSort Sort, string Label);

/// <summary>
/// 详情页「返回」去哪：从发布者主页进来回主页；从跟单页进来且订阅仍在时回跟单页；其余回列表。
/// </summary>
public static class CopyDetailBack
{
    public sealed record Result(CopyStage Target, string Text);

    /// <summary>
    /// For example, coming from Follow with no subscription left falls through to List, with the
    /// text for returning to the list.
    /// </summary>
    public static Result Evaluate(CopyStage cameFrom, bool hasSubscription) => cameFrom switch
    {
        CopyStage.Publisher => new(CopyStage.Publisher, "返回发布者主页"),
        CopyStage.Follow when hasSubscription => new(CopyStage.Follow, "返回跟单"),
        _ => new(CopyStage.List, "返回列表")
    };
}

/// <summary>
/// 浏览请求按键排队：同一键的新请求取消上一个，<see cref="CancelAll"/> 取消全部。
/// 被取消的请求静默结束（不抛 <see cref="OperationCanceledException"/>）。
/// </summary>
public sealed class CopyBrowsingRequests
{
    private readonly Dictionary<string, CancellationTokenSource> _running = new(StringComparer.Ordinal);

    public async Task RunAsync(string key, Func<CancellationToken, Task> work)
    {
        var cts = new CancellationTokenSource();
        CancellationTokenSource? previous;
        lock (_running)
        {
            _running.Remove(key, out previous);
            _running[key] = cts;
        }
        previous?.Cancel();
        try
        {
            // Only a cancellation of this call's own token is swallowed; an
            // OperationCanceledException from any other token still reaches the caller.
            await work(cts.Token);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
        }
        finally
        {
            lock (_running)
            {
                // Removing only its own source keeps a newer request's entry under the same key in
                // place.
                if (_running.TryGetValue(key, out var current) && current == cts) _running.Remove(key);
            }
        }
    }

    public void CancelAll()
    {
        List<CancellationTokenSource> all;
        lock (_running)
        {
            all = _running.Values.ToList();
            _running.Clear();
        }
        // 取消放在锁外：取消回调可能同步跑到某个请求的 finally 里。
        foreach (var cts in all) cts.Cancel();
    }
}
