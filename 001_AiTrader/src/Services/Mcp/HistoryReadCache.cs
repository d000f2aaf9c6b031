using System.Text.Json;

namespace AiTrader.Services.Mcp;

/// <summary>
/// Progress of the windowed MT5 history reads of one account and range: per tool, the windows
/// still to read and the rows already accepted. With a checkpoint path every step is saved, so an
/// interrupted read resumes where it stopped; a checkpoint of another account or range is ignored.
/// </summary>
internal sealed class HistoryReadCache
{
    private readonly string? _path;
    private readonly Checkpoint _state;

    private HistoryReadCache(string? path, Checkpoint state)
    {
        _path = path;
        _state = state;
    }

    public static HistoryReadCache Open(string? checkpointPath, long account, DateTime? from, DateTime to)
    {
        Checkpoint? saved = null;
        if (checkpointPath is not null && File.Exists(checkpointPath))
        {
            try { saved = JsonSerializer.Deserialize<Checkpoint>(File.ReadAllText(checkpointPath)); }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException) { }
        }
        if (saved is null || saved.Account != account || saved.From != from || saved.To != to)
            saved = new Checkpoint { Account = account, From = from, To = to };
        return new HistoryReadCache(checkpointPath, saved);
    }

    /// <summary>The progress of one tool; a new one starts with the whole range pending.</summary>
    public HistoryToolProgress GetTool(string tool, int fields)
    {
        if (!_state.Tools.TryGetValue(tool, out var progress) || progress.Rows.Count != fields)
        {
            progress = new HistoryToolProgress
            {
                Pending = [new HistoryWindow(_state.From, _state.To)],
                Rows = Enumerable.Range(0, fields).Select(_ => new List<JsonElement>()).ToList()
            };
            _state.Tools[tool] = progress;
        }
        return progress;
    }

    /// <summary>Writes the checkpoint (through a temporary file); nothing without a path.</summary>
    public async Task SaveAsync(CancellationToken ct)
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(_state), ct).ConfigureAwait(false);
        File.Move(temporary, _path, overwrite: true);
    }

    private sealed class Checkpoint
    {
        public long Account { get; set; }
        public DateTime? From { get; set; }
        public DateTime To { get; set; }
        public Dictionary<string, HistoryToolProgress> Tools { get; set; } = new();
    }
}

internal sealed class HistoryToolProgress
{
    /// <summary>Windows still to read; the last one is read next.</summary>
    public List<HistoryWindow> Pending { get; set; } = [];
    /// <summary>Accepted rows, one list per requested array.</summary>
    public List<List<JsonElement>> Rows { get; set; } = [];
}

/// <summary>A broker-time window; From null reads from the start of history.</summary>
internal sealed record HistoryWindow(DateTime? From, DateTime To);
