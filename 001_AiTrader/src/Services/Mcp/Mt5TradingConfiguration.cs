/*
 * Checks and repairs two integer options in an MT5 terminal's config folder: the Assistant
 * PermissionsTrade key in assistant.ini and the Experts Enabled key in common.ini. LoadAsync reads
 * both files into Setting records, keeping the raw bytes, detected encoding, decoded text and the
 * exact span of the value. ReadAsync compares each value with its expected number and reports the
 * result. RepairStoppedTerminalAsync rewrites only mismatched values in place, leaving the rest of
 * each file as it was.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace AiTrader.Services.Mcp;

/// <summary>
/// IsReady and NeedsRepair are both false when the files could not be read or parsed, so a caller
/// can tell an unverifiable config from a fixable one.
/// </summary>
internal sealed record Mt5ConfigurationCheck(
    bool IsReady,
    bool NeedsRepair,
    string Message);

internal sealed record Mt5ConfigurationRepair(
    IReadOnlyList<string> Backups);

internal static class Mt5TradingConfiguration
{
    public static async Task<Mt5ConfigurationCheck> ReadAsync(
        string dataDirectory, CancellationToken ct)
    {
        try
        {
            var values = await LoadAsync(dataDirectory, ct).ConfigureAwait(false);
            var issues = new List<string>();
            // Index 0 is the assistant.ini setting and index 1 the common.ini setting, matching
            // the order LoadAsync returns them.
            if (values[0].Value != values[0].Expected)
                issues.Add("MCP 执行权限配置未放行（即使 MT5 权限快照显示已允许，也会拒绝下单）");
            if (values[1].Value != values[1].Expected)
                issues.Add("MT5 算法交易开关未开启");
            return new Mt5ConfigurationCheck(
                issues.Count == 0,
                issues.Count > 0,
                issues.Count == 0
                    ? "MT5 交易权限配置检查通过"
                    : string.Join("；", issues));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or
                   InvalidDataException or DecoderFallbackException)
        {
            // Read, access, parse and decoding failures become a non-ready, non-repairable result
            // instead of an exception.
            return new Mt5ConfigurationCheck(
                false,
                false,
                "无法验证 MT5 交易配置，请检查当前终端的 MCP 权限和算法交易设置");
        }
    }

    public static async Task<Mt5ConfigurationRepair> RepairStoppedTerminalAsync(
        string dataDirectory, CancellationToken ct)
    {
        var values = await LoadAsync(dataDirectory, ct).ConfigureAwait(false);
        // Only mismatched settings are backed up and rewritten; if both already match, no files
        // are touched and the backup list is empty.
        var required = values.Where(f => f.Value != f.Expected).ToArray();

        // Write every backup before mutating any option, so a disk
        // problem cannot leave the terminal half-repaired.
        var backups = new List<string>();
        foreach (var setting in required)
        {
            // A fresh GUID suffix gives each backup a new name next to the original file.
            var backup = setting.Path + ".aitrader-backup-" + Guid.NewGuid().ToString("N");
            await File.WriteAllBytesAsync(backup, setting.Bytes, ct)
                .ConfigureAwait(false);
            backups.Add(backup);
        }

        try
        {
            foreach (var setting in required)
            {
                // This splices the new value over the captured span. For example, with text
                // "Enabled=0", the group sits at index 8 with length 1, so it becomes "Enabled=1".
                var updated = setting.Text.Remove(
                        setting.Match.Index, setting.Match.Length)
                    .Insert(setting.Match.Index,
                        setting.Expected.ToString(CultureInfo.InvariantCulture));
                // The preamble is prepended again because the decoded text excludes it, so a file
                // that had a BOM keeps it and one without a BOM stays without.
                var bytes = setting.Encoding.GetPreamble()
                    .Concat(setting.Encoding.GetBytes(updated)).ToArray();
                await File.WriteAllBytesAsync(setting.Path, bytes, ct)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            // A partial repair failure must not leave config files inconsistent.
            foreach (var setting in required)
                await File.WriteAllBytesAsync(
                    setting.Path, setting.Bytes, CancellationToken.None)
                    .ConfigureAwait(false);
            // Every required file gets its original bytes back, not just those already written,
            // and the original exception is rethrown.
            throw;
        }
        return new Mt5ConfigurationRepair(backups);
    }

    private static async Task<Setting[]> LoadAsync(
        string root, CancellationToken ct)
    {
        var assistant = await LoadSettingAsync(
            root, "assistant.ini", "Assistant", "PermissionsTrade", 0, ct)
            .ConfigureAwait(false);
        var common = await LoadSettingAsync(
            root, "common.ini", "Experts", "Enabled", 1, ct)
            .ConfigureAwait(false);
        return [assistant, common];
    }

    private static async Task<Setting> LoadSettingAsync(
        string root, string filename, string section, string name,
        int expected, CancellationToken ct)
    {
        var path = Path.Combine(root, "config", filename);
        var bytes = await File.ReadAllBytesAsync(path, ct).ConfigureAwait(false);
        // Text is read as UTF-8 by default, keeping a BOM only if the file had one, and switches
        // to UTF-16 LE or BE on those byte-order marks. Invalid bytes throw instead of being
        // replaced.
        Encoding encoding = new UTF8Encoding(
            bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }), true);
        if (bytes.AsSpan().StartsWith(new byte[] { 0xFF, 0xFE }))
            encoding = new UnicodeEncoding(false, true, true);
        else if (bytes.AsSpan().StartsWith(new byte[] { 0xFE, 0xFF }))
            encoding = new UnicodeEncoding(true, true, true);
        // The preamble length is zero for UTF-8 without a BOM, so nothing is skipped then.
        var text = encoding.GetString(
            bytes, encoding.Preamble.Length, bytes.Length - encoding.Preamble.Length);

        var headers = Regex.Matches(
            text, @"(?m)^[ \t]*\[([^\]\r\n]+)\][ \t]*\r?$").Cast<Match>().ToArray();
        var selectedHeaders = headers
            .Where(header => header.Groups[1].Value.Equals(
                section, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        if (selectedHeaders.Length != 1)
            throw new InvalidDataException(
                "MT5 configuration section is missing or ambiguous");

        var header = selectedHeaders[0];
        // The section ends at the next header after it, or at the end of the text if it is the
        // last section.
        var end = headers.FirstOrDefault(candidate => candidate.Index > header.Index)?.Index
            ?? text.Length;
        // Keys are matched case-insensitively, but only those starting after the selected header
        // line and before the section end count.
        var matches = Regex.Matches(
                text,
                @"(?m)^[ \t]*" + Regex.Escape(name) + @"[ \t]*=[ \t]*([^\r\n]*)",
                RegexOptions.IgnoreCase)
            .Cast<Match>()
            .Where(m => m.Index >= header.Index + header.Length
                        && m.Index < end)
            .ToArray();

        // Exactly one occurrence is required, holding an integer from 0 to 2; duplicates, blanks
        // or other numbers throw.
        if (matches.Length != 1
            || !int.TryParse(matches[0].Groups[1].Value.Trim(), out var value)
            || value is < 0 or > 2)
            throw new InvalidDataException(
                "MT5 configuration value is missing or ambiguous");
        // The capture group, not the whole line, is kept so that repair replaces only the value
        // characters.
        return new Setting(path, bytes, encoding, text, matches[0].Groups[1],
            value, expected);
    }

    private sealed record Setting(
        string Path,
        byte[] Bytes,
        Encoding Encoding,
        string Text,
        Group Match,
        int Value,
        int Expected);
}
