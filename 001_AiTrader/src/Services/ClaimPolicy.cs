using System.Security.Cryptography;
using System.Text;

namespace AiTrader.Services;

/// <summary>
/// Rules of the claim files in which a running instance marks the MT5 Files folder it owns.
/// </summary>
public static class ClaimPolicy
{
    /// <summary>
    /// A live owner refreshes its claim every minute; one not refreshed for this long is hung.
    /// </summary>
    private static readonly TimeSpan StaleAfter = TimeSpan.FromMinutes(3);

    /// <summary>
    /// A file name that is the same for every spelling of one folder (case, separators, a trailing
    /// separator) and that is also usable in a mutex name: "claim-" + 16 hex digits + ".json".
    /// </summary>
    public static string FileNameFor(string filesDir)
    {
        var normalized = Path.GetFullPath(filesDir).Replace('/', '\\').TrimEnd('\\').ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        return "claim-" + Convert.ToHexString(hash, 0, 8).ToLowerInvariant() + ".json";
    }

    /// <summary>
    /// A claim can be taken over when its process is gone (or the pid now belongs to another
    /// process), or when its owner has not refreshed it for <see cref="StaleAfter"/>.
    /// </summary>
    public static bool IsReclaimable(DateTime updatedAtUtc, DateTime nowUtc, bool ownerAlive) =>
        !ownerAlive || nowUtc - updatedAtUtc > StaleAfter;
}
