using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>One item of the server's news feed (GET /api/news), shown in the news list and its detail dialog.</summary>
public sealed class ServerNewsItem
{
    [JsonPropertyName("id")] public long Id { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = "";
    [JsonPropertyName("content")] public string Content { get; set; } = "";
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("publishedAtUtc")] public DateTime PublishedAtUtc { get; set; }
}
