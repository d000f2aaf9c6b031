using AiTrader.Services;
using QuestPDF.Fluent;
using UglyToad.PdfPig;

namespace AiTrader.Tests.Pdf;

public class PdfReportExporterTests
{
    // ExportConversation itself takes WPF bitmaps, whose assembly can't load on Linux; its Markdown
    // rendering is driven here the way it fills the "AI 回复" box.
    [Fact]
    public void RenderMarkdown_WritesCleanedHeadingsListsQuotesTablesAndCode()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
        var path = Path.Combine(Path.GetTempPath(), $"aitrader-md-{Guid.NewGuid():N}.pdf");
        var markdown = "# 行情总结\n黄金 **偏多**，见 [图](http://x/a.png)\n继续 `观察` stop_loss 与 take_profit\n\n- 支撑 2020\n2) 阻力 2045\n> > 仅供参考\n***\n"
                     + "| 周期 | 方向 | 信心 |\n|:---|:---:|---:|\n| H1 | 多 |\n尾段\n```python\n    entry = 2030.5\n";
        try
        {
            Document.Create(c => c.Page(p => p.Content().Column(col => PdfReportExporter.RenderMarkdown(col, markdown))))
                .GeneratePdf(path);
            using var pdf = PdfDocument.Open(path);
            var text = string.Join("\n", pdf.GetPages().Select(p => p.Text));
            // Lines of a paragraph are joined with a space; a ragged table row gets blank cells; an
            // unclosed code fence still prints its code, indent kept; underscores inside words stay.
            foreach (var part in new[]
            {
                "行情总结黄金 偏多，见 图 继续 观察", "•支撑 2020", "2)阻力 2045", "仅供参考",
                "周期方向信心H1多", "尾段", "    entry = 2030.5", "stop_loss", "take_profit",
            })
                Assert.Contains(part, text);
            foreach (var raw in new[] { "#", "**", "`", "http", ">", "---", "python" })
                Assert.DoesNotContain(raw, text);
        }
        finally { File.Delete(path); }
    }
}
