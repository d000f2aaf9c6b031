/*
 * Loads, migrates, validates and saves the MCP connection settings as indented UTF-8 JSON at one
 * file path. Load reads the file, blanks Endpoint when the JSON has no "endpoint" property, then
 * passes the result through Migrate, which turns legacy host/port values into a full URL. Any read
 * or parse failure yields a new McpConfig. NormalizeEndpoint, the key helpers and IsUsable work
 * only on values in memory and never touch the file.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AiTrader.Services.Mcp;

public sealed class McpConfigStore
{
    private readonly string _path;

    /// <summary>
    /// Null properties are left out on save, so legacy host/port fields that Migrate has nulled
    /// drop out of the file on the next Save.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public McpConfigStore(string? path = null)
    {
        _path = path ?? AppPaths.McpConfigPath;
    }

    public string FilePath => _path;

    public McpConfig Load()
    {
        try
        {
            if (!File.Exists(_path)) return new McpConfig();
            string text = File.ReadAllText(_path, Encoding.UTF8);
            McpConfig cfg = JsonSerializer.Deserialize<McpConfig>(text) ?? new McpConfig();
            // 没有 endpoint（旧版文件，或刚从 host/port 形态启动）：清空旧的回落地址，
            // 让旧 host/port 能迁移成完整地址，而不是被既有默认值顶掉。
            using var doc = JsonDocument.Parse(text);
            // The text is parsed a second time as a raw document because the typed result cannot
            // tell a missing property from one holding its default value.
            if (!doc.RootElement.TryGetProperty("endpoint", out _)) cfg.Endpoint = "";
            return Migrate(cfg);
        }
        catch
        {
            // 损坏 / 无法读取的文件：回退默认配置
            return new McpConfig();
        }
    }

    /// <summary>将旧配置（host/port 形态）迁移为 endpoint；已有 endpoint 的保持不变（纯函数，便于测试）。</summary>
    public static McpConfig Migrate(McpConfig cfg)
    {
        // A non-blank endpoint wins, and the legacy fields are still cleared.
        if (!string.IsNullOrWhiteSpace(cfg.Endpoint)) { cfg.LegacyHost = null; cfg.LegacyPort = null; return cfg; }

        int port = cfg.LegacyPort ?? 0;
        if (port > 0 && port <= 65535)
        {
            string host = string.IsNullOrWhiteSpace(cfg.LegacyHost) ? "127.0.0.1" : cfg.LegacyHost.Trim();
            // IPv6 字面量在 URI 中需要加方括号
            string hostLiteral = host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;
            cfg.Endpoint = $"http://{hostLiteral}:{port}/mcp";
        }
        else
        {
            cfg.Endpoint = "http://127.0.0.1:22346/mcp";
        }
        cfg.LegacyHost = null; cfg.LegacyPort = null;
        return cfg;
    }

    /// <summary>校验并规范化服务地址；无效返回 null。</summary>
    public static string? NormalizeEndpoint(string? raw)
    {
        string t = (raw ?? "").Trim();
        if (t.Length == 0) return null;
        if (!t.Contains("://")) t = "http://" + t;   // 裸 host:port 补上 scheme
        if (!Uri.TryCreate(t, UriKind.Absolute, out Uri? u)) return null;
        if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
        if (string.IsNullOrWhiteSpace(u.Host)) return null;
        string path = u.AbsolutePath.TrimEnd('/');
        if (path.Length == 0) path = "/mcp";
        // Authority omits a port that is the scheme's default.
        string auth = u.Authority;
        return $"{u.Scheme.ToLowerInvariant()}://{auth}{path}{u.Query}";
    }

    public void Save(McpConfig cfg)
    {
        string dir = Path.GetDirectoryName(_path)!;
        // A bare file name gives an empty directory, so creation is skipped.
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        string json = JsonSerializer.Serialize(cfg, Json);
        File.WriteAllText(_path, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)); // 无 BOM，兼容既有 reader
    }

    /// <summary>运行时 MCP 密钥（调用方从本设备凭据 MCP_Key 传入）；当前无加密，直接视为 Bearer 令牌。</summary>
    public static string ReadKey(McpConfig cfg)
    {
        return cfg.Key ?? "";
    }

    /// <summary>写入运行时密钥（调用方已持有解密好的明文）；空即视为无 Key。</summary>
    public static void WriteKey(McpConfig cfg, string plainKey)
    {
        // A null key becomes "", so IsUsable then reports false.
        cfg.Key = plainKey ?? "";
    }

    /// <summary>true = 有服务地址且有 Key（可尝试 MCP）。</summary>
    public static bool IsUsable(McpConfig cfg)
    {
        // A whitespace-only key counts as no key.
        return cfg.HasEndpoint && !string.IsNullOrWhiteSpace(ReadKey(cfg));
    }
}
