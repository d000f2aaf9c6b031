/*
 * Turns a Markdown string into QuestPDF column items in one line-by-line pass in RenderMarkdown.
 * Each line is classified in a fixed order, and the first match wins: code fence, code body, table
 * row, blank, heading, list item, quote, horizontal rule, then plain text. Plain lines and table
 * rows are buffered in lists that the Flush methods draw and clear, so every switch to another
 * kind of block flushes first to keep the output in source order. CleanInline strips inline markup
 * from every piece of text before it is drawn, so bold, links and similar styling are removed
 * rather than rendered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace AiTrader.Services;

public static partial class PdfReportExporter
{
    internal static void RenderMarkdown(ColumnDescriptor col, string markdown)
    {
        col.Spacing(8);
        // Null, empty or whitespace-only input yields a single grey placeholder meaning empty, so
        // the column is never left blank.
        if (string.IsNullOrWhiteSpace(markdown))
        {
            col.Item().Text("（空）").FontColor("#9CA3AF");
            return;
        }

        // Buffers for the block being built: paragraph collects plain lines, codeLines holds the
        // body of an open fence and tableLines holds consecutive pipe rows; the two flags record
        // which multi-line block is open.
        var paragraph  = new List<string>();
        var codeLines  = new List<string>();
        var tableLines = new List<string>();
        bool inCodeBlock = false;
        bool inTable = false;
        // Line endings are normalised first, so CRLF, CR and LF input all split into the same
        // lines.
        foreach (string raw in markdown.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Only trailing whitespace is removed from line, so code blocks keep their
            // indentation; trimmed is used for every other check.
            var line = raw.TrimEnd();
            var trimmed = line.Trim();

            // Any line starting with three backticks toggles a fence, so text after the backticks,
            // such as a language name, is ignored and never printed.
            if (trimmed.StartsWith("```", System.StringComparison.Ordinal))
            {
                if (inCodeBlock)
                {
                    RenderCodeBlock(col, string.Join(System.Environment.NewLine, codeLines));
                    codeLines.Clear();
                    inCodeBlock = false;
                }
                else
                {
                    // The pending paragraph and table are drawn before the code block opens, so
                    // they appear above it.
                    FlushParagraph(col, paragraph);
                    FlushTable(col, tableLines);
                    inTable = false;
                    inCodeBlock = true;
                }
                continue;
            }

            if (inCodeBlock)
            {
                // Inside a fence nothing is parsed, so headings, pipes or list markers appear
                // literally.
                codeLines.Add(line);
                continue;
            }

            // 表格：含 '|' 且分段数 >= 2
            bool lineIsMaybeTableRow = trimmed.Contains('|') && trimmed.Split('|').Length >= 2;
            // Any line containing a pipe counts as a table row, even a sentence like 'a | b', and
            // consecutive such lines form one table.
            if (lineIsMaybeTableRow)
            {
                FlushParagraph(col, paragraph);
                tableLines.Add(trimmed);
                inTable = true;
                continue;
            }

            // 非表格行 → 冲刷表格
            if (inTable)
            {
                FlushTable(col, tableLines);
                inTable = false;
            }

            // A blank line ends the current paragraph; further blank lines add nothing because
            // FlushParagraph ignores an empty buffer.
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                FlushParagraph(col, paragraph);
                continue;
            }

            // Example: '### Risk' gives level 3 from the hash count and the text 'Risk'; seven
            // hashes, or no space after the hashes, fall through to plain text.
            var heading = Regex.Match(trimmed, @"^(#{1,6})\s+(.+)$");
            if (heading.Success)
            {
                FlushParagraph(col, paragraph);
                RenderHeading(col, heading.Groups[1].Value.Length, CleanInline(heading.Groups[2].Value));
                continue;
            }

            // Matches the unordered markers -, * and +, and ordered markers like '2.' or '3)';
            // each item is drawn on its own, so a list line never joins a paragraph.
            var listItem = Regex.Match(trimmed, @"^((?:[-*+])|(?:\d+[.)]))\s+(.+)$");
            if (listItem.Success)
            {
                FlushParagraph(col, paragraph);
                RenderListItem(col, listItem.Groups[1].Value, CleanInline(listItem.Groups[2].Value));
                continue;
            }

            if (trimmed.StartsWith(">", System.StringComparison.Ordinal))
            {
                FlushParagraph(col, paragraph);
                // TrimStart removes every leading '>' and space, so a nested quote '> > note'
                // renders as one level with the text 'note'.
                RenderQuote(col, CleanInline(trimmed.TrimStart('>', ' ')));
                continue;
            }

            // Matches three or more of the same -, * or _ with optional spaces between them, such
            // as '---' or '***', and draws a thin rule.
            if (Regex.IsMatch(trimmed, @"^([-*_])(?:\s*\1){2,}$"))
            {
                FlushParagraph(col, paragraph);
                col.Item().PaddingVertical(4).LineHorizontal(1).LineColor("#E5E7EB");
                continue;
            }

            // Remaining lines accumulate and are later joined into one paragraph.
            paragraph.Add(trimmed);
        }

        // An unclosed fence still renders its collected lines, so trailing code is not dropped.
        if (inCodeBlock) RenderCodeBlock(col, string.Join(System.Environment.NewLine, codeLines));
        if (inTable) FlushTable(col, tableLines);
        FlushParagraph(col, paragraph);
    }

    private static void FlushParagraph(ColumnDescriptor col, List<string> paragraph)
    {
        if (paragraph.Count == 0) return;
        // Lines are joined with single spaces, so soft breaks become spaces, and CleanInline runs
        // on the joined text, so markup split across lines such as '**a' and 'b**' is still
        // stripped.
        col.Item().Text(CleanInline(string.Join(" ", paragraph))).FontSize(10.5f).LineHeight(1.35f)
            .FontColor("#1F2937");
        paragraph.Clear();
    }

    private static void FlushTable(ColumnDescriptor col, List<string> tableLines)
    {
        // Parses buffered pipe rows into cells, picks the header row and draws a bordered table
        // with as many equal columns as the widest row.
        if (tableLines.Count == 0) return;
        var rows = new List<string[]>();
        bool hasSeparator = false;
        int headerRowIndex = -1;

        for (int i = 0; i < tableLines.Count; i++)
        {
            var raw = tableLines[i];
            var line = raw.Trim();
            if (string.IsNullOrWhiteSpace(line)) continue;

            // 表格分割行：|:---:|:---|---|---|等
            if (Regex.IsMatch(line, @"^\|?\s*[-:]+\s*(\|\s*[-:]+\s*)+\|?\s*$"))
            {
                // A separator row like '|:---|---:|' marks the row just before it as the header
                // and is not drawn itself; with several separators the last one decides.
                hasSeparator = true;
                headerRowIndex = rows.Count - 1;
                continue;
            }

            // Example: '| a | b |' splits into '', 'a', 'b', '' and the trimming below reduces it
            // to 'a', 'b'; empty cells in the middle are kept so the columns stay aligned.
            var cells = line.Split('|').Select(c => CleanInline(c.Trim())).ToArray();

            // 去除首尾空 cell
            int start = 0;
            while (start < cells.Length && string.IsNullOrEmpty(cells[start])) start++;
            int end = cells.Length;
            while (end > start && string.IsNullOrEmpty(cells[end - 1])) end--;
            cells = cells.Skip(start).Take(end - start).ToArray();

            if (cells.Length > 0) rows.Add(cells);
        }

        if (rows.Count == 0) return;

        // 如果没有分割行，把第一行当作表头
        if (!hasSeparator && rows.Count > 0) headerRowIndex = 0;

        // Shorter rows are padded with empty strings below; rows of 2 and 3 cells, for example,
        // give three equal-width columns.
        int columnCount = rows.Max(r => r.Length);

        col.Item().Border(1).BorderColor("#E5E7EB")
            .Table(table =>
            {
                // 定义列
                table.ColumnsDefinition(columns =>
                {
                    for (int c = 0; c < columnCount; c++)
                        columns.RelativeColumn(1);
                });

                // 表头
                if (headerRowIndex >= 0 && headerRowIndex < rows.Count)
                {
                    var headerCells = rows[headerRowIndex];
                    for (int c = 0; c < columnCount; c++)
                    {
                        string cell = c < headerCells.Length ? headerCells[c] : "";
                        table.Cell().Border(1).BorderColor("#E5E7EB")
                            .Background("#F9FAFB")
                            .Padding(6)
                            .Text(cell).Bold().FontSize(10).FontColor("#111827");
                    }
                }

                // 表体
                for (int r = 0; r < rows.Count; r++)
                {
                    // The header row is already drawn at the top, so it is skipped here; rows
                    // above a late separator still appear in the body in their original order.
                    if (r == headerRowIndex) continue;
                    var cells = rows[r];
                    for (int c = 0; c < columnCount; c++)
                    {
                        string cell = c < cells.Length ? cells[c] : "";
                        table.Cell().Border(1).BorderColor("#E5E7EB")
                            .Padding(6)
                            .Text(cell).FontSize(9.5f).FontColor("#1F2937");
                    }
                }
            });

        tableLines.Clear();
    }

    private static void RenderHeading(ColumnDescriptor col, int level, string text)
    {
        // Sizes fall with level, and levels 4 to 6 share one size; '##', for example, gives 13.5
        // pt with 6 points of top padding.
        float size = level switch
        {
            1 => 15,
            2 => 13.5f,
            3 => 12.5f,
            _ => 11.5f
        };

        col.Item().PaddingTop(level <= 2 ? 6 : 3)
            .Text(text).FontSize(size).Bold()
            .FontColor("#C8960A");
    }

    private static void RenderListItem(ColumnDescriptor col, string marker, string text)
    {
        // Ordered markers are shown as written, so '3)' stays '3)', while -, * and + all become a
        // bullet dot; marker always has a first character because the list regex requires one.
        string bullet = char.IsDigit(marker[0]) ? marker : "•";
        col.Item().Row(row =>
        {
            // A fixed 24-point column holds the marker, so item text lines up from item to item.
            row.ConstantItem(24).Text(bullet).FontColor("#C8960A");
            row.RelativeItem().Text(text).FontSize(10.5f).LineHeight(1.35f)
                .FontColor("#1F2937");
        });
    }

    private static void RenderQuote(ColumnDescriptor col, string text)
    {
        col.Item()
            .BorderLeft(3).BorderColor("#D1D5DB")
            .PaddingLeft(8)
            .Text(text)
            .Italic()
            .FontColor("#4B5563");
    }

    private static void RenderCodeBlock(ColumnDescriptor col, string code)
    {
        col.Item()
            .Border(1).BorderColor("#E5E7EB")
            .Background("#F9FAFB")
            .Padding(8)
            .Text(string.IsNullOrWhiteSpace(code) ? " " : code)
            .FontFamily("Consolas")
            .FontSize(9.5f)
            .FontColor("#111827");
    }

    private static string CleanInline(string text)
    {
        // Null or whitespace gives an empty string, which the table cell trimming relies on to
        // detect empty edge cells.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        string cleaned = text.Trim();
        // Images are handled before links because '![alt](src)' would otherwise leave a stray '!';
        // escapes are undone last so that '\*' survives the emphasis patterns as a literal
        // asterisk.
        cleaned = Regex.Replace(cleaned, @"!\[([^\]]*)\]\([^)]+\)", "$1");
        cleaned = Regex.Replace(cleaned, @"\[([^\]]+)\]\([^)]+\)", "$1");
        cleaned = Regex.Replace(cleaned, @"`([^`]+)`", "$1");
        cleaned = Regex.Replace(cleaned, @"(\*\*|__)(.*?)\1", "$2");
        // Single * or _ emphasis is removed only when the marker is unescaped and its inner side
        // is not whitespace; underscores also must not touch word characters, so 'snake_case_name'
        // and '2 * 3 * 4' stay unchanged while '*up*' becomes 'up'.
        cleaned = Regex.Replace(cleaned, @"(?<!\\)\*(?!\s)(.+?)(?<![\\\s])\*|(?<![\\\w])_(?!\s)(.+?)(?<![\\\s])_(?!\w)", "$1$2");
        cleaned = Regex.Replace(cleaned, @"~~(.*?)~~", "$1");
        return cleaned
            .Replace(@"\*", "*")
            .Replace(@"\_", "_")
            .Replace(@"\`", "`");
    }
}
