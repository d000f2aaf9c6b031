/*
 * Polls a trade-failure file from the bridge once a second on the WPF dispatcher. It raises Failed
 * for each JSON line that parses and Error for read or parse problems. Nothing happens while the
 * bridge has an MCP connection or no files directory. The file is read with shared access and its
 * length recorded, so that it is deleted only when nothing has been appended since the read.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Threading;
using AiTrader.Models;

namespace AiTrader.Services;

public sealed class TradeFailurePoller
{
    private readonly Mt5Bridge _bridge;
    private readonly DispatcherTimer _timer;

    /// <summary>发现一条交易失败记录时触发。</summary>
    public event Action<TradeFailure>? Failed;

    /// <summary>轮询过程的运行时错误（IO / JSON 解析等），不影响后续轮询。</summary>
    public event Action<string>? Error;

    public TradeFailurePoller(Mt5Bridge bridge)
    {
        _bridge = bridge;
        // Background priority keeps polling behind input and rendering, and ticks run on the
        // dispatcher thread that created the poller, so both events are raised there.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _timer.Tick += OnTick;
    }

    public void Start() => _timer.Start();

    public void Stop() => _timer.Stop();

    private void OnTick(object? sender, EventArgs e)
    {
        // MCP 模式下不读取本地交易失败文件，跳过轮询
        if (_bridge.Mcp != null) return;
        if (_bridge.FilesDir == null) return;

        var path = _bridge.TradeFailurePath;
        if (!File.Exists(path)) return;

        string content;
        long readLength;
        try
        {
            // 用共享读取的方式读完后再交给反序列化
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(fs))
            {
                content = reader.ReadToEnd();
                // The stream position after ReadToEnd is the byte count consumed, which
                // FileLengthIs later compares to detect appends.
                readLength = fs.Position;
            }
        }
        catch (IOException)
        {
            // 文件暂时不可读，下一个 tick 再读一次即可
            return;
        }
        catch (Exception ex)
        {
            Error?.Invoke($"tradeFaild.flag 读取异常: {ex.Message}");
            return;
        }

        // A blank file is removed only if its length is still the length that was read.
        if (string.IsNullOrWhiteSpace(content))
        {
            if (FileLengthIs(path, readLength)) TryDelete(path);
            return;
        }

        // One JSON object is expected per line; a trailing \r is trimmed so files with CRLF
        // endings parse.
        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var anyEmitted = false;
        foreach (var raw in lines)
        {
            var line = raw.Trim().TrimEnd('\r');
            if (line.Length == 0) continue;
            try
            {
                var item = JsonSerializer.Deserialize<TradeFailure>(line);
                // A line that deserializes to null is skipped and does not count as reported.
                if (item == null) continue;
                Failed?.Invoke(item);
                anyEmitted = true;
            }
            catch (JsonException ex)
            {
                Error?.Invoke($"tradeFaild.flag 行解析失败: {ex.Message} | 内容: {line}");
            }
        }

        // The file is deleted only when at least one line was reported and it has not grown since
        // it was read. A file with only bad lines stays and raises the same Error on every tick; a
        // file that is deleted later may repeat lines already reported.
        if (anyEmitted && FileLengthIs(path, readLength))
        {
            TryDelete(path);
        }
    }

    private static bool FileLengthIs(string path, long length)
    {
        try
        {
            // A file that has vanished throws FileNotFoundException, an IOException, so this
            // returns false and no delete is attempted.
            return new FileInfo(path).Length == length;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
            // 文件可能正被占用，先跳过，下个 tick 继续扫
        }
        catch
        {
        }
    }
}
