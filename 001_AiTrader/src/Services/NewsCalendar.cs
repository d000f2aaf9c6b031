using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// Loads the news.json event list and answers whether trading falls inside a news blackout window.
/// </summary>
public sealed class NewsCalendar
{
    private readonly Mt5Bridge _bridge;
    private DateTime _cacheMtime;
    private DateTime _cacheExpiresAt;
    private List<NewsEvent> _cache = new();

    public NewsCalendar(Mt5Bridge bridge) { _bridge = bridge; }

    public IReadOnlyList<NewsEvent> Load()
    {
        if (_bridge.Mcp == null && _bridge.FilesDir is null) return Array.Empty<NewsEvent>();
        // When the bridge has Mcp, the file is read from the app's data directory; otherwise it is
        // read from the bridge's MT5 Files directory.
        var path = Path.Combine(_bridge.Mcp != null ? AppPaths.DataDir : _bridge.FilesDir!, "news.json");
        if (!File.Exists(path))
        {
            _cache = new();
            _cacheExpiresAt = DateTime.UtcNow.AddSeconds(60);
            return _cache;
        }
        var mtime = File.GetLastWriteTimeUtc(path);
        // The cache is reused only while it is unexpired and the file's time is unchanged. A
        // rewrite within 60 s forces a reload, and an unchanged file is re-read every 60 s.
        if (DateTime.UtcNow < _cacheExpiresAt && mtime == _cacheMtime) return _cache;
        try
        {
            // Sharing ReadWrite lets this read proceed while a writer still holds the file open.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sr = new StreamReader(fs);
            var json = sr.ReadToEnd();
            _cache = string.IsNullOrWhiteSpace(json)
                ? new()
                : JsonSerializer.Deserialize<List<NewsEvent>>(json) ?? new();
            _cacheMtime = mtime;
            _cacheExpiresAt = DateTime.UtcNow.AddSeconds(60);
        }
        catch
        {
            // The recorded mtime is left as it was, so later calls read the file again unless its
            // time equals the last one that parsed.
            _cache = new();
            _cacheExpiresAt = DateTime.UtcNow.AddSeconds(60);
        }
        return _cache;
    }

    public bool IsBlockedNow(NewsFilterOptions opts, DateTime nowBeijing, out string? reason)
    {
        reason = null;
        if (opts is null || !opts.Enabled) return false;
        var all = Load();
        if (all.Count == 0) return false;
        // Negative settings are clamped to zero. For example, with before = 30 and after = 15, an
        // event at 20:30 blocks from 20:00 to 20:45, both ends inclusive.
        var before = TimeSpan.FromMinutes(Math.Max(0, opts.BeforeMinutes));
        var after = TimeSpan.FromMinutes(Math.Max(0, opts.AfterMinutes));
        foreach (var ev in all)
        {
            if (!CurrencyAllowed(opts, ev.Currency)) continue;
            if (!EventAllowed(opts, ev.Event)) continue;
            var t = ev.Time;
            if (t is null) continue;
            // ev.Time is compared directly with nowBeijing, with no time-zone conversion. The
            // first event that matches supplies the reason.
            if (nowBeijing >= t.Value - before && nowBeijing <= t.Value + after)
            {
                reason = $"新闻窗口阻塞：{ev.Currency} {ev.Event} @ {t.Value:HH:mm}";
                return true;
            }
        }
        return false;
    }

    private static bool CurrencyAllowed(NewsFilterOptions o, string? currency)
    {
        // Only these five currency codes can pass, after trimming and upper-casing. A null or
        // unknown currency is always filtered out.
        return (currency ?? "").Trim().ToUpperInvariant() switch
        {
            "USD" => o.UseUsd, "EUR" => o.UseEur, "GBP" => o.UseGbp,
            "JPY" => o.UseJpy, "CNY" => o.UseCny, _ => false,
        };
    }

    private static bool EventAllowed(NewsFilterOptions o, string? evt)
    {
        // This is a substring match, so "US CPI m/m" passes when UseCpi is set. An event must pass
        // both this check and the currency check.
        var n = (evt ?? "").ToUpperInvariant();
        if (o.UseNfp && n.Contains("NFP")) return true;
        if (o.UseFomc && n.Contains("FOMC")) return true;
        if (o.UseCpi && n.Contains("CPI")) return true;
        return false;
    }
}
