/*
 * A bar chart of profit per period, drawn in OnRender. Each bar grows up or down from a zero line
 * against a Y axis. The axis bounds are rounded out to a 1, 2 or 5 times power-of-ten tick step.
 * Rendering saves the plot rectangle in _plot. OnMouseMove uses that rectangle to map the cursor
 * to a row and show its Description as a tooltip.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AiTrader.ViewModels;

namespace AiTrader.Views.Controls;

/// <summary>
/// Draws one profit/loss bar per period, growing from the zero line:
/// profits upward, losses downward.
/// </summary>
public sealed class ProfitLossChart : FrameworkElement
{
    /// <summary>
    /// This is Rect.Empty whenever nothing was drawn, which turns tooltips off.
    /// </summary>
    private Rect _plot;

    private readonly Typeface _typeface = new("Microsoft YaHei");
    private readonly Brush _muted = new SolidColorBrush(Color.FromRgb(0x9C,0xA3,0xAF));
    private readonly Brush _text = new SolidColorBrush(Color.FromRgb(0xE5,0xE7,0xEB));
    private readonly Pen _gridPen = new(new SolidColorBrush(Color.FromRgb(0x25,0x30,0x44)), 1);
    private readonly Pen _zeroPen = new(new SolidColorBrush(Color.FromRgb(0x60,0x70,0x84)), 1);

    public static readonly DependencyProperty RowsProperty = DependencyProperty.Register(
        nameof(Rows), typeof(IReadOnlyList<ProfitLossBarRow>),
        typeof(ProfitLossChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty PositiveBrushProperty = DependencyProperty.Register(
        nameof(PositiveBrush), typeof(Brush), typeof(ProfitLossChart),
        new FrameworkPropertyMetadata(Brushes.IndianRed, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty NegativeBrushProperty = DependencyProperty.Register(
        nameof(NegativeBrush), typeof(Brush), typeof(ProfitLossChart),
        new FrameworkPropertyMetadata(Brushes.MediumAquamarine, FrameworkPropertyMetadataOptions.AffectsRender));

    public IReadOnlyList<ProfitLossBarRow>? Rows
    {
        get => (IReadOnlyList<ProfitLossBarRow>?)GetValue(RowsProperty);
        set => SetValue(RowsProperty, value);
    }

    public Brush PositiveBrush
    {
        get => (Brush)GetValue(PositiveBrushProperty);
        set => SetValue(PositiveBrushProperty, value);
    }

    public Brush NegativeBrush
    {
        get => (Brush)GetValue(NegativeBrushProperty);
        set => SetValue(NegativeBrushProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        // Filling the whole area, even transparently, makes it hit-testable so mouse moves reach
        // the tooltip logic.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        _plot = Rect.Empty;

        IReadOnlyList<ProfitLossBarRow>? rows = Rows;
        if (rows is null || rows.Count == 0 || ActualWidth < 120 || ActualHeight < 80) return;

        // Zero is forced into the range so the zero line is always on the axis.
        double min = Math.Min(0, rows.Min(row => row.Row.Profit));
        double max = Math.Max(0, rows.Max(row => row.Row.Profit));
        if (!double.IsFinite(min) || !double.IsFinite(max)) return;
        double range = max - min;
        // For example, with profits from -130 to 870 the range is 1000 and the raw step 250, which
        // rounds up to 500. The bounds then become -500 and 1000, giving 3 tick intervals and 0
        // decimals.
        double step = TickStep(range > 0 ? range / 4 : 1);
        min = Math.Floor(min / step) * step;
        max = Math.Ceiling(max / step) * step;
        // When all profits are zero, the range is 0 and the step is 1, so this widens the axis to
        // 0..1 to avoid dividing by zero in Y.
        if (max == min) max = min + step;
        // A step of 0.05 gives log10 of -1.3, which floors to -2, so labels show 2 decimals.
        int decimals = Math.Clamp(-(int)Math.Floor(Math.Log10(step)), 0, 8);
        string Format(double value) => value.ToString("N" + decimals, CultureInfo.CurrentCulture);
        double Y(double value) => _plot.Bottom - ((value - min) / (max - min) * _plot.Height);

        // The left margin fits the wider of the two end labels plus a gap, and is at least 48.
        double left = Math.Max(48, Math.Max(Text(Format(min), _muted).Width, Text(Format(max), _muted).Width) + 12);
        if (ActualWidth < left + 30) return;
        // The bottom 50 px are reserved for the period labels drawn 29 px below the plot.
        Rect plot = _plot = new(left, 22, ActualWidth - left - 16, ActualHeight - 72);

        // Rounding absorbs floating-point error so the top tick is not lost.
        int ticks = (int)Math.Round((max - min) / step);
        for (int tick = 0; tick <= ticks; tick++)
        {
            double value = min + tick * step;
            double y = Y(value);
            dc.DrawLine(_gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            FormattedText label = Text(Format(value), _muted);
            dc.DrawText(label, new Point(plot.Left - label.Width - 10, y - label.Height / 2));
        }

        double zero = Y(0);
        dc.DrawLine(_zeroPen, new Point(plot.Left, zero), new Point(plot.Right, zero));
        // Each row gets an equal slot. Bars take 56% of it, up to 42 px.
        double unit = plot.Width / rows.Count;
        double barWidth = Math.Min(42, unit * 0.56);
        for (int i = 0; i < rows.Count; i++)
        {
            ProfitLossBarRow row = rows[i];
            double x = plot.Left + (i + 0.5) * unit;
            double y = Y(row.Row.Profit);
            // Zero rows draw no bar. Other bars are at least 0.5 px tall so tiny values stay
            // visible.
            if (row.Row.Profit != 0)
                dc.DrawRoundedRectangle(row.IsPositive ? PositiveBrush : NegativeBrush, null,
                    new Rect(x - barWidth / 2, Math.Min(y, zero), barWidth, Math.Max(0.5, Math.Abs(y - zero))), 2, 2);
            // Value labels appear only in slots 72 px or wider, and only if the text fits. They go
            // below negative bars and above all others.
            if (unit >= 72)
            {
                FormattedText result = Text(row.ProfitText, _text);
                if (result.Width <= unit - 4)
                    dc.DrawText(result, new Point(x - result.Width / 2, row.IsNegative ? y + 3 : y - result.Height - 3));
            }
        }

        // One period label fits per 110 px, with at least one and no more than the row count.
        int labelCount = Math.Min(rows.Count, Math.Max(1, (int)(plot.Width / 110)));
        for (int item = 0; item < labelCount; item++)
        {
            // Labels spread evenly from the first row to the last. For example, 10 rows with 4
            // labels gives indices 0, 3, 6 and 9. A single label goes on the last row.
            int index = labelCount == 1 ? rows.Count - 1 : (int)Math.Round(item * (rows.Count - 1.0) / (labelCount - 1));
            FormattedText label = Text(rows[index].Period.Replace('-', '/'), _muted);
            double x = plot.Left + (index + 0.5) * unit;
            // The clamp keeps edge labels inside the plot's horizontal span.
            dc.DrawText(label, new Point(Math.Clamp(x - label.Width / 2, plot.Left,
                Math.Max(plot.Left, plot.Right - label.Width)), plot.Bottom + 29));
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        System.Windows.Point point = e.GetPosition(this);
        if (!_plot.IsEmpty && _plot.Contains(point) && Rows is { Count: > 0 } rows)
        {
            // This uses the same equal-slot split as the bars. The clamp covers the cursor on the
            // exact right edge.
            int index = Math.Clamp((int)((point.X - _plot.Left) / _plot.Width * rows.Count), 0, rows.Count - 1);
            ToolTip = rows[index].Description;
            return;
        }
        ToolTip = null;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        ToolTip = null;
    }

    private FormattedText Text(string value, Brush brush) => new(
        value, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, _typeface, 11, brush,
        VisualTreeHelper.GetDpi(this).PixelsPerDip);

    private static double TickStep(double raw)
    {
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        double normal = raw / magnitude;
        // Rounds raw up to 1, 2, 5 or 10 times its power of ten. For example, 250 has magnitude
        // 100 and normalised value 2.5, which gives 500.
        return (normal <= 1 ? 1 : normal <= 2 ? 2 : normal <= 5 ? 5 : 10) * magnitude;
    }
}
