// Stands in for QuestPDF, which the NuGet registry does not serve: finds the font files that PDFsharp
// 6.2.4 embeds. PDFsharp has no font lookup of its own on Linux, so this resolver maps every family
// name to a font file on the machine by path:
//   - text: Microsoft YaHei (Windows), else WenQuanYi Micro Hei (Debian's fonts-wqy-microhei, which
//     .ci/run installs; it has CJK and Latin glyphs), else DejaVu Sans (Latin only);
//   - a monospace family (Consolas, Courier, ...mono...): Consolas (Windows), else WenQuanYi Micro Hei
//     Mono, else DejaVu Sans Mono, else the text font.
// Bold and italic are simulated by PDFsharp from the one file.
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

internal sealed class Fonts : IFontResolver
{
    private const string Sans = "questpdf-stub-sans", Mono = "questpdf-stub-mono";

    private static readonly string WinFonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
    private static readonly (string Path, int Face)[] SansFiles =
    [
        (WinFonts.Length > 0 ? Path.Combine(WinFonts, "msyh.ttc") : "", 0),
        ("/usr/share/fonts/truetype/wqy/wqy-microhei.ttc", 0),
        ("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 0),
    ];
    private static readonly (string Path, int Face)[] MonoFiles =
    [
        (WinFonts.Length > 0 ? Path.Combine(WinFonts, "consola.ttf") : "", 0),
        ("/usr/share/fonts/truetype/wqy/wqy-microhei.ttc", 1),
        ("/usr/share/fonts/truetype/dejavu/DejaVuSansMono.ttf", 0),
        .. SansFiles,
    ];

    private static readonly Dictionary<(string, float, XFontStyleEx), XFont> Cache = [];
    private static readonly XGraphics Measurer;

    static Fonts()
    {
        // A resolver the host program set itself is kept.
        GlobalFontSettings.FontResolver ??= new Fonts();
        Measurer = XGraphics.CreateMeasureContext(new XSize(1000, 1000), XGraphicsUnit.Point, XPageDirection.Downwards);
    }

    public static XFont Get(TextStyle style)
    {
        var family = style.Family ?? "Microsoft YaHei";
        var size = style.Size ?? 12;
        var fontStyle = (style.IsBold == true ? XFontStyleEx.Bold : 0) | (style.IsItalic == true ? XFontStyleEx.Italic : 0);
        lock (Cache)
        {
            if (!Cache.TryGetValue((family, size, fontStyle), out var font))
                Cache[(family, size, fontStyle)] = font = new XFont(family, size, fontStyle, XPdfFontOptions.UnicodeDefault);
            return font;
        }
    }

    public static double Measure(string text, XFont font)
    {
        lock (Cache) return Measurer.MeasureString(text, font).Width;
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var name = familyName.ToLowerInvariant();
        bool mono = name.Contains("consolas") || name.Contains("courier") || name.Contains("mono");
        return new FontResolverInfo(mono ? Mono : Sans, bold, italic);
    }

    public byte[]? GetFont(string faceName)
    {
        foreach (var (path, face) in faceName == Mono ? MonoFiles : SansFiles)
            if (path.Length > 0 && File.Exists(path)) return SingleFace(File.ReadAllBytes(path), face);
        throw new FileNotFoundException(
            "No font file for the PDF: install fonts-wqy-microhei (CJK and Latin) or fonts-dejavu-core (Latin).");
    }

    /// <summary>PDFsharp reads a single font, not a collection (.ttc): copies face `index` of a
    /// collection into a font file of its own (its table directory, then its tables at new offsets).</summary>
    private static byte[] SingleFace(byte[] ttc, int index)
    {
        static int U32(byte[] b, int o) => b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3];
        if (U32(ttc, 0) != 0x74746366) return ttc; // "ttcf"
        if (index >= U32(ttc, 8)) index = 0;
        int dir = U32(ttc, 12 + 4 * index);
        int tables = ttc[dir + 4] << 8 | ttc[dir + 5];
        var head = ttc.AsSpan(dir, 12 + 16 * tables).ToArray();
        using var ms = new MemoryStream();
        ms.Write(head);
        for (int i = 0; i < tables; i++)
        {
            int rec = 12 + 16 * i, pos = (int)ms.Position;
            ms.Write(ttc, U32(head, rec + 8), U32(head, rec + 12));
            while (ms.Position % 4 != 0) ms.WriteByte(0);
            head[rec + 8] = (byte)(pos >> 24); head[rec + 9] = (byte)(pos >> 16); head[rec + 10] = (byte)(pos >> 8); head[rec + 11] = (byte)pos;
        }
        var font = ms.ToArray();
        head.CopyTo(font, 0);
        return font;
    }
}
