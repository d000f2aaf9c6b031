/*
 * Reads an older prompt layout in which sets.json indexes prompt sets and each set's per-role text
 * sits in a folder named by the set's Id under "sets". Read turns every index entry into a
 * LegacySetImport and loads each role through ReadRole. MarkMigrated renames the index, after
 * which HasLegacyTree reports false and Read returns an empty list, so Read must come first.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using AiTrader.Models;

namespace AiTrader.Services.Data;

public static class PromptSetFileMigration
{
    public static bool HasLegacyTree(string promptsDir)
        => File.Exists(Path.Combine(promptsDir, "sets.json"));

    /// <summary>
    /// Any role outside the three listed falls back to the analysis file name.
    /// </summary>
    private static string RoleFileName(PromptRole role) => role switch
    {
        PromptRole.Analysis => "AI分析提示词.txt",
        PromptRole.Risk => "AI风控提示词.txt",
        PromptRole.Monitor => "AI监控提示词.txt",
        _ => "AI分析提示词.txt",
    };

    public static List<LegacySetImport> Read(string promptsDir)
    {
        var result = new List<LegacySetImport>();
        var indexPath = Path.Combine(promptsDir, "sets.json");
        if (!File.Exists(indexPath)) return result;

        // A JSON null literal is turned into an exception here; malformed JSON already throws from
        // the deserializer.
        var infos = JsonSerializer.Deserialize<List<PromptSetInfo>>(File.ReadAllText(indexPath, Encoding.UTF8))
            ?? throw new InvalidDataException("sets.json 解析为空: " + indexPath);

        var setsDir = Path.Combine(promptsDir, "sets");
        foreach (var info in infos)
        {
            result.Add(new LegacySetImport
            {
                Slug = info.Id,
                Name = info.Name,
                Timeframes = info.Timeframes,
                Template = info.Template,
                Kind = info.Kind.ToString(),
                Analysis = ReadRole(setsDir, info, PromptRole.Analysis),
                Risk = ReadRole(setsDir, info, PromptRole.Risk),
                Monitor = ReadRole(setsDir, info, PromptRole.Monitor),
            });
        }
        return result;
    }

    public static void MarkMigrated(string promptsDir)
    {
        var src = Path.Combine(promptsDir, "sets.json");
        if (!File.Exists(src)) return;
        var dst = src + ".migrated";
        try
        {
            // An earlier .migrated file is replaced. Any failure is swallowed, leaving sets.json
            // in place, so the tree still counts as legacy.
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(src, dst);
        }
        catch
        {
        }
    }

    private static string? ReadRole(string setsDir, PromptSetInfo info, PromptRole role)
    {
        var path = Path.Combine(setsDir, info.Id, RoleFileName(role));
        if (!File.Exists(path)) return null;
        var text = File.ReadAllText(path, Encoding.UTF8);
        // A missing file and a whitespace-only file both give null.
        return string.IsNullOrWhiteSpace(text) ? null : text;
    }
}
