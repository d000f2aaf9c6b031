using System.Text.Json.Serialization;

namespace AiTrader.Protocol;

/// <summary>服务器发布的站内广播消息。</summary>
public sealed record BroadcastMessageDto(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("body")] string Body,
    [property: JsonPropertyName("sentAtUtc")] DateTimeOffset SentAtUtc,
    [property: JsonPropertyName("pinUntilUtc")] DateTimeOffset? PinUntilUtc,
    [property: JsonPropertyName("isRead")] bool IsRead
);
