using System.Collections.ObjectModel;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>The server's news feed shown beside the realtime panel, newest first.</summary>
public sealed class NewsListViewModel
{
    private readonly INewsReader _reader;
    private readonly Action<string> _log;
    private bool _loading;

    public NewsListViewModel(INewsReader reader, Action<string> log)
    {
        _reader = reader;
        _log = log;
    }

    public ObservableCollection<ServerNewsItem> Items { get; } = new();

    /// <summary>
    /// Replaces the list with the feed as the server gives it. A refresh while one runs is dropped;
    /// an empty answer (no news, or a feed that could not be read) leaves an empty list.
    /// </summary>
    public async Task RefreshAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var news = await _reader.GetNewsAsync();
            Items.Clear();
            foreach (var item in news) Items.Add(item);
        }
        catch (Exception ex)
        {
            _log("财经新闻刷新失败：" + ex.Message);
        }
        finally { _loading = false; }
    }
}
