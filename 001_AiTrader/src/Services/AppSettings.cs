/*
 * Holds the whole program configuration, serialized as one JSON object whose nested option classes
 * become nested objects. Load reads the file or falls back to defaults and remembers its path;
 * Save writes to that same path and then hands the settings to the static ActiveStore, which
 * copies the account-level slice into the current account's directory. Because ActiveStore is
 * static, saving any instance writes to the same account store.
 */
using System.Text;
using System.Text.Json.Serialization;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 程序设置，全部存于 appsettings.json（DataDir 下）。账户级切片（见 AccountConfigSubset）另由
/// ActiveStore 按当前账户保存，登录或切换 MT5 账户时再由 AccountConfigStore.LoadInto 覆盖回来。
/// 文件缺失或损坏时按默认值启动。
/// </summary>
public sealed partial class AppSettings
{
    private const string FileName = "appsettings.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Load 读取的文件；Save 写回同一文件。</summary>
    private string? _path;

    /// <summary>当前账户的配置存储；设置后 Save 也把账户级切片写入该账户。</summary>
    public static AccountConfigStore? ActiveStore { get; set; }

    public AuthOptions Auth { get; set; } = new();
    public UpdateOptions Update { get; set; } = new();
    /// <summary>手填的 MT5 Files / 数据 / 安装目录；空 = 自动侦测。</summary>
    public string Mt5FilesDir { get; set; } = "";
    /// <summary>自动分析开关（主界面暂停 / 开始）。</summary>
    public bool AutoAnalysisEnabled { get; set; }

    public TradingOptions Trading { get; set; } = new();
    public CaptureOptions Capture { get; set; } = new();
    public Ai1Options Ai1 { get; set; } = new();
    public Ai2Options Ai2 { get; set; } = new();
    public Ai3Options Ai3 { get; set; } = new();
    public RiskControlOptions RiskControl { get; set; } = new();
    public NewsFilterOptions NewsFilter { get; set; } = new();
    public SessionFilterOptions SessionFilter { get; set; } = new();
    public CopyTradingOptions CopyTrading { get; set; } = new();

    /// <param name="path">设置文件；默认 DataDir 下的 appsettings.json。</param>
    public static AppSettings Load(string? path = null)
    {
        // Going through AppPaths.DataDir also creates the data directory.
        path ??= Path.Combine(AppPaths.DataDir, FileName);
        AppSettings settings;
        try
        {
            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            settings = File.Exists(path)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(path, Encoding.UTF8)) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            // 损坏 / 无法读取的文件：回退默认设置，下次 Save 覆盖它。
            settings = new AppSettings();
        }
        // The private field is not serialized, so only instances made by Load know their file.
        settings._path = path;
        return settings;
    }

    /// <summary>写入 appsettings.json（先写临时文件再替换），再经 ActiveStore 写入账户级切片；失败抛出。</summary>
    public void Save()
    {
        // An instance created with new rather than Load writes to the default file.
        var path = _path ?? Path.Combine(AppPaths.DataDir, FileName);
        // GetFullPath gives a relative file name a directory part, so custom paths get their
        // parent folder created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, Json), new UTF8Encoding(false));
        File.Move(tmp, path, true);
        // Runs only after the main file was written; if that write throws, the account slice is
        // not saved either.
        ActiveStore?.Save(this);
    }

    /// <summary>登录状态与服务器地址。BaseUrl 没有内置主机，须在设置中填写。</summary>
    public sealed class AuthOptions
    {
        /// <summary>
        /// The API clients trim a trailing slash before appending paths, so both forms work.
        /// </summary>
        public string BaseUrl { get; set; } = "";
        public string Username { get; set; } = "";
        public bool RememberPassword { get; set; }
        /// <summary>CredentialProtector.Protect 的结果；空 = 未记住。</summary>
        public string EncryptedPassword { get; set; } = "";
        /// <summary>
        /// An empty or whitespace token makes the API clients skip bearer calls and answer as
        /// signed out.
        /// </summary>
        public string Token { get; set; } = "";
        public DateTime? ExpiresAt { get; set; }
    }

    /// <summary>启动时的更新检查；Url 为空时不检查。</summary>
    public sealed class UpdateOptions
    {
        public string Url { get; set; } = "";
    }

    /// <summary>交易 / 分析参数（账户级）。</summary>
    public sealed partial class TradingOptions
    {
        /// <summary>TradeDirection 的名称（Both / BuyOnly / SellOnly）。</summary>
        public string Direction { get; set; } = "Both";
        public double Volume { get; set; } = 0.01;
        public double MinRiskReward { get; set; } = 1.5;
        public long MagicNumber { get; set; } = 190001;
        public string Comment { get; set; } = "AI Order";
        public int AnalysisIntervalMinutes { get; set; } = 5;
        public StopLossTakeProfitMode StopLossTakeProfitMode { get; set; } = StopLossTakeProfitMode.Ai;
        /// <summary>固定点数模式的止损 / 止盈点数。</summary>
        public int OverrideSlPoints { get; set; }
        public int OverrideTpPoints { get; set; }
        public bool TrailingStopTakeProfitEnabled { get; set; }
        public bool TrailingPartialCloseEnabled { get; set; }
        public int TrailingStopTakeProfitTriggerPoints { get; set; } = 300;
        /// <summary>开仓价位护栏（点数，0 = 关闭），见 EntryPriceRules。</summary>
        public int BuyEntryDistancePoints { get; set; }
        public int SellEntryDistancePoints { get; set; }
        public int SupportSellDistancePoints { get; set; }
        public int ResistanceBuyDistancePoints { get; set; }
        public bool ShowTradeSuccessPopup { get; set; } = true;
        /// <summary>选中的提示词集 Id；0 = 未选。</summary>
        public int PromptSetPk { get; set; }
        /// <summary>旧版按字符串保存的提示词集 Id；启动时迁移到 PromptSetPk 后清空。</summary>
        [JsonPropertyName("PromptSetId")]
        public string LegacyPromptSetId { get; set; } = "";

        /// <summary>
        /// Ignored by the serializer, so this alias is never written as a second key in
        /// appsettings.json.
        /// </summary>
        [JsonIgnore]
        public bool UsesTrailingStopTakeProfit => TrailingStopTakeProfitEnabled;
    }

    /// <summary>截图周期（账户级）：预设名（TimeframePreset）、MT5 模板编号、自定义周期串。</summary>
    public sealed class CaptureOptions
    {
        /// <summary>
        /// Stored as the enum member's name string rather than its number.
        /// </summary>
        public string Preset { get; set; } = nameof(TimeframePreset.Standard);
        public string Template { get; set; } = "1";
        public string CustomTimeframes { get; set; } = "";
    }
}
