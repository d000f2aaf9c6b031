/*
 * Builds a PDF of a generated order plan: it loads an optional logo, converts each chart image to
 * PNG bytes, then lays out A4 pages with a header shown once, the charts in order, a five-column
 * order table and a Markdown explanation, followed by a page-numbered footer. A logo load failure
 * or a chart conversion failure is swallowed, so that item is simply left out and the export still
 * runs. The Markdown rendering is delegated to PdfReportExporter, while HeaderCell and BodyCell
 * give the table cells one shared bordered style.
 */
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace AiTrader.Services;

/// <summary>把生成的挂单方案 + 图表 + 分析面板内容导出为一份 PDF。
/// 复用 PdfReportExporter 的 Logo 与 Markdown 渲染，版式是多图。</summary>
public static class LayoutPlanPdfExporter
{
    public static void Export(string outPath, LayoutPlanExport plan, DateTime generatedAt)
    {
        byte[]? logoBytes;
        // Any exception here leaves the logo null, and the header then drops both the logo and its
        // 8-point spacer instead of failing the export.
        try { logoBytes = PdfReportExporter.LoadLogoBytes(); } catch { logoBytes = null; }

        // 把每张图表转成 PNG 字节
        var charts = new List<(string Timeframe, byte[] Bytes)>();
        foreach (var c in plan.Charts)
        {
            // A chart whose image cannot be converted is skipped without notice, and the others
            // keep their order.
            try { charts.Add((c.Timeframe, ImageStitcher.ToPngBytes(c.Image))); } catch { }
        }

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36f);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(s => s.FontFamily("Microsoft YaHei").FontSize(11).FontColor("#1F2937"));

                // 页头：logo + 标题 + 生成时间 + 副标题 + 分隔线
                page.Header().ShowOnce().Column(col =>
                {
                    col.Item().Row(row =>
                    {
                        if (logoBytes is not null)
                        {
                            row.ConstantItem(24).Height(24).AlignMiddle().Image(logoBytes);
                            row.ConstantItem(8);
                        }
                        row.RelativeItem().AlignMiddle()
                            .Text("牛牛AI · 挂单方案").FontSize(20).Bold().FontColor("#C8960A");
                        // The timestamp is printed as given in a fixed 220-point right-aligned
                        // slot, with no time zone conversion.
                        row.ConstantItem(220).AlignMiddle().AlignRight().Text(t =>
                        {
                            t.Span("生成时间：").FontColor("#6B7280");
                            t.Span(generatedAt.ToString("yyyy-MM-dd HH:mm:ss")).FontColor("#111827");
                        });
                    });
                    // The subtitle line is added only when the subtitle is not blank.
                    if (!string.IsNullOrWhiteSpace(plan.Subtitle))
                    {
                        col.Item().PaddingTop(2).Text(plan.Subtitle!).FontSize(10).FontColor("#6B7280");
                    }
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor("#E5E7EB");
                });

                page.Content().PaddingVertical(10).Column(col =>
                {
                    // Sets a 14-point gap between each chart block, the plan table and the
                    // explanation.
                    col.Spacing(14);

                    // 图表：按顺序排下来
                    foreach (var (timeframe, bytes) in charts)
                    {
                        col.Item().Column(c =>
                        {
                            // A blank timeframe leaves just the base heading, and otherwise the
                            // timeframe is appended after a separator.
                            var head = string.IsNullOrWhiteSpace(timeframe) ? "K 线图" : $"K 线图 · {timeframe}";
                            c.Item().Text(head).Bold().FontSize(13).FontColor("#111827");
                            // FitWidth scales each image to the column width inside the 4-point
                            // padded border.
                            c.Item().PaddingTop(4).Border(1).BorderColor("#E5E7EB").Padding(4)
                                .Image(bytes).FitWidth();
                        });
                    }

                    // 挂单方案卡片
                    col.Item().Column(c =>
                    {
                        c.Item().Text("挂单方案").Bold().FontSize(13).FontColor("#111827");
                        c.Item().PaddingTop(4).Table(table =>
                        {
                            // There are five equal columns and cells fill row by row, so the five
                            // header cells make the first row and the five body cells the second,
                            // and adding or dropping a cell shifts every later value.
                            table.ColumnsDefinition(cd =>
                            {
                                cd.RelativeColumn(); cd.RelativeColumn(); cd.RelativeColumn();
                                cd.RelativeColumn(); cd.RelativeColumn();
                            });
                            HeaderCell(table, "方向");
                            HeaderCell(table, "入场价");
                            HeaderCell(table, "止损");
                            HeaderCell(table, "止盈");
                            HeaderCell(table, "手数");
                            // Precision comes from Digits clamped to 0..8. For example, Digits 5
                            // gives "F5", so 1.2345678 prints as 1.23457, while -1 gives "F0" and
                            // 12 gives "F8". The invariant culture keeps a dot decimal separator
                            // whatever the machine locale.
                            var prec = "F" + Math.Clamp(plan.Digits, 0, 8);
                            BodyCell(table, plan.Direction, bold: true);
                            BodyCell(table, plan.Entry.ToString(prec, CultureInfo.InvariantCulture));
                            BodyCell(table, plan.Sl.ToString(prec, CultureInfo.InvariantCulture));
                            BodyCell(table, plan.Tp.ToString(prec, CultureInfo.InvariantCulture));
                            // Volume always gets two decimals, so 0.1 prints as 0.10.
                            BodyCell(table, plan.Volume.ToString("F2", CultureInfo.InvariantCulture));
                        });
                    });

                    // 分析说明（右侧面板里的 Markdown 文本）
                    col.Item().Column(c =>
                    {
                        c.Item().Text("分析说明").Bold().FontSize(13).FontColor("#111827");
                        // The explanation Markdown is rendered into this padded, bordered inner
                        // column.
                        c.Item().PaddingTop(4).Border(1).BorderColor("#E5E7EB").Padding(12)
                            .Column(col2 => PdfReportExporter.RenderMarkdown(col2, plan.Explanation));
                    });
                });

                // The footer reads label, current page, slash, total pages, and it repeats on
                // every page.
                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("牛牛AI · ").FontColor("#9CA3AF");
                    t.CurrentPageNumber().FontColor("#9CA3AF");
                    t.Span(" / ").FontColor("#9CA3AF");
                    t.TotalPages().FontColor("#9CA3AF");
                });
            });
        });

        // The title metadata is attached before the PDF is written to outPath.
        doc.WithMetadata(new DocumentMetadata { Title = "牛牛AI挂单方案" })
           .GeneratePdf(outPath);
    }

    private static void HeaderCell(TableDescriptor table, string text)
    {
        table.Cell().Background("#F3F4F6").Border(1).BorderColor("#E5E7EB")
            .Padding(6).Text(text).FontSize(10).Bold().FontColor("#374151");
    }

    /// <summary>
    /// Only the direction cell passes bold, and the other body cells stay regular weight.
    /// </summary>
    private static void BodyCell(TableDescriptor table, string text, bool bold = false)
    {
        var t = table.Cell().Border(1).BorderColor("#E5E7EB").Padding(6)
            .Text(text).FontSize(11).FontColor("#111827");
        if (bold) t.Bold();
    }
}
