using System.Text.Json.Serialization;

namespace AiTrader.Models;

/// <summary>旧版 prompts/sets.json 中的一项（迁移到 prompt_sets 时读取）。</summary>
public sealed class PromptSetInfo
{
    /// <summary>集的目录名（sets/&lt;Id&gt;/），迁移后作为导入标识。</summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Timeframes { get; set; } = "";
    public string Template { get; set; } = "";

    // Older files may hold the kind as its name or as its number; both are read.
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public PromptSetKind Kind { get; set; } = PromptSetKind.Custom;
}
