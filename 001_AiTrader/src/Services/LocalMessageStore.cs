/*
 * Keeps each customer's messages in a JSON file named by the SHA-256 hex of the trimmed,
 * uppercased customer, so case variants share a file. Every operation reads the whole file,
 * changes the list and rewrites it while holding this instance's lock. Changed fires after the
 * lock is released, and only when something changed. Reading a message deletes it, so any stored
 * message counts as unread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AiTrader.Services;

/// <summary>Per-customer local message store in the app data directory.</summary>
public sealed class LocalMessageStore
{
    private readonly object _gate = new();
    private readonly string _path;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public event Action? Changed;

    public LocalMessageStore(string customer, string? dataDirectory = null)
    {
        // Because input is trimmed and uppercased first, " abc" and "ABC" map to the same path,
        // and a blank or null customer throws.
        var normalized = (customer ?? "").Trim().ToUpperInvariant();
        if (normalized.Length == 0) throw new ArgumentException("Customer 不能为空", nameof(customer));
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized)));
        _path = System.IO.Path.Combine(dataDirectory ?? AppPaths.DataDir, "messages", hash + ".json");
        // The folder is created up front so WriteAll can place its temp file beside the target.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
    }

    public bool HasUnread { get { lock (_gate) return ReadAll().Count > 0; } }

    public IReadOnlyList<LocalMessage> Recent()
    {
        // Returns a snapshot array with the newest first.
        lock (_gate) return ReadAll().OrderByDescending(x => x.CreatedAtUtc).ToArray();
    }

    public void Add(string type, string title, string body)
    {
        lock (_gate)
        {
            var rows = ReadAll();
            rows.Add(new LocalMessage(Guid.NewGuid().ToString("N"), DateTime.UtcNow, type, title, body));
            WriteAll(rows);
        }
        // The event is raised outside the lock, so handlers run without blocking other callers.
        Changed?.Invoke();
    }

    public bool MarkRead(string id)
    {
        bool changed;
        lock (_gate)
        {
            var rows = ReadAll();
            // Ids are matched ordinally, and an unknown id writes nothing and returns false.
            changed = rows.RemoveAll(x => string.Equals(x.Id, id, StringComparison.Ordinal)) > 0;
            if (changed) WriteAll(rows);
        }
        if (changed) Changed?.Invoke();
        return changed;
    }

    public bool MarkAllRead()
    {
        lock (_gate)
        {
            // An already empty store returns false with no write and no event.
            if (ReadAll().Count == 0) return false;
            WriteAll(new List<LocalMessage>());
        }
        Changed?.Invoke();
        return true;
    }

    private List<LocalMessage> ReadAll()
    {
        // A missing file and malformed JSON both read as empty, so the next write replaces a
        // corrupt file, while other I/O errors propagate.
        if (!System.IO.File.Exists(_path)) return new List<LocalMessage>();
        try { return JsonSerializer.Deserialize<List<LocalMessage>>(System.IO.File.ReadAllText(_path)) ?? new List<LocalMessage>(); }
        catch (JsonException) { return new List<LocalMessage>(); }
    }

    private void WriteAll(List<LocalMessage> messages)
    {
        // Writing to a temp file and then moving it over the target means a failed write leaves
        // the previous file intact.
        var tmp = _path + ".tmp";
        System.IO.File.WriteAllText(tmp, JsonSerializer.Serialize(messages, JsonOptions));
        System.IO.File.Move(tmp, _path, true);
    }
}

public sealed record LocalMessage(string Id, DateTime CreatedAtUtc, string Type, string Title, string Body);
