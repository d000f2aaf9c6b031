// Stands in for QuestPDF, which the NuGet registry does not serve: page sizes and colours of
// QuestPDF.Helpers that AiTrader's PDF exporters use.
namespace QuestPDF.Helpers;

/// <summary>Page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
}

public static class Colors
{
    public const string White = "#FFFFFF";
}
