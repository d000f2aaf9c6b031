/*
 * Stores the per-account settings slice as JSON in a directory keyed by web user and MT5 login.
 * Activate selects the account and resets the sync metadata, LoadInto reads the file back into
 * AppSettings and restores Sync, Save and UpdateSync write it, ApplyDownloaded replaces it with a
 * server copy, and BuildUpload assembles what is sent. All file access goes through Read and
 * Write; with a login of 0 or less Read returns null and the public writers return early.
 */
using System.Text;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 账户级配置：每个 Web 用户 + MT5 登录号一个目录（AccountsRoot/AccountKeyForDb），存放账户配置切片
/// （AccountConfigSubset，含云同步元数据）、旧提示词目录、鹰眼策略配置与跟单本机开关。
/// 未绑定 MT5 账户（登录号 0）时什么都不落盘：AccountDir 为空，账户级值只留在 AppSettings 中。
/// </summary>
public sealed class AccountConfigStore
{
    private const string ConfigFileName = "account-config.json";
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private string _webUser = "";

    /// <param name="accountsRoot">账户目录的根；默认 AppPaths.AccountsRoot。</param>
    public AccountConfigStore(string? accountsRoot = null) =>
        AccountsRoot = accountsRoot ?? AppPaths.AccountsRoot;

    public string AccountsRoot { get; }

    public long Mt5Login { get; private set; }

    /// <summary>数据库行与账户目录共用的键："web用户_登录号"（用户名小写，去掉文件名非法字符）。</summary>
    public string AccountKeyForDb { get; private set; } = "";

    public SyncMeta Sync { get; private set; } = new();

    public string AccountDir => Mt5Login > 0 ? Path.Combine(AccountsRoot, AccountKeyForDb) : "";

    /// <summary>旧 .txt 提示词目录；未绑定账户时为 null（PromptStore 退回程序目录下的 Prompts）。</summary>
    public string? PromptsDir => Mt5Login > 0 ? Path.Combine(AccountDir, "Prompts") : null;

    public string EagleEyePath => Mt5Login > 0 ? Path.Combine(AccountDir, "eagle-eye.json") : "";

    private string ConfigPath => Path.Combine(AccountDir, ConfigFileName);

    /// <summary>切到另一账户；同步元数据在 LoadInto 时从该账户读回。</summary>
    public void Activate(string webUser, long mt5Login)
    {
        _webUser = webUser ?? "";
        Mt5Login = mt5Login;
        var user = _webUser.Trim().ToLowerInvariant();
        foreach (var c in Path.GetInvalidFileNameChars()) user = user.Replace(c, '_');
        // Example: web user " Alice " with login 12345 gives "alice_12345"; characters invalid in
        // file names become underscores.
        AccountKeyForDb = $"{user}_{mt5Login}";
        // Reset so the previous account's version is not carried over; LoadInto must run
        // afterwards to restore the saved one.
        Sync = new SyncMeta();
    }

    /// <summary>把 AppSettings 的账户级切片写入当前账户。</summary>
    public void Save(AppSettings settings)
    {
        if (Mt5Login <= 0) return;
        Write(AccountConfigSubset.FromSettings(settings, _webUser, Mt5Login, Sync));
    }

    /// <summary>用当前账户已保存的切片覆盖 AppSettings；账户尚无（或无法读取）配置时不改动设置。</summary>
    public void LoadInto(AppSettings settings)
    {
        // A missing or unreadable file leaves both the settings and the freshly reset Sync
        // untouched.
        if (Read() is not { } subset) return;
        Sync = subset.Sync ?? new SyncMeta();
        subset.ApplyTo(settings);
    }

    /// <summary>记下与服务端对齐的版本；账户已有配置文件时一并写入。</summary>
    public void UpdateSync(long version, DateTime? updatedAtUtc)
    {
        Sync = new SyncMeta { Version = version, UpdatedAtUtc = updatedAtUtc };
        // Without a saved file only the in-memory Sync changes; Save later passes it on to
        // FromSettings.
        if (Read() is not { } subset) return;
        subset.Sync = Sync;
        Write(subset);
    }

    /// <summary>用服务端下载的切片（连同其同步元数据）替换当前账户的配置；调用方随后 LoadInto。</summary>
    public void ApplyDownloaded(AccountConfigDownload downloaded)
    {
        if (Mt5Login <= 0 || downloaded.Config is not { } config) return;
        Sync = new SyncMeta { Version = downloaded.Version, UpdatedAtUtc = downloaded.UpdatedAtUtc };
        config.Sync = Sync;
        Write(config);
    }

    /// <summary>上传内容：当前账户已保存的切片，带本地同步版本。</summary>
    public AccountConfigSubset BuildUpload()
    {
        // With no saved file a default subset is uploaded, carrying only the login, the user and
        // Sync.
        var subset = Read() ?? new AccountConfigSubset();
        subset.Mt5Login = Mt5Login;
        subset.RawWebUser = _webUser;
        subset.Sync = Sync;
        return subset;
    }

    private AccountConfigSubset? Read()
    {
        if (Mt5Login <= 0 || !File.Exists(ConfigPath)) return null;
        // Parse and IO errors both yield null, so a corrupt file is treated as no file.
        try { return JsonSerializer.Deserialize<AccountConfigSubset>(File.ReadAllText(ConfigPath, Encoding.UTF8)); }
        catch { return null; }
    }

    private void Write(AccountConfigSubset subset)
    {
        // AccountDir is empty when the login is 0, so every caller checks the login before
        // reaching this.
        Directory.CreateDirectory(AccountDir);
        // The target is replaced only after the full text has been written to the temporary file.
        var tmp = ConfigPath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(subset, Json), new UTF8Encoding(false));
        File.Move(tmp, ConfigPath, true);
    }
}
