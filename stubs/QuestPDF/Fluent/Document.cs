// Stands in for QuestPDF, which the NuGet registry does not serve: the document and its pages as
// AiTrader's PDF exporters describe them, paginated and written with PDFsharp 6.2.4.
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public class Document
{
    private readonly List<PageDescriptor> _pages = [];
    private DocumentMetadata _metadata = new();

    private Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    public Document WithMetadata(DocumentMetadata metadata)
    {
        _metadata = metadata;
        return this;
    }

    /// <summary>Lays out every page set and writes the PDF to filePath.</summary>
    public void GeneratePdf(string filePath)
    {
        var sheets = _pages.SelectMany(p => p.Paginate()).ToList();
        using var pdf = new PdfDocument();
        if (_metadata.Title is not null) pdf.Info.Title = _metadata.Title;
        for (int i = 0; i < sheets.Count; i++)
            sheets[i].Draw(pdf, i + 1, sheets.Count);
        pdf.Save(filePath);
    }

    private sealed class DocumentContainer(List<PageDescriptor> pages) : IDocumentContainer
    {
        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            pages.Add(page);
        }
    }
}

/// <summary>One page set: size, margin, colour, default text style, and a header and footer on every
/// page around content that flows over as many pages as it needs.</summary>
public class PageDescriptor
{
    private PageSize _size = PageSizes.A4;
    private double _margin;
    private string? _color;
    private TextStyle _style = new();
    private readonly Container _header = new(), _content = new(), _footer = new();

    public void Size(PageSize size) => _size = size;
    public void Margin(float value) => _margin = value;
    public void PageColor(string color) => _color = color;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(_style);
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    internal sealed record Sheet(PageDescriptor Page, bool First, List<(Slice Slice, double Y)> Content)
    {
        public void Draw(PdfDocument pdf, int number, int total) => Page.Draw(pdf, this, number, total);
    }

    private double Width => _size.Width - 2 * _margin;

    private LayoutContext Context(bool first, int number = 0, int total = 0) =>
        new(_style, _size.Height - 2 * _margin, first, number, total);

    private double Height(Container part, bool first) => part.Layout(Width, Context(first)).Sum(s => s.Height);

    /// <summary>The content height a page holds between its header and footer.</summary>
    private double Room(bool first) => _size.Height - 2 * _margin - Height(_header, first) - Height(_footer, first);

    /// <summary>Puts the content's slices on pages, top to bottom: a slice that does not fit starts a
    /// new page (one taller than a page gets a page of its own), a gap is dropped at a page break, and
    /// a table row that starts a page brings its table's header along.</summary>
    internal List<Sheet> Paginate()
    {
        double firstRoom = Room(true), room = Room(false);
        var slices = _content.Layout(Width, Context(true) with { MaxHeight = Math.Min(firstRoom, room) });
        var sheets = new List<Sheet> { new(this, true, []) };
        double y = 0;
        foreach (var slice in slices)
        {
            double free = (sheets.Count == 1 ? firstRoom : room) - y;
            if (slice.IsGap)
            {
                if (y > 0 && slice.Height <= free) y += slice.Height;
                continue;
            }
            if (slice.Height > free && y > 0)
            {
                sheets.Add(new(this, false, []));
                y = 0;
                if (slice.Repeat is { } header && header.Height + slice.Height <= room)
                {
                    sheets[^1].Content.Add((header, 0));
                    y = header.Height;
                }
            }
            sheets[^1].Content.Add((slice, y));
            y += slice.Height;
        }
        return sheets;
    }

    private void Draw(PdfDocument pdf, Sheet sheet, int number, int total)
    {
        var page = pdf.AddPage();
        page.Width = XUnit.FromPoint(_size.Width);
        page.Height = XUnit.FromPoint(_size.Height);
        using var g = XGraphics.FromPdfPage(page);
        if (_color is not null) g.DrawRectangle(new XSolidBrush(Element.Color(_color)), 0, 0, _size.Width, _size.Height);

        var ctx = Context(sheet.First, number, total);
        double y = _margin;
        foreach (var s in _header.Layout(Width, ctx))
        {
            s.Draw(g, _margin, y, s.Height);
            y += s.Height;
        }
        foreach (var (s, top) in sheet.Content)
            s.Draw(g, _margin, y + top, s.Height);

        var footer = _footer.Layout(Width, ctx);
        y = _size.Height - _margin - footer.Sum(s => s.Height);
        foreach (var s in footer)
        {
            s.Draw(g, _margin, y, s.Height);
            y += s.Height;
        }
    }
}
