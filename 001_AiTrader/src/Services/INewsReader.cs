using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>Reads the server's news feed (newest first); an empty list when none can be read.</summary>
public interface INewsReader
{
    Task<List<ServerNewsItem>> GetNewsAsync(int limit = 50);
}
