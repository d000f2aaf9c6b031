/*
 * Resolves local data paths under the LocalApplicationData folder. Directory properties create
 * their directory on every read, while file-path properties only combine names and rely on DataDir
 * having been created.
 */
namespace AiTrader.Services;

/// <summary>
/// 本机数据位置：全部位于 %LOCALAPPDATA%\AiTrader 之下。目录属性取用时即建好目录，
/// 文件路径（数据库、mcp.json）所在的 DataDir 也已存在。
/// </summary>
public static class AppPaths
{
    public static string DataDir => Ensure(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AiTrader"));

    /// <summary>账户级目录的根（AccountConfigStore）。</summary>
    public static string AccountsRoot => Ensure(Path.Combine(DataDir, "accounts"));

    public static string ClaimsDir => Ensure(Path.Combine(DataDir, "claims"));

    public static string LogsDir => Ensure(Path.Combine(DataDir, "logs"));

    public static string AiLogsDbPath => Path.Combine(DataDir, "ai_logs.db");

    public static string BarsDbPath => Path.Combine(DataDir, "bars.db");

    public static string McpConfigPath => Path.Combine(DataDir, "mcp.json");

    /// <summary>
    /// CreateDirectory does nothing when the directory exists, so repeated property reads are
    /// harmless.
    /// </summary>
    private static string Ensure(string dir)
    {
        Directory.CreateDirectory(dir);
        return dir;
    }
}
