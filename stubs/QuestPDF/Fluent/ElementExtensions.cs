// Stands in for QuestPDF, which the NuGet registry does not serve: the calls on a container that
// AiTrader's PDF exporters chain. Each decorator fills the slot and returns its own slot for the next
// call; content (column, row, table, text, image, line) ends the chain.
using QuestPDF.Infrastructure;
using QuestPDF.Layout;

namespace QuestPDF.Fluent;

/// <summary>
/// Each call sets its element as the child of the given slot, which must be a Container or the cast
/// throws; decorators return that element as the next slot, so chained calls nest from outermost to
/// innermost.
/// </summary>
public static class ElementExtensions
{
    private static T Put<T>(this IContainer container, T element) where T : Element
    {
        ((Container)container).Child = element;
        return element;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static IContainer ShowOnce(this IContainer container) => container.Put(new ShowOnce());

    public static IContainer Padding(this IContainer container, float value) => container.Pad(value, value, value, value);
    public static IContainer PaddingVertical(this IContainer container, float value) => container.Pad(0, value, 0, value);
    public static IContainer PaddingTop(this IContainer container, float value) => container.Pad(0, value, 0, 0);
    public static IContainer PaddingLeft(this IContainer container, float value) => container.Pad(value, 0, 0, 0);

    private static IContainer Pad(this IContainer container, float left, float top, float right, float bottom) =>
        container.Put(new Padding { Left = left, Top = top, Right = right, Bottom = bottom });

    public static IContainer Background(this IContainer container, string color) => container.Put(new Background(color));

    public static IContainer Border(this IContainer container, float value) => container.Put(new Border { Left = value, Top = value, Right = value, Bottom = value });
    public static IContainer BorderLeft(this IContainer container, float value) => container.Put(new Border { Left = value });
    public static IContainer BorderBottom(this IContainer container, float value) => container.Put(new Border { Bottom = value });

    /// <summary>Colours the border just set on this chain.</summary>
    public static IContainer BorderColor(this IContainer container, string color)
    {
        if (container is Border border) border.LineColor = color;
        return container;
    }

    public static IContainer AlignCenter(this IContainer container) => container.Put(new Align { Horizontal = 0.5 });
    public static IContainer AlignRight(this IContainer container) => container.Put(new Align { Horizontal = 1 });
    public static IContainer AlignMiddle(this IContainer container) => container.Put(new Align { Vertical = 0.5 });

    public static IContainer Height(this IContainer container, float value) => container.Put(new FixedHeight(value));

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler)
    {
        var descriptor = new ColumnDescriptor();
        handler(descriptor);
        container.Put(descriptor.Column);
    }

    public static void Row(this IContainer container, Action<RowDescriptor> handler)
    {
        var descriptor = new RowDescriptor();
        handler(descriptor);
        container.Put(descriptor.Row);
    }

    public static void Table(this IContainer container, Action<TableDescriptor> handler)
    {
        var descriptor = new TableDescriptor();
        handler(descriptor);
        container.Put(descriptor.Table);
    }

    public static void Text(this IContainer container, Action<TextDescriptor> handler)
    {
        var descriptor = new TextDescriptor();
        handler(descriptor);
        container.Put(descriptor.Block);
    }

    public static TextSpanDescriptor Text(this IContainer container, string text)
    {
        var descriptor = new TextDescriptor();
        container.Put(descriptor.Block);
        return descriptor.Span(text);
    }

    public static ImageDescriptor Image(this IContainer container, byte[] bytes)
    {
        container.Put(new Picture(bytes));
        return new ImageDescriptor();
    }

    public static LineDescriptor LineHorizontal(this IContainer container, float thickness) =>
        new(container.Put(new Line { Thickness = thickness }));
}
