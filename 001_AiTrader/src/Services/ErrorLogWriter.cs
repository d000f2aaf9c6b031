/*
 * Appends timestamped lines to errors.log under AppPaths.LogsDir and creates the directory on
 * every write; a lock serialises concurrent writers on the same instance.
 */
using System;
using System.IO;
using System.Text;

namespace AiTrader.Services;

/// <summary>
/// 客户端本地错误日志：以追加方式写入日志目录下的 errors.log。
/// </summary>
public sealed class ErrorLogWriter
{
    private readonly object _gate = new();

    /// <summary>日志文件绝对路径。</summary>
    public string FilePath => Path.Combine(AppPaths.LogsDir, "errors.log");

    public void Write(string message)
    {
        // Blank or whitespace-only messages are dropped, so no line holding only a timestamp is
        // written.
        if (string.IsNullOrWhiteSpace(message)) return;
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}";
        lock (_gate)
        {
            var path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.AppendAllText(path, line + Environment.NewLine, new UTF8Encoding(false));
        }
    }
}
