/*
 * Reads and writes one JSON file that holds use_strategy and the eagle-eye options for the current
 * account. Every load re-reads the file. Every save reads the whole object, replaces one field and
 * rewrites it, so saving one setting keeps the other. SetAccountPath points all later calls at
 * another account's file.
 */
using System.Text;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 鹰眼策略配置：当前账户目录下的一个 JSON 文件（AccountConfigStore.EagleEyePath），
/// 含 use_strategy 开关与策略参数。文件缺失或损坏时按默认参数、策略关闭处理；
/// 未绑定 MT5 账户（路径为空）时不能保存。
/// </summary>
public sealed class EagleEyeConfigStore
{
    /// <summary>
    /// Lower snake case gives the keys use_strategy and eagle_eye, and these same options are used
    /// when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    /// <param name="bridge">MT5 桥；MCP 路径下配置只存在账户目录中，不经终端文件。</param>
    /// <param name="eagleEyePath">当前账户的配置文件。</param>
    public EagleEyeConfigStore(Mt5Bridge bridge, string eagleEyePath) => EagleEyePath = eagleEyePath ?? "";

    public string EagleEyePath { get; private set; }

    /// <summary>切换账户后指向新账户的配置文件。</summary>
    public void SetAccountPath(string eagleEyePath) => EagleEyePath = eagleEyePath ?? "";

    public void EnsureMainConfigExists()
    {
        // With no path bound, RequirePath throws here before any file check.
        if (!File.Exists(RequirePath())) Write(new MainConfig());
    }

    public EagleEyeOptions LoadEagleEye() => Read()?.EagleEye ?? new EagleEyeOptions();

    public bool LoadUseStrategy() => Read()?.UseStrategy ?? false;

    public void SaveEagleEye(EagleEyeOptions options)
    {
        // An unreadable or corrupt file reads as null, so the save starts from defaults and only
        // the field set here survives.
        var config = Read() ?? new MainConfig();
        config.EagleEye = options;
        Write(config);
    }

    public void SaveUseStrategy(bool useStrategy)
    {
        var config = Read() ?? new MainConfig();
        config.UseStrategy = useStrategy;
        Write(config);
    }

    private string RequirePath() => string.IsNullOrWhiteSpace(EagleEyePath)
        ? throw new InvalidOperationException("未绑定 MT5 账户，无法保存策略配置")
        : EagleEyePath;

    private MainConfig? Read()
    {
        if (string.IsNullOrWhiteSpace(EagleEyePath) || !File.Exists(EagleEyePath)) return null;
        try { return JsonSerializer.Deserialize<MainConfig>(File.ReadAllText(EagleEyePath, Encoding.UTF8), Json); }
        catch { return null; }
    }

    private void Write(MainConfig config)
    {
        var path = RequirePath();
        // GetFullPath gives a directory even for a bare file name, so CreateDirectory gets a
        // usable path.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The JSON is written to a side file and then moved over the target, so an interrupted
        // write leaves the old file intact; the encoding is UTF-8 without a BOM.
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(config, Json), new UTF8Encoding(false));
        File.Move(tmp, path, true);
    }

    private sealed class MainConfig
    {
        public bool UseStrategy { get; set; }
        public EagleEyeOptions EagleEye { get; set; } = new();
    }
}
