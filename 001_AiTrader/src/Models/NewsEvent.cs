using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>One high-impact event of news.json (Beijing time), read by the news blackout filter.</summary>
public sealed class NewsEvent
{
    [JsonPropertyName("currency")] public string? Currency { get; set; }
    [JsonPropertyName("event")] public string? Event { get; set; }
    [JsonPropertyName("time")] public DateTime? Time { get; set; }
}
