// Stands in for QuestPDF, which the NuGet registry does not serve: the layout of the elements that
// AiTrader's PDF exporters build (containers, column, row, table, text, image, line), drawn with
// PDFsharp 6.2.4.
//
// Every element lays itself out for a width into slices: horizontal strips, top to bottom, each drawn
// whole on one page. A page break can fall between any two slices, so text breaks between lines, a
// column between items and a table between rows; a row, a table row and an aligned block stay whole.
using PdfSharp.Drawing;
using QuestPDF.Infrastructure;

namespace QuestPDF.Layout;

/// <param name="Style">The page's default text style.</param>
/// <param name="MaxHeight">Height an image may take at most (what a page holds).</param>
/// <param name="FirstPage">Whether the header or footer being laid out is for the first page.</param>
internal sealed record LayoutContext(TextStyle Style, double MaxHeight, bool FirstPage, int PageNumber, int TotalPages);

internal sealed class Slice
{
    public double Height;
    /// <summary>Width the content uses; aligning elements place it within their width.</summary>
    public double Width;
    /// <summary>Draws at (x, y); the height given is the slice's own or more (a cell in a taller row).</summary>
    public Action<XGraphics, double, double, double> Draw = (_, _, _, _) => { };
    /// <summary>Space between column items: dropped at the top of a page.</summary>
    public bool IsGap;
    /// <summary>A table's header, drawn first when this row starts a new page.</summary>
    public Slice? Repeat;

    /// <summary>Joins slices into one that is never split; extra height goes to the last slice.</summary>
    public static Slice Stack(List<Slice> slices)
    {
        double total = slices.Sum(s => s.Height);
        return new Slice
        {
            Height = total,
            Width = slices.Count == 0 ? 0 : slices.Max(s => s.Width),
            Draw = (g, x, y, h) =>
            {
                for (int i = 0; i < slices.Count; i++)
                {
                    slices[i].Draw(g, x, y, slices[i].Height + (i == slices.Count - 1 ? h - total : 0));
                    y += slices[i].Height;
                }
            },
        };
    }

    /// <summary>Wraps each slice (told whether it is the first and the last), and a repeated header
    /// as a middle one.</summary>
    public static List<Slice> Map(List<Slice> slices, Func<Slice, bool, bool, Slice> wrap)
    {
        var result = new List<Slice>(slices.Count);
        for (int i = 0; i < slices.Count; i++)
        {
            var s = wrap(slices[i], i == 0, i == slices.Count - 1);
            s.IsGap = slices[i].IsGap;
            s.Repeat = slices[i].Repeat is { } r ? wrap(r, false, false) : null;
            result.Add(s);
        }
        return result;
    }
}

internal abstract class Element
{
    public abstract List<Slice> Layout(double width, LayoutContext ctx);

    internal static XColor Color(string hex)
    {
        var h = hex.TrimStart('#');
        uint v = Convert.ToUInt32(h, 16);
        return h.Length == 8
            ? XColor.FromArgb((int)(v >> 24), (int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255))
            : XColor.FromArgb((int)(v >> 16 & 255), (int)(v >> 8 & 255), (int)(v & 255));
    }
}

/// <summary>A slot holding one child; the decorators below derive from it.</summary>
internal class Container : Element, IContainer
{
    public Element? Child;

    public override List<Slice> Layout(double width, LayoutContext ctx) => Child?.Layout(width, ctx) ?? [];
}

internal sealed class ShowOnce : Container
{
    public override List<Slice> Layout(double width, LayoutContext ctx) => ctx.FirstPage ? base.Layout(width, ctx) : [];
}

internal sealed class Padding : Container
{
    public double Left, Top, Right, Bottom;

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        var inner = base.Layout(Math.Max(0, width - Left - Right), ctx with { MaxHeight = ctx.MaxHeight - Top - Bottom });
        if (inner.Count == 0) inner = [new Slice()];
        return Slice.Map(inner, (s, first, last) =>
        {
            double top = first ? Top : 0, bottom = last ? Bottom : 0;
            return new Slice
            {
                Height = s.Height + top + bottom,
                Width = s.Width + Left + Right,
                Draw = (g, x, y, h) => s.Draw(g, x + Left, y + top, h - top - bottom),
            };
        });
    }
}

internal sealed class Background(string color) : Container
{
    public override List<Slice> Layout(double width, LayoutContext ctx) =>
        Slice.Map(base.Layout(width, ctx), (s, _, _) => new Slice
        {
            Height = s.Height,
            Width = width,
            Draw = (g, x, y, h) =>
            {
                g.DrawRectangle(new XSolidBrush(Color(color)), x, y, width, h);
                s.Draw(g, x, y, h);
            },
        });
}

/// <summary>Lines drawn inside the edges of the child's box; they take no room of their own.</summary>
internal sealed class Border : Container
{
    public double Left, Top, Right, Bottom;
    public string LineColor = "#000000";

    public override List<Slice> Layout(double width, LayoutContext ctx) =>
        Slice.Map(base.Layout(width, ctx), (s, first, last) => new Slice
        {
            Height = s.Height,
            Width = width,
            Draw = (g, x, y, h) =>
            {
                s.Draw(g, x, y, h);
                var brush = new XSolidBrush(Color(LineColor));
                if (Left > 0) g.DrawRectangle(brush, x, y, Left, h);
                if (Right > 0) g.DrawRectangle(brush, x + width - Right, y, Right, h);
                if (first && Top > 0) g.DrawRectangle(brush, x, y, width, Top);
                if (last && Bottom > 0) g.DrawRectangle(brush, x, y + h - Bottom, width, Bottom);
            },
        });
}

/// <summary>Places the child by a share of the free room: 0 left/top, 0.5 centre, 1 right/bottom.</summary>
internal sealed class Align : Container
{
    public double? Horizontal, Vertical;

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        var slices = base.Layout(width, ctx);
        if (Horizontal is { } hx)
            slices = Slice.Map(slices, (s, _, _) => new Slice
            {
                Height = s.Height,
                Width = width,
                Draw = (g, x, y, h) => s.Draw(g, x + (width - s.Width) * hx, y, h),
            });
        if (Vertical is not { } vy) return slices;
        var block = Slice.Stack(slices);
        return [new Slice
        {
            Height = block.Height,
            Width = block.Width,
            Draw = (g, x, y, h) => block.Draw(g, x, y + (h - block.Height) * vy, block.Height),
        }];
    }
}

internal sealed class FixedHeight(double height) : Container
{
    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        var block = Slice.Stack(base.Layout(width, ctx with { MaxHeight = height }));
        return [new Slice { Height = height, Width = block.Width, Draw = (g, x, y, _) => block.Draw(g, x, y, height) }];
    }
}

internal sealed class Line : Element
{
    public double Thickness;
    public string LineColor = "#000000";

    public override List<Slice> Layout(double width, LayoutContext ctx) =>
        [new Slice
        {
            Height = Thickness,
            Width = width,
            Draw = (g, x, y, _) => g.DrawRectangle(new XSolidBrush(Color(LineColor)), x, y, width, Thickness),
        }];
}

/// <summary>A PNG or JPEG scaled to the width it is given, keeping its aspect ratio, and never taller
/// than the room allows.</summary>
internal sealed class Picture(byte[] bytes) : Element
{
    private XImage? _image;

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        _image ??= XImage.FromStream(new MemoryStream(bytes));
        var image = _image;
        double ratio = (double)image.PixelHeight / Math.Max(1, image.PixelWidth);
        double w = width, h = width * ratio;
        if (h > ctx.MaxHeight && ctx.MaxHeight > 0) { h = ctx.MaxHeight; w = h / ratio; }
        return [new Slice { Height = h, Width = w, Draw = (g, x, y, _) => g.DrawImage(image, x, y, w, h) }];
    }
}

internal sealed class Column : Element
{
    public readonly List<Container> Items = [];
    public double Spacing;

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        var result = new List<Slice>();
        foreach (var item in Items)
        {
            var slices = item.Layout(width, ctx);
            if (slices.Count == 0) continue;
            if (result.Count > 0 && Spacing > 0) result.Add(new Slice { Height = Spacing, IsGap = true });
            result.AddRange(slices);
        }
        return result;
    }
}

internal sealed class Row : Element
{
    /// <summary>Each item has a fixed width or, when Fixed is null, a share of what is left.</summary>
    public readonly List<(Container Item, double? Fixed, double Share)> Items = [];

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        if (Items.Count == 0) return [];
        double free = Math.Max(0, width - Items.Sum(i => i.Fixed ?? 0));
        double shares = Items.Where(i => i.Fixed is null).Sum(i => i.Share);
        var widths = Items.Select(i => i.Fixed ?? (shares > 0 ? free * i.Share / shares : 0)).ToList();
        return [Cells(Items.Select(i => i.Item).ToList(), widths, ctx)];
    }

    /// <summary>Lays cells side by side into one slice as tall as the tallest; each cell is given that
    /// height.</summary>
    internal static Slice Cells(List<Container> cells, List<double> widths, LayoutContext ctx)
    {
        var blocks = cells.Select((c, i) => Slice.Stack(c.Layout(widths[i], ctx))).ToList();
        return new Slice
        {
            Height = blocks.Count == 0 ? 0 : blocks.Max(b => b.Height),
            Width = widths.Sum(),
            Draw = (g, x, y, h) =>
            {
                for (int i = 0; i < blocks.Count; i++)
                {
                    blocks[i].Draw(g, x, y, h);
                    x += widths[i];
                }
            },
        };
    }
}

/// <summary>Cells fill the columns left to right, row after row; the header rows are drawn again at the
/// top of each page the table goes on to.</summary>
internal sealed class Table : Element
{
    public readonly List<double> Columns = [];
    public readonly List<Container> HeaderCells = [];
    public readonly List<Container> Cells = [];

    public override List<Slice> Layout(double width, LayoutContext ctx)
    {
        if (Columns.Count == 0) return [];
        double total = Columns.Sum();
        var widths = Columns.Select(c => width * c / total).ToList();
        var header = HeaderCells.Count == 0 ? null : Slice.Stack(Rows(HeaderCells, widths, ctx));
        var rows = Rows(Cells, widths, ctx);
        foreach (var row in rows) row.Repeat = header;
        if (header is not null) rows.Insert(0, header);
        return rows;
    }

    private List<Slice> Rows(List<Container> cells, List<double> widths, LayoutContext ctx) =>
        cells.Chunk(Columns.Count)
            .Select(row => Row.Cells(row.ToList(), widths.Take(row.Length).ToList(), ctx))
            .ToList();
}
