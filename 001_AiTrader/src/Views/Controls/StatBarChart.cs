/*
 * Draws every row directly in OnRender instead of using child elements. MeasureOverride derives
 * the height from the row count. OnRender scales each bar against the largest finite absolute
 * value. The label column and bar width come from the measured text, so all rows share one bar
 * origin and length.
 */
using System.Windows;
using System.Windows.Media;

namespace AiTrader.Views.Controls;

/// <summary>
/// Horizontal bar chart for category breakdowns (e.g. loss by session). Every category gets its own
/// row: the label on the left, a bar scaled to the largest magnitude, and the value text right-aligned.
/// </summary>
public sealed class StatBarChart : FrameworkElement
{
    private const double RowHeight = 26;
    private const double RowGap = 6;
    private const double ValueGap = 8;

    /// <summary>
    /// AffectsMeasure is needed because the row count sets the desired height; only assigning a new
    /// list raises the change, not editing one in place.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(IReadOnlyList<StatBarItem>), typeof(StatBarChart),
        new FrameworkPropertyMetadata(null,
            FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>Rows drawn top to bottom.</summary>
    public IReadOnlyList<StatBarItem>? Items
    {
        get => (IReadOnlyList<StatBarItem>?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    private readonly Typeface _typeface = new("Microsoft YaHei");
    private readonly Brush _textBrush,
                           _mutedBrush,
                           _trackBrush;

    public StatBarChart()
    {
        // Frozen brushes are shared by every draw call without change tracking.
        _textBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xE5, 0xE7, 0xEB)));
        _mutedBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x9C, 0xA3, 0xAF)));
        _trackBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x37)));
    }

    private static Brush Freeze(SolidColorBrush b)
    {
        b.Freeze();
        return b;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        int count = Items?.Count ?? 0;
        // Three rows give 3 × 26 + 2 × 6 = 90; an empty list still reserves one row height of 26.
        double height = count == 0 ? RowHeight : count * RowHeight + Math.Max(0, count - 1) * RowGap;
        // When the available width is unbounded, 320 is requested instead.
        return new Size(double.IsInfinity(availableSize.Width) ? 320 : availableSize.Width, height);
    }

    private FormattedText Text(string s, double size, Brush brush)
        => new(s, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, _typeface,
            size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        IReadOnlyList<StatBarItem>? items = Items;
        if (items is null || items.Count == 0) return;
        // Non-finite values are left out of the scale maximum.
        double max = 0;
        foreach (StatBarItem it in items)
        {
            double av = Math.Abs(it.Value);
            if (double.IsFinite(av) && av > max) max = av;
        }

        // Value texts are right-aligned, so the widest one sets the space left for the bars.
        double valueW = 0;
        FormattedText[] values = new FormattedText[items.Count];
        for (int i = 0; i < items.Count; i++)
        {
            values[i] = Text(items[i].ValueText, 11, _textBrush);
            if (values[i].Width > valueW) valueW = values[i].Width;
        }
        FormattedText[] labels = items.Select(it => Text(it.Label, 12, _mutedBrush)).ToArray();
        // The label column is the widest label plus 8, at least 80 but capped at 40% of the width,
        // and the cap wins over the minimum. Width 500 with a widest label of 150 gives min(158,
        // 200) = 158.
        double labelW = Math.Min(Math.Max(80, labels.Max(t => t.Width) + 8), ActualWidth * 0.4);
        double barX = labelW;
        // The bar leaves 16 between itself and the widest value text and keeps at least 10. Width
        // 500, labels 158, values 40 gives 500 − 158 − 40 − 16 = 286.
        double barW = Math.Max(10, ActualWidth - barX - valueW - 16);

        for (int i = 0; i < items.Count; i++)
        {
            StatBarItem it = items[i];
            double y = i * (RowHeight + RowGap);
            // The 10-high bar is centred in the 26-high row, 8 below its top.
            double barY = y + (RowHeight - 10) / 2;

            FormattedText lab = labels[i];
            // Labels wider than the column minus 8 are cut to one line with an ellipsis.
            lab.MaxTextWidth = Math.Max(1, labelW - 8);
            lab.MaxLineCount = 1;
            lab.Trimming = TextTrimming.CharacterEllipsis;
            dc.DrawText(lab, new Point(0, y + (RowHeight - lab.Height) / 2));

            dc.DrawRectangle(_trackBrush, null, new Rect(barX, barY, barW, 10));
            // Length is proportional to magnitude: −50 against a max of 200 on a 286 bar gives
            // 71.5. Sign does not change the bar, so only Fill can tell negatives apart. If every
            // value is zero, max stays 0 and only the tracks are drawn.
            double w = max > 0 ? Math.Abs(it.Value) / max * barW : 0;
            if (w > 0) dc.DrawRectangle(it.Fill, null, new Rect(barX, barY, w, 10));
            // Each value text ends flush at the control's right edge.
            dc.DrawText(values[i], new Point(ActualWidth - values[i].Width, y + (RowHeight - values[i].Height) / 2));
        }
    }
}
