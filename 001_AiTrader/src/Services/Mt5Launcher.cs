/*
 * Finds and starts an MT5 terminal. IsValidInstallDir only checks that the directory exists, and
 * PromptForInstallDir shows a folder picker that returns null on cancel. TryLaunch first calls
 * IsAlreadyRunning, so a terminal already running from that directory counts as success and no
 * second copy is started. If none is running, it starts terminal64.exe or, failing that,
 * terminal.exe. IsAlreadyRunning matches by comparing the folder of each running terminal
 * process's main module with the normalised install directory. Every exception inside TryLaunch,
 * including one from the running check, becomes false.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace AiTrader.Services;

public static class Mt5Launcher
{
    // 判断路径是否有效（用于界面显示）
    public static bool IsValidInstallDir(string? dir)
    {
        return !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir);
    }

    // 用于无硬编码路径时，提示用户选择文件夹
    public static string? PromptForInstallDir()
    {
        var dialog = new OpenFolderDialog
        {
            Title = "请选择 MetaTrader 5 安装目录"
        };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    // 带进程检查的启动逻辑
    public static bool TryLaunch(string installDir)
    {
        try
        {
            // —— 检查：是否已经运行 ——
            if (IsAlreadyRunning(installDir))
            {
                return true;   // 视为成功，无需重复启动
            }

            // The 64-bit executable is preferred, and terminal.exe is only the fallback.
            string exe = Path.Combine(installDir, "terminal64.exe");
            if (!File.Exists(exe))
                exe = Path.Combine(installDir, "terminal.exe");
            if (!File.Exists(exe))
                return false;

            var psi = new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = installDir,
                UseShellExecute = true
            };
            // Process.Start can return null when the shell reuses an existing process, and that is
            // treated as failure. Disposing the handle does not stop the terminal.
            using var proc = Process.Start(psi);
            return proc is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// 判断是否已有 MT5 terminal 进程运行且主模块路径与给定 installDir 一致。
    /// 遍历 terminal64 和 terminal 两种进程名，通过 Process.MainModule.FileName 获取完整路径进行对比。
    /// 忽略大小写，处理 Path.GetFullPath 后的规范化比较（兼容末尾斜杠差异）。
    /// 访问受限时跳过单个进程，不影响其它进程判断。
    /// </summary>
    public static bool IsAlreadyRunning(string installDir)
    {
        if (string.IsNullOrWhiteSpace(installDir))
            return false;

        // Making the path full and removing any trailing separator lets "C:\MT5\" and "C:\MT5"
        // compare equal with the process folder.
        string normalizedInstallDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installDir));

        // 需要检查的进程名列表（terminal64 优先于 terminal）
        var processNames = new[] { "terminal64", "terminal" };

        foreach (var processName in processNames)
        {
            // Every Process in the array is disposed in the finally block, even when a match
            // returns early.
            var processes = Process.GetProcessesByName(processName);
            try
            {
                foreach (var proc in processes)
                {
                    string? moduleFileName = null;
                    try
                    {
                        // 通过 MainModule.FileName 获取进程启动时的完整可执行路径
                        moduleFileName = proc.MainModule?.FileName;
                    }
                    catch
                    {
                        // 无权限访问该进程（如以更高权限运行），
                        // 跳过该进程，继续判断其它进程，不得中断整体逻辑
                        continue;
                    }

                    // MainModule can be null for some processes, and those cannot be matched.
                    if (moduleFileName is null)
                        continue;

                    string? procDir = Path.GetDirectoryName(moduleFileName);
                    if (procDir is null)
                        continue;

                    // Compared ordinally and ignoring case, following Windows path rules.
                    if (string.Equals(procDir, normalizedInstallDir, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            finally
            {
                foreach (var proc in processes)
                    proc.Dispose();
            }
        }

        return false;
    }
}
