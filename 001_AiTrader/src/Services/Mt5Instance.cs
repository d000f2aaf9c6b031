namespace AiTrader.Services;

/// <summary>
/// MT5 终端实例（按哈希目录聚合）。
/// </summary>
public sealed record Mt5Instance(
    string DataDirHash,
    string DataDir,
    string FilesDir,
    string InstallDir,
    bool HasTerminalExe,
    bool HasStatusJson,
    DateTime? StatusMtime,
    Mt5OnlineStatus OnlineStatus,
    long? AccountLogin,
    string? Symbol);
