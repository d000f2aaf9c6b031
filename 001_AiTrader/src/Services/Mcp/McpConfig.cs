/*
 * Settings for reaching an MCP server, stored as JSON; only Endpoint has a default value, and
 * HasEndpoint is left out of the JSON.
 */
using System.Text.Json.Serialization;

namespace AiTrader.Services.Mcp;

/// <summary>
/// mcp.json：MCP 服务地址、密钥（明文，作 Bearer 令牌）与交易品种。host / port 是旧版字段，
/// 读入后由 McpConfigStore.Migrate 换成 endpoint，保存时不再写出。
/// </summary>
public sealed class McpConfig
{
    [JsonPropertyName("endpoint")] public string Endpoint { get; set; } = "http://127.0.0.1:22346/mcp";
    [JsonPropertyName("key")] public string? Key { get; set; }
    [JsonPropertyName("symbol")] public string? Symbol { get; set; }
    [JsonPropertyName("host")] public string? LegacyHost { get; set; }
    [JsonPropertyName("port")] public int? LegacyPort { get; set; }

    /// <summary>
    /// False when Endpoint is null, empty or only whitespace, for example when the file sets it to
    /// a blank string.
    /// </summary>
    [JsonIgnore] public bool HasEndpoint => !string.IsNullOrWhiteSpace(Endpoint);
}
