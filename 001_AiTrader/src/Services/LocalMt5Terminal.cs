using System.Diagnostics;
using AiTrader.Services.Mcp;

namespace AiTrader.Services;

/// <summary>An MT5 terminal process on this machine and the data directory it uses.</summary>
public sealed record LocalMt5Target(int ProcessId, DateTime StartedAt, string Executable, string DataDirectory);

/// <summary>
/// The MT5 terminal behind a local MCP endpoint: found by its data directory, whose origin.txt
/// names the install directory (a portable terminal keeps its data there), and matched to the
/// running terminal64/terminal process started from that directory.
/// </summary>
internal static class LocalMt5Terminal
{
    private static readonly TimeSpan ExitTimeout = TimeSpan.FromSeconds(60);

    /// <summary>An endpoint on this machine (localhost or a loopback address).</summary>
    public static bool IsLocalEndpoint(string endpoint) =>
        Uri.TryCreate(endpoint, UriKind.Absolute, out var uri) && uri.IsLoopback;

    /// <summary>The single running terminal of the data directory; null for a remote endpoint,
    /// no such process or more than one.</summary>
    public static LocalMt5Target? Find(string endpoint, string? dataDirectory) =>
        IsLocalEndpoint(endpoint) && dataDirectory is not null ? FindByDataDirectory(dataDirectory) : null;

    internal static LocalMt5Target? FindByDataDirectory(string dataDirectory)
    {
        string installDirectory;
        try
        {
            var origin = Path.Combine(dataDirectory, "origin.txt");
            installDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(
                File.Exists(origin) ? File.ReadAllText(origin).Trim() : dataDirectory));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return null;
        }
        var found = new List<LocalMt5Target>();
        foreach (var name in new[] { "terminal64", "terminal" })
        {
            var processes = Process.GetProcessesByName(name);
            try
            {
                foreach (var process in processes)
                {
                    try
                    {
                        var executable = process.MainModule?.FileName;
                        if (executable is not null && string.Equals(Path.GetDirectoryName(executable),
                                installDirectory, StringComparison.OrdinalIgnoreCase))
                            found.Add(new LocalMt5Target(process.Id, process.StartTime, executable, dataDirectory));
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception
                                                   or NotSupportedException) { }
                }
            }
            finally
            {
                foreach (var process in processes) process.Dispose();
            }
        }
        return found.Count == 1 ? found[0] : null;
    }

    /// <summary>
    /// MT5 lists a copied script once it rescans its MQL5 folder; touching the Scripts folder's
    /// write time prompts that scan. False when no terminal of the data directory runs here.
    /// </summary>
    public static bool TryRefreshScripts(string endpoint, string dataDirectory)
    {
        if (Find(endpoint, dataDirectory) is null) return false;
        try
        {
            Directory.SetLastWriteTimeUtc(Path.Combine(dataDirectory, "MQL5", "Scripts"), DateTime.UtcNow);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>Sets the trading permissions in the configuration of the stopped terminal.</summary>
    public static Task<Mt5ConfigurationRepair> RepairStoppedTerminalAsync(LocalMt5Target target, CancellationToken ct) =>
        Mt5TradingConfiguration.RepairStoppedTerminalAsync(target.DataDirectory, ct);

    /// <summary>
    /// Closes the terminal normally, runs <paramref name="whileStopped"/> once it has exited, and
    /// starts it again. Refuses a process that is no longer the one found (id and start time).
    /// </summary>
    public static async Task RestartAsync(LocalMt5Target target, Func<CancellationToken, Task> whileStopped,
        CancellationToken ct)
    {
        using (var process = Process.GetProcessById(target.ProcessId))
        {
            if (process.StartTime != target.StartedAt)
                throw new McpOperationRejectedException("MT5 进程已变化，未重启");
            process.CloseMainWindow();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ExitTimeout);
            try { await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new McpOperationRejectedException("MT5 未能正常退出，请手动关闭后重试");
            }
        }
        try
        {
            await whileStopped(ct).ConfigureAwait(false);
        }
        finally
        {
            // The terminal is started again even when the work in between failed.
            var install = Path.GetDirectoryName(target.Executable)!;
            var portable = string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.DataDirectory)),
                install, StringComparison.OrdinalIgnoreCase);
            using var started = Process.Start(new ProcessStartInfo
            {
                FileName = target.Executable,
                WorkingDirectory = install,
                Arguments = portable ? "/portable" : "",
                UseShellExecute = true
            });
        }
    }
}

/// <summary>Prepares a local terminal to start the program's scripts.</summary>
internal static class Mt5Setup
{
    /// <summary>
    /// Restarts the terminal of the data directory with algorithmic trading enabled in its
    /// configuration, so it reloads its scripts and can start them. False when no single local
    /// terminal runs there, or when restarting is not allowed.
    /// </summary>
    public static bool EnsureAutoStartup(string dataDirectory, bool restart)
    {
        if (!restart || LocalMt5Terminal.FindByDataDirectory(dataDirectory) is not { } target) return false;
        LocalMt5Terminal.RestartAsync(target, token => LocalMt5Terminal.RepairStoppedTerminalAsync(target, token),
            CancellationToken.None).GetAwaiter().GetResult();
        return true;
    }
}
