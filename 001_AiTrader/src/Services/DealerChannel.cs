using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// The dealer's invite code, read from the 128-byte channel trailer that the server writes at the
/// end of the program's executable (<see cref="InstallerChannel"/>).
/// </summary>
public static class DealerChannel
{
    /// <summary>
    /// The six-digit code, or null when the package carries none. A missing or damaged trailer
    /// throws, and registration stays disabled.
    /// </summary>
    public static string? LoadInviteCode() => LoadInviteCode(
        Environment.ProcessPath ?? throw new InvalidDataException("无法定位程序文件"));

    public static string? LoadInviteCode(string executablePath)
    {
        using var stream = File.OpenRead(executablePath);
        return InstallerChannel.Read(stream).InviteType;
    }
}
