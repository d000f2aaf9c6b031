/*
 * Connects the app to one MT5 terminal instance and confirms it is live before returning a
 * connection. ConnectAsync picks the target: a preferred one, optionally only if its terminal is
 * already running, otherwise whatever the picker delegate returns. ConnectTargetAsync then claims
 * that instance's MQL5/Files folder through InstanceClaimStore, optionally launches the terminal,
 * and polls a private Mt5Bridge until the EA writes a fresh status reporting positions. The claim
 * stays held on success and is released on failure, timeout or cancellation.
 */
using System.IO;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// FilesDir may be blank; ConnectTargetAsync then resolves it from InstallDir.
/// </summary>
public sealed record Mt5ConnectionTarget(string InstallDir, string FilesDir);

public sealed record Mt5Connection(
    Mt5ConnectionTarget Target,
    StatusSnapshot Status);

public sealed record Mt5HistorySession(
    long Account,
    long Generation);

public sealed class Mt5ConnectionService
{
    private readonly InstanceClaimStore _claims;
    /// <summary>
    /// Picker used when there is no usable preferred target; a null result makes ConnectAsync
    /// return null.
    /// </summary>
    private readonly Func<Mt5ConnectionTarget?> _select;
    /// <summary>
    /// Null delegates fall back at use to Mt5Launcher.TryLaunch, a 45-second wait,
    /// Mt5Launcher.IsAlreadyRunning and Mt5LogCleaner.CleanFromFilesDir.
    /// </summary>
    private readonly Func<string, bool>? _launch;
    private readonly TimeSpan? _readyTimeout;
    private readonly Func<string, bool>? _isRunning;
    private readonly Action<string>? _cleanLogs;

    public Mt5ConnectionService(
        InstanceClaimStore claims,
        Func<Mt5ConnectionTarget?> select,
        Func<string, bool>? launch = null,
        TimeSpan? readyTimeout = null,
        Func<string, bool>? isRunning = null,
        Action<string>? cleanLogs = null)
    {
        _claims = claims;
        _select = select;
        _launch = launch;
        _readyTimeout = readyTimeout;
        _isRunning = isRunning;
        _cleanLogs = cleanLogs;
    }

    /// <summary>
    /// runningOnly: only connect a terminal already running — never launch.
    /// Explicit 连接 (runningOnly=false) may launch.
    /// </summary>
    public async Task<Mt5Connection?> ConnectAsync(
        CancellationToken ct = default,
        Mt5ConnectionTarget? preferredTarget = null,
        bool runningOnly = false)
    {
        ct.ThrowIfCancellationRequested();
        if (runningOnly)
        {
            // With no preferred target, or when its terminal is not running, this returns null
            // instead of opening the picker or launching.
            if (preferredTarget == null
                || !(_isRunning is null ? Mt5Launcher.IsAlreadyRunning(preferredTarget.InstallDir) : _isRunning(preferredTarget.InstallDir)))
                return null;
            // The status file must still be written after this call starts, so the running EA has
            // to refresh it before the connection counts.
            return await ConnectTargetAsync(preferredTarget, ct, launchTerminal: false);
        }

        if (preferredTarget != null)
        {
            // Caller cancellation is rethrown; any other failure falls through to the picker
            // unless ct was cancelled meanwhile.
            try { return await ConnectTargetAsync(preferredTarget, ct); }
            catch (OperationCanceledException) { throw; }
            catch
            {
                // A saved terminal can have been moved or uninstalled since
                // startup: let the explicit picker choose again.
                ct.ThrowIfCancellationRequested();
            }
        }

        var target = _select();
        if (target == null) return null;
        return await ConnectTargetAsync(target, ct);
    }

    private async Task<Mt5Connection?> ConnectTargetAsync(
        Mt5ConnectionTarget target,
        CancellationToken ct,
        bool launchTerminal = true)
    {
        ct.ThrowIfCancellationRequested();

        // Resolving up front lets the folder be claimed before launch when it is already known;
        // ResolveFilesDir may still return null.
        target = target with {
            FilesDir = string.IsNullOrWhiteSpace(target.FilesDir) ? ResolveFilesDir(target.InstallDir) : target.FilesDir };
        bool claimed = false;
        try
        {
            if (!string.IsNullOrWhiteSpace(target.FilesDir))
            {
                // A claim failure throws with claimed still false, so the catch blocks release
                // nothing.
                if (!_claims.TryClaim(target.FilesDir)) throw new InvalidOperationException("所选 MT5 实例已被其他程序占用或无法锁定，请选择其他实例");
                claimed = true;
                AutoEaSync.SyncIfDifferent(target.FilesDir);
            }
            // Captured before launch so that only status writes from this attempt are accepted in
            // the loop.
            var startedAtUtc = DateTime.UtcNow;
            if (launchTerminal)
            {
                var launch = _launch ?? Mt5Launcher.TryLaunch;
                if (!launch(target.InstallDir))
                {
                    throw new InvalidOperationException("MT5 启动失败，请检查所选安装目录");
                }
            }

            // Linked to ct so the catch filter can tell them apart: cancellation while ct is still
            // clear means the ready timeout fired.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(_readyTimeout ?? TimeSpan.FromSeconds(45));
            // Private validation reader, separate from the running app's bridge.
            var probe = new Mt5Bridge(new AppSettings(), explicitBindingOnly: true);
            var poller = new StatusPoller(probe);
            while (true)
            {
                timeout.Token.ThrowIfCancellationRequested();
                // While FilesDir is null it is re-resolved on every pass, so a data folder that
                // appears after launch is picked up and claimed late.
                var files = target.FilesDir ?? ResolveFilesDir(target.InstallDir);
                if (!string.IsNullOrWhiteSpace(files) && Directory.Exists(files))
                {
                    if (!claimed)
                    {
                        if (!_claims.TryClaim(files)) throw new InvalidOperationException("所选 MT5 实例已被其他程序占用或无法锁定");
                        claimed = true;
                        AutoEaSync.SyncIfDifferent(files);
                    }

                    target = target with { FilesDir = files };
                    probe.BindFilesDir(files);
                        // Only a status file written after this attempt started counts.
                        if (File.GetLastWriteTimeUtc(probe.StatusPath) >= startedAtUtc)
                        {
                            var polled = poller.ReadNow();
                            // Connected once the EA reports that positions are available.
                            if (polled != null && polled.PositionsAvailable)
                            {
                                ct.ThrowIfCancellationRequested();

                                // 连上后清理残留日志。
                                (_cleanLogs ?? ((path) => Mt5LogCleaner.CleanFromFilesDir(path)))(target.FilesDir);

                                // The claim is not released here; it stays held for the returned
                                // connection.
                                return new Mt5Connection(target, polled);
                            }
                        }
                }

                // With the default 45-second limit this 250 ms wait allows about 180 polls before
                // timing out.
                await Task.Delay(250, timeout.Token);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The timeout is reported as an InvalidOperationException with guidance rather than as
            // cancellation.
            if (claimed) _claims.Release();
            throw new InvalidOperationException("等待 MT5 连接超时，请登录交易账号并在图表加载 AutoEA 后重试");
        }
        catch
        {
            // Covers claim failure, launch failure and caller cancellation: the claim is released
            // and the original exception propagates.
            if (claimed) _claims.Release();
            throw;
        }
    }

    // MT5 data dir (MQL5/Files) handling. A terminal's own MQL5/Files folder
    // wins; otherwise only the scanned instance with the same install dir is
    // used, never simply the first discovered installation. If none is found
    // the caller keeps probing until its bounded wait times out.
    private static string? ResolveFilesDir(string installDir)
    {
        var local = Path.Combine(installDir, "MQL5", "Files");
        if (Directory.Exists(local))
            return local;
        // Both paths are made absolute, stripped of a trailing separator and compared ignoring
        // case, so C:\MT5\ matches c:\mt5; with no match the result is null.
        var expected = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));
        return Mt5InstanceScanner.Scan()
            .FirstOrDefault(instance => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(instance.InstallDir)),
                expected,
                StringComparison.OrdinalIgnoreCase))?.FilesDir;
    }
}
