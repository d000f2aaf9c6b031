/*
 * Renders historical order rows into an A4 PDF and writes it to the given path. Export works out
 * the date-range label and the realized-profit total first. It then builds a QuestPDF document
 * with a summary header, an eleven-column table with one row per order, and a page-number footer.
 * BuildRangeText formats the optional date bounds, and LoadLogoBytes supplies an optional header
 * image.
 */
using AiTrader.ViewModels;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AiTrader.Services;

public static class HistoryOrdersPdfExporter
{
    public static void Export(
        string outPath,
        IReadOnlyList<HistoryOrderRow> rows,
        long mt5Account,
        DateTime? fromDate,
        DateTime? toDate,
        DateTime generatedAt)
    {
        byte[]? logoBytes = null;
        // Any exception while reading the logo is swallowed so the export still runs; logoBytes
        // stays null and the header skips the image and its 8-point spacer.
        try { logoBytes = LoadLogoBytes(); } catch { logoBytes = null; }

        var rangeText = BuildRangeText(fromDate, toDate);
        // Rows without a realized profit are left out of the sum, so profits 10.5, none and -3
        // give 7.50 in the header, and an empty list gives 0.00.
        var totalProfit = rows.Where(r => r.RealizedProfit.HasValue).Sum(r => r.RealizedProfit!.Value);

        const string gold = "#C8960A";
        const string green = "#0F7B3F";
        const string red = "#C0392B";
        const string muted = "#6B7280";
        const string textColor = "#1F2937";
        const string strongText = "#111827";
        const string rowLine = "#E5E7EB";

        var doc = Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                page.Margin(36);
                page.PageColor(Colors.White);
                page.DefaultTextStyle(s => s.FontFamily("Microsoft YaHei").FontSize(10).FontColor(textColor));

                // ShowOnce keeps this summary block on the first page only; later pages start
                // directly with the table.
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
                            .Text("牛牛AI · 历史订单").FontSize(18).Bold().FontColor(gold);
                        row.ConstantItem(220).AlignMiddle().AlignRight().Text(t =>
                        {
                            t.Span("导出时间：").FontColor(muted);
                            t.Span(generatedAt.ToString("yyyy-MM-dd HH:mm:ss")).FontColor(strongText);
                        });
                    });
                    col.Item().PaddingTop(4).Text(t =>
                    {
                        t.Span($"账户：{mt5Account}    ").FontColor(muted);
                        t.Span($"日期范围：{rangeText}    ").FontColor(muted);
                        t.Span($"共 {rows.Count} 条    合计盈亏：{totalProfit:F2}").FontColor(strongText);
                    });
                    col.Item().PaddingTop(6).LineHorizontal(1).LineColor(rowLine);
                });

                page.Content().PaddingVertical(10).Table(table =>
                {
                    // Cells fill the table left to right, so the order of these eleven widths, the
                    // header calls and the per-row TextCell calls must stay in step, or values
                    // shift into the wrong columns.
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(1.2f); // 来源
                        c.RelativeColumn(1.4f); // 票号
                        c.RelativeColumn(1.8f); // 账户
                        c.RelativeColumn(2.2f); // 下单时间
                        c.RelativeColumn(2.2f); // 平仓时间
                        c.RelativeColumn(1.4f); // 品种
                        c.RelativeColumn(1.0f); // 方向
                        c.RelativeColumn(1.0f); // 手数
                        c.RelativeColumn(1.4f); // 开仓价
                        c.RelativeColumn(1.4f); // 平仓价
                        c.RelativeColumn(1.6f); // 盈亏
                    });

                    table.Header(header =>
                    {
                        static void HeaderCell(IContainer c, string text) =>
                            c.Background("#F3EAD2").Padding(5)
                             .Text(text).Bold().FontColor("#7A5C00");

                        void H(string text) =>
                            header.Cell().Element(x => HeaderCell(x, text));

                        H("来源"); H("票号"); H("MT5账户");
                        H("下单时间"); H("平仓时间"); H("品种"); H("方向");
                        H("手数"); H("开仓价"); H("平仓价"); H("已实现盈亏");
                    });

                    // Each call adds the next cell in reading order, and its thin bottom border
                    // acts as the row separator.
                    void TextCell(string text, string color = "#1F2937")
                    {
                        table.Cell()
                            .BorderBottom(0.5f).BorderColor(rowLine)
                            .Padding(5)
                            .Text(text).FontColor(color);
                    }

                    foreach (var e in rows)
                    {
                        TextCell(e.SourceText);
                        TextCell(e.Ticket.ToString());
                        TextCell(e.Mt5Account.ToString());
                        TextCell(e.OpenedAtText);
                        TextCell(e.ClosedAtText);
                        TextCell(e.Symbol);
                        TextCell(e.Side);
                        TextCell(e.Volume.ToString("F2"));
                        TextCell(e.OpenPriceText);
                        TextCell(e.ClosePriceText);
                        // Zero and positive profits are green, negative ones red; a null
                        // RealizedProfit makes the lifted comparison false, so it is drawn red as
                        // well.
                        TextCell(e.ProfitText, e.RealizedProfit >= 0 ? green : red);
                    }
                });

                // The footer shows the brand, the current page, a slash and the total page count,
                // which QuestPDF fills in at layout time.
                page.Footer().AlignCenter().Text(t =>
                {
                    t.Span("牛牛AI · ").FontColor("#9CA3AF");
                    t.CurrentPageNumber().FontColor("#9CA3AF");
                    t.Span(" / ").FontColor("#9CA3AF");
                    t.TotalPages().FontColor("#9CA3AF");
                });
            });
        });

        // Nothing catches errors here, so a failure to write outPath reaches the caller.
        doc.WithMetadata(new DocumentMetadata
        {
            Title = "牛牛AI · 历史订单"
        }).GeneratePdf(outPath);
    }

    private static string BuildRangeText(DateTime? from, DateTime? to)
    {
        // Both bounds keep only the date part. When both are absent the label is the word for all;
        // otherwise a missing bound gets a placeholder, so a start date alone gives "yyyy-MM-dd ~
        // 至今".
        var f = from?.ToString("yyyy-MM-dd");
        var t = to?.ToString("yyyy-MM-dd");
        if (f is null && t is null) return "全部";
        return $"{f ?? "最早"} ~ {t ?? "至今"}";
    }

    private static byte[]? LoadLogoBytes()
    {
        var path = System.IO.Path.Combine(
            AppContext.BaseDirectory, "Resources", "Images", "PNG", "niuniu.png");
        // The logo is looked up under Resources/Images/PNG beside the executable; a missing file
        // yields null rather than an exception.
        return System.IO.File.Exists(path) ? System.IO.File.ReadAllBytes(path) : null;
    }
}
