// Stands in for QuestPDF, which the NuGet registry does not serve: the descriptors through which
// AiTrader's PDF exporters fill columns, rows, tables, text, images and lines.
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

public class ColumnDescriptor
{
    internal readonly Column Column = new();

    public IContainer Item()
    {
        var item = new Container();
        Column.Items.Add(item);
        return item;
    }

    public void Spacing(float value) => Column.Spacing = value;
}

public class RowDescriptor
{
    internal readonly Row Row = new();

    public IContainer ConstantItem(float size) => Add(size, 0);

    public IContainer RelativeItem(float size = 1) => Add(null, size);

    private Container Add(double? size, double share)
    {
        var item = new Container();
        Row.Items.Add((item, size, share));
        return item;
    }
}

public class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) =>
        handler(new TableColumnsDefinitionDescriptor(Table.Columns));

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.HeaderCells));

    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public class TableColumnsDefinitionDescriptor
{
    private readonly List<double> _columns;
    internal TableColumnsDefinitionDescriptor(List<double> columns) => _columns = columns;

    public void RelativeColumn(float size = 1) => _columns.Add(size);
}

public class TableCellDescriptor
{
    private readonly List<Container> _cells;
    internal TableCellDescriptor(List<Container> cells) => _cells = cells;

    public IContainer Cell()
    {
        var cell = new Container();
        _cells.Add(cell);
        return cell;
    }
}

public class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public TextSpanDescriptor Span(string text) => Add(_ => text);

    public TextSpanDescriptor CurrentPageNumber() => Add(ctx => ctx.PageNumber.ToString());

    public TextSpanDescriptor TotalPages() => Add(ctx => ctx.TotalPages.ToString());

    private TextSpanDescriptor Add(Func<LayoutContext, string> content)
    {
        var span = new TextSpanDescriptor(content);
        Block.Spans.Add(span);
        return span;
    }
}

/// <summary>One span of text; each call changes its style and returns it.</summary>
public class TextSpanDescriptor
{
    internal readonly Func<LayoutContext, string> Content;
    internal TextStyle Style = new();
    internal TextSpanDescriptor(Func<LayoutContext, string> content) => Content = content;

    public TextSpanDescriptor FontFamily(string family) => Set(Style.FontFamily(family));
    public TextSpanDescriptor FontSize(float size) => Set(Style.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => Set(Style.FontColor(color));
    public TextSpanDescriptor Bold() => Set(Style with { IsBold = true });
    public TextSpanDescriptor Italic() => Set(Style with { IsItalic = true });
    /// <summary>Line height as a multiple of the font's own.</summary>
    public TextSpanDescriptor LineHeight(float factor) => Set(Style with { LineHeightFactor = factor });

    private TextSpanDescriptor Set(TextStyle style)
    {
        Style = style;
        return this;
    }
}

public class ImageDescriptor
{
    /// <summary>The image takes the full width it is given, keeping its aspect ratio (and never
    /// growing taller than a page); this is how every image is laid out here.</summary>
    public ImageDescriptor FitWidth() => this;
}

public class LineDescriptor
{
    private readonly Line _line;
    internal LineDescriptor(Line line) => _line = line;

    public LineDescriptor LineColor(string color)
    {
        _line.LineColor = color;
        return this;
    }
}
