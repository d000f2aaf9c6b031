/*
 * One screenshot of a multi-image run, tied to its run by RunClientGuid and ordered by ImageIndex;
 * Id is the row key.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace AiTrader.Models.Logs;

/// <summary>多图分析 run 的一张截图（analysis_images），(RunClientGuid, ImageIndex) 唯一。</summary>
[Table("analysis_images")]
public sealed class AnalysisImage
{
    public int Id { get; set; }
    public string RunClientGuid { get; set; } = "";
    public int ImageIndex { get; set; }
    public string Path { get; set; } = "";
}
