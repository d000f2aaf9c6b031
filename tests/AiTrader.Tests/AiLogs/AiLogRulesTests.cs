using System.Text;
using AiTrader.Models.Logs;
using AiTrader.Services.Data;
using AiTrader.ViewModels;

namespace AiTrader.Tests.AiLogs;

public class AiLogRulesTests
{
    [Fact]
    public void LegacyTree_ReadsEachSetWithItsRoleFiles_AndIsMarkedMigrated()
    {
        var dir = Path.Combine(Path.GetTempPath(), "aitrader-prompts-" + Guid.NewGuid().ToString("N"));
        try
        {
            Assert.Empty(PromptSetFileMigration.Read(dir));
            var sets = Path.Combine(dir, "sets");
            Directory.CreateDirectory(Path.Combine(sets, "m5-h1"));
            // Kind is written by name in newer files and by number (0 = Base) in older ones.
            File.WriteAllText(Path.Combine(dir, "sets.json"),
                """[{"Id":"m5-h1","Name":"短线","Timeframes":"M5,H1","Template":"a.tpl","Kind":"Custom"},{"Id":"base","Name":"默认","Timeframes":"","Template":"","Kind":0}]""",
                Encoding.UTF8);
            File.WriteAllText(Path.Combine(sets, "m5-h1", "AI分析提示词.txt"), "分析", Encoding.UTF8);
            File.WriteAllText(Path.Combine(sets, "m5-h1", "AI风控提示词.txt"), "  \n", Encoding.UTF8);
            File.WriteAllText(Path.Combine(sets, "m5-h1", "AI监控提示词.txt"), "监控", Encoding.UTF8);
            Assert.True(PromptSetFileMigration.HasLegacyTree(dir));

            var rows = PromptSetFileMigration.Read(dir);

            Assert.Equal(2, rows.Count);
            var custom = rows[0];
            Assert.Equal(("m5-h1", "短线", "M5,H1", "a.tpl", "Custom"), (custom.Slug, custom.Name, custom.Timeframes, custom.Template, custom.Kind));
            // A blank role file counts as missing.
            Assert.Equal(("分析", null, "监控"), (custom.Analysis, custom.Risk, custom.Monitor));
            Assert.Equal("Base", rows[1].Kind);
            Assert.Null(rows[1].Analysis);

            PromptSetFileMigration.MarkMigrated(dir);
            Assert.False(PromptSetFileMigration.HasLegacyTree(dir));
            Assert.True(File.Exists(Path.Combine(dir, "sets.json.migrated")));
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void HistoryRow_ShowsPartialCloseOnlyForPartiallyClosed()
    {
        Assert.Equal("部分平仓", new HistoryOrderRow { Status = CloseRecordStatus.PartiallyClosed }.StatusText);
        Assert.Equal("已平仓", new HistoryOrderRow { Status = CloseRecordStatus.Closed }.StatusText);
    }
}
