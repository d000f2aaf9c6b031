/*
 * Renders a list of conversation turns into one A4 PDF with QuestPDF and writes it to outPath. The
 * header, holding an optional logo, the title and the generation time, appears on the first page
 * only, and the footer shows the current and total page numbers. For each turn, the content column
 * gets a prompt box, one item per chart that converts to PNG through ImageStitcher.ToPngBytes, and
 * the Markdown reply, which RenderMarkdown lays out. Failures in loading the logo or converting a
 * chart are caught, so they only drop that image from the report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AiTrader.Services;

/// <summary>
/// 将整段对话（含每轮 AI 响应的 Markdown 文本与多张图表）渲染成一份 PDF 报告。
///
/// 每一轮包含：
///   ① 用户提问原文；
///   ② AI 返回的各张图表 PNG（按顺序排列，每张图一段）；
///   ③ AI 最终的 Markdown 文本回复，按轻量渲染规则转换为 PDF 排版。
///
/// 图片统一 <c>FitWidth()</c>，按可视宽度等比缩放。
/// </summary>
public static partial class PdfReportExporter
{
    public static void ExportConversation(
        string outPath,
        IReadOnlyList<(string Prompt, IReadOnlyList<BitmapSource> Charts, string Result)> turns,
        string modelName,
        DateTime generatedAt)
    {
        byte[]? logoBytes;
        // Any exception while reading the logo, not only a missing file, leaves logoBytes null,
        // and the header is then drawn without it.
        try { logoBytes = LoadLogoBytes(); } catch { logoBytes = null; }
        var doc = Document
            .Create(container =>
            {
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    page.Margin(36);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(s => s.FontFamily("Microsoft YaHei").FontSize(11).FontColor("#1F2937"));

                    // ShowOnce limits the header to the first page; later pages start directly
                    // with content.
                    page.Header().ShowOnce().Column(col =>
                    {
                        col.Item().Row(row =>
                        {
                            if (logoBytes is not null)
                            {
                                row.ConstantItem(24).Height(24).AlignMiddle().Image(logoBytes);
                                // An empty 8-point spacer separates logo and title; it is added
                                // only together with the logo, so otherwise the title starts at
                                // the left edge.
                                row.ConstantItem(8);
                            }
                            row.RelativeItem().AlignMiddle()
                                .Text("牛牛AI分析").FontSize(20).Bold().FontColor("#C8960A");
                            row.ConstantItem(220).AlignMiddle().AlignRight().Text(t =>
                            {
                                t.Span("生成时间：").FontColor("#6B7280");
                                t.Span(generatedAt.ToString("yyyy-MM-dd HH:mm:ss")).FontColor("#111827");
                            });
                        });
                        col.Item().PaddingTop(6).LineHorizontal(1).LineColor("#E5E7EB");
                    });

                    page.Content().PaddingVertical(10).Column(col =>
                    {
                        col.Spacing(14);

                        // 逐轮输出
                        int idx = 1;
                        // idx numbers the turns from 1 in input order and is increased at the end
                        // of each iteration.
                        foreach (var (prompt, charts, result) in turns)
                        {
                            col.Item().Column(c =>
                            {
                                c.Item().Text($"第 {idx} 轮 · 提问").FontSize(13).Bold().FontColor("#111827");
                                c.Item().PaddingTop(4).Border(1).BorderColor("#E5E7EB")
                                    .Background("#F9FAFB").Padding(10)
                                    .Text(string.IsNullOrWhiteSpace(prompt) ? "（空）" : prompt);
                            });

                            int chartOrder = 0;
                            // A null chart list is treated as empty, so that turn shows only the
                            // prompt and the reply.
                            foreach (var chart in charts ?? System.Array.Empty<BitmapSource>())
                            {
                                byte[]? pngBytes;
                                try { pngBytes = ImageStitcher.ToPngBytes(chart); }
                                catch { pngBytes = null; }
                                if (pngBytes is null) continue;
                                // A chart that fails to convert is skipped before chartOrder
                                // advances, so the numbers of the drawn charts stay consecutive.
                                chartOrder++;
                                // A single supplied chart gets a plain label; with two or more
                                // supplied, each label carries its position, so the second drawn
                                // chart is numbered 2.
                                string label = charts!.Count > 1
                                    ? $"图表 {chartOrder}"
                                    : "图表";
                                // Each chart is its own item of the outer column rather than part
                                // of the prompt block, so the 14-point column spacing separates it
                                // from its neighbours.
                                col.Item().Column(c =>
                                {
                                    c.Item().Text(label).FontSize(13).Bold().FontColor("#111827");
                                    // FitWidth 会按图片宽度等比缩放至列宽。
                                    c.Item().PaddingTop(4).Border(1).BorderColor("#E5E7EB")
                                        .Padding(4)
                                        .Image(pngBytes)
                                        .FitWidth();
                                });
                            }

                            col.Item().Column(c =>
                            {
                                c.Item().Text("AI 回复").FontSize(13).Bold().FontColor("#111827");
                                c.Item().PaddingTop(4).Border(1).BorderColor("#E5E7EB")
                                    .Background("#FFFFFF").Padding(12)
                                    .Column(r => RenderMarkdown(r, result));
                            });

                            idx++;
                        }
                    });

                    page.Footer().AlignCenter().Text(t =>
                    {
                        t.Span("牛牛AI · ").FontColor("#9CA3AF");
                        // CurrentPageNumber and TotalPages are filled in during layout, giving
                        // footers such as '3 / 7'.
                        t.CurrentPageNumber().FontColor("#9CA3AF");
                        t.Span(" / ").FontColor("#9CA3AF");
                        t.TotalPages().FontColor("#9CA3AF");
                    });
                });
            })
            .WithMetadata(new DocumentMetadata { Title = "牛牛AI分析" });

        // The PDF is produced only here, after the whole layout has been described, and is written
        // straight to outPath.
        doc.GeneratePdf(outPath);
    }

    /// <summary>加载 niuniu.png 图标作为 PDF 报告 logo，找不到则返回 null。</summary>
    internal static byte[]? LoadLogoBytes()
    {
        // The path is built from the application base directory rather than the working directory,
        // so it resolves the same way however the program is started.
        string logoPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Images", "PNG", "niuniu.png");
        // ReadAllBytes can still throw after the existence check, for example on a locked file,
        // and the caller's catch turns that into no logo.
        return File.Exists(logoPath) ? File.ReadAllBytes(logoPath) : null;
    }
}
