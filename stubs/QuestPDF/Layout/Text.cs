// Stands in for QuestPDF, which the NuGet registry does not serve: text of one or more styled spans,
// wrapped into lines (between words, and between any two CJK characters), drawn with PDFsharp 6.2.4.
using PdfSharp.Drawing;
using QuestPDF.Fluent;

namespace QuestPDF.Layout;

internal sealed class TextBlock : Element
{
    public readonly List<TextSpanDescriptor> Spans = [];

    private sealed record Run(string Text, XFont Font, XBrush Brush, double Width, double Ascent);

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        var lines = new List<List<Run>> { new() };
        var heights = new List<double> { 0 };
        double x = 0;
        bool wrapped = false;

        void NewLine(bool wrap)
        {
            wrapped = wrap;
            // Spaces at the end of a line take no room.
            var line = lines[^1];
            while (line.Count > 0 && string.IsNullOrWhiteSpace(line[^1].Text)) { x -= line[^1].Width; line.RemoveAt(line.Count - 1); }
            lines.Add([]);
            heights.Add(0);
            x = 0;
        }

        foreach (var span in Spans)
        {
            var style = span.Style.Over(ctx.Style);
            var font = Fonts.Get(style);
            var brush = new XSolidBrush(Color(style.Color ?? "#000000"));
            double ascent = font.Size * font.Metrics.Ascent / font.Metrics.UnitsPerEm;
            double lineHeight = font.GetHeight() * (style.LineHeightFactor ?? 1);
            heights[^1] = Math.Max(heights[^1], lineHeight);
            foreach (var token in Tokens(span.Content(ctx)))
            {
                if (token == "\n") { NewLine(false); heights[^1] = lineHeight; continue; }
                bool blank = string.IsNullOrWhiteSpace(token);
                // A wrapped line starts at its next word; a line after "\n" keeps its indent.
                if (blank && wrapped && lines[^1].Count == 0) continue;
                double w = Fonts.Measure(token, font);
                if (!blank && x > 0 && x + w > width) NewLine(true);
                // A word wider than the line is cut by characters.
                var parts = !blank && w > width && token.Length > 1 ? token.Select(c => c.ToString()).ToList() : [token];
                foreach (var part in parts)
                {
                    double pw = parts.Count == 1 ? w : Fonts.Measure(part, font);
                    if (!blank && x > 0 && x + pw > width) NewLine(true);
                    lines[^1].Add(new Run(part, font, brush, pw, ascent));
                    heights[^1] = Math.Max(heights[^1], lineHeight);
                    x += pw;
                }
            }
        }

        var slices = new List<Slice>();
        for (int i = 0; i < lines.Count; i++)
        {
            // Neighbouring runs of one span are drawn as one string, spaces included.
            var runs = new List<Run>();
            foreach (var r in lines[i])
                if (runs.Count > 0 && runs[^1].Font == r.Font && runs[^1].Brush == r.Brush)
                    runs[^1] = runs[^1] with { Text = runs[^1].Text + r.Text, Width = runs[^1].Width + r.Width };
                else runs.Add(r);
            double height = heights[i], ascent = runs.Count == 0 ? 0 : runs.Max(r => r.Ascent);
            double fontHeight = runs.Count == 0 ? 0 : runs.Max(r => r.Font.GetHeight());
            slices.Add(new Slice
            {
                Height = height,
                Width = runs.Sum(r => r.Width),
                Draw = (g, x0, y0, _) =>
                {
                    // Runs share one baseline; the extra of a line height above 1 is split above and below.
                    double baseline = y0 + (height - fontHeight) / 2 + ascent;
                    foreach (var r in runs)
                    {
                        if (!string.IsNullOrWhiteSpace(r.Text)) g.DrawString(r.Text, r.Font, r.Brush, x0, baseline);
                        x0 += r.Width;
                    }
                },
            });
        }
        return slices;
    }

    /// <summary>Splits text into words, runs of spaces, single CJK characters and "\n" line breaks.</summary>
    private static IEnumerable<string> Tokens(string text)
    {
        text = text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '\n') { yield return "\n"; i++; continue; }
            if (IsWide(c)) { int n = char.IsHighSurrogate(c) && i + 1 < text.Length ? 2 : 1; yield return text.Substring(i, n); i += n; continue; }
            int start = i;
            bool space = c == ' ';
            while (i < text.Length && text[i] != '\n' && !IsWide(text[i]) && (text[i] == ' ') == space) i++;
            yield return text[start..i];
        }
    }

    private static bool IsWide(char c) => c >= '\u2E80' || char.IsSurrogate(c);
}
