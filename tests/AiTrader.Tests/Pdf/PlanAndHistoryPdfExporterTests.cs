/*
 * Runs the history-order and layout-plan PDF exporters into a temp file per test instance, reads
 * the pages back as text with PdfPig, and checks for expected strings. The constructor sets the
 * QuestPDF community license before any export, and Dispose deletes the file after each test,
 * because xUnit makes a new instance per test.
 */
using AiTrader.Models.Logs;
using AiTrader.Services;
using AiTrader.ViewModels;
using UglyToad.PdfPig;

namespace AiTrader.Tests.Pdf;

public sealed class PlanAndHistoryPdfExporterTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"aitrader-export-{Guid.NewGuid():N}.pdf");

    public PlanAndHistoryPdfExporterTests() => QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;

    public void Dispose() => File.Delete(_path);

    private string PdfText()
    {
        using var pdf = PdfDocument.Open(_path);
        return string.Join("\n", pdf.GetPages().Select(p => p.Text));
    }

    [Fact]
    public void HistoryOrders_ListsEachRow_TheRangeAndTheTotalOfKnownProfits()
    {
        HistoryOrderRow[] rows =
        [
            new() { Ticket = 880011, Mt5Account = 1001, Symbol = "XAUUSD", Side = "BUY", Volume = 0.3, OpenPrice = 2000,
                    ClosePrice = 2020.5, RealizedProfit = 12.5, ClosedAt = new DateTime(2024, 3, 5, 9, 30, 0),
                    OpenedAt = new DateTime(2024, 3, 5, 8, 0, 0), AnalysisGuid = "run-1", TradeGuid = "t-1" },
            new() { Ticket = 880022, Mt5Account = 1001, Symbol = "EURUSD", Side = "SELL", Volume = 1,
                    OpenPrice = 1.08, ClosedAt = new DateTime(2024, 3, 6, 10, 0, 0), Status = CloseRecordStatus.PartiallyClosed },
        ];

        // The two middle dates form the range heading, and the last one is the print time written
        // as 2024-04-01 12:00:00.
        HistoryOrdersPdfExporter.Export(_path, rows, 1001, new DateTime(2024, 3, 1), new DateTime(2024, 3, 31), new DateTime(2024, 4, 1, 12, 0, 0));

        // Cells are read back without separators: the second row's close price and profit are both "-".
        var text = PdfText();
        // Only the first row has a RealizedProfit, so 合计盈亏 totals the known 12.50 while 共 2 条
        // still counts both rows.
        foreach (var part in new[]
        {
            "880011", "880022", "XAUUSD", "EURUSD", "09:30", "2020.50", "12.50", "1.08--",
            "日期范围：2024-03-01 ~ 2024-03-31", "共 2 条", "合计盈亏：12.50", "2024-04-01 12:00:00",
        })
            Assert.Contains(part, text);
    }

    [Fact]
    public void LayoutPlan_WritesDirectionPricesVolumeAndExplanation()
    {
        var plan = new LayoutPlanExport("XAUUSD", "XAUUSD · H1 布局", "BUY LIMIT", 2015.123, 2001.5, 2048, 0.1, 3,
            "## 入场逻辑\n回踩 **2015** 支撑做多", []);

        LayoutPlanPdfExporter.Export(_path, plan, new DateTime(2024, 4, 1, 12, 0, 0));

        var text = PdfText();
        // Stop, take-profit and entry come back with three decimals (2001.5 becomes 2001.500), and
        // volume with two (0.1 becomes 0.10).
        foreach (var part in new[] { "XAUUSD · H1 布局", "BUY LIMIT", "2015.123", "2001.500", "2048.000", "0.10", "入场逻辑", "回踩 2015 支撑做多" })
            Assert.Contains(part, text);
        // With the empty last argument no K 线图 text is written, and the Markdown explanation loses
        // its heading and ** markers.
        Assert.DoesNotContain("K 线图", text);
        Assert.DoesNotContain("**", text);
    }
}
