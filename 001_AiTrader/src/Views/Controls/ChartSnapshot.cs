/*
 * Renders the bars of a view off screen into a frozen RenderTargetBitmap. The padded price range
 * of the visible bars sets the vertical scale, and each bar gets an equal slot across the plot.
 * The local X and Y functions turn bar indices and prices into pixels for the candles and for
 * every overlay. Detected levels, lines and patterns are filtered by ChartLineOptions, then saved
 * indicators and the label are drawn on top.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AiTrader.Models;

namespace AiTrader.Views.Controls;

/// <summary>
/// Draws the bars of a viewport, with the detected lines and saved indicators, into a frozen
/// bitmap: the chart image sent to the AI and used for MCP screenshots.
/// </summary>
public static class ChartSnapshot
{
    /// <summary>
    /// Pixels kept free for the price axis on the right, the time axis at the bottom, and the
    /// margin on the left and top.
    /// </summary>
    private const double AxisWidth = 80, AxisHeight = 24, Margin = 8;
    /// <summary>
    /// These shared static brushes are frozen once, so they can be used from whatever thread calls
    /// Render.
    /// </summary>
    private static readonly Brush Up = Frozen(Color.FromRgb(0x10, 0xB9, 0x81));
    private static readonly Brush Down = Frozen(Color.FromRgb(0xEF, 0x44, 0x44));
    private static readonly Brush Resistance = Frozen(Color.FromRgb(0xF5, 0x9E, 0x0B));
    private static readonly Brush Support = Frozen(Color.FromRgb(0x3B, 0x82, 0xF6));
    private static readonly Brush Text = Frozen(Color.FromRgb(0x9C, 0xA3, 0xAF));
    private static readonly Brush Grid = Frozen(Color.FromArgb(0x30, 0x9C, 0xA3, 0xAF));
    private static readonly Typeface Font = new("Segoe UI");

    public static BitmapSource Render(IReadOnlyList<Bar> bars, int viewStart, int viewCount, int digits,
        ChartLineOptions lines, Brush background, int width, int height,
        IReadOnlyList<SavedIndicator>? indicators, string? label)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(background, null, new Rect(0, 0, width, height));
            // A viewCount of zero or less becomes one slot, so the slot width never divides by
            // zero.
            int count = Math.Max(1, viewCount);
            // The view may run past either end of bars, and only the overlap is drawn. An empty
            // overlap leaves just the background and the label.
            int from = Math.Max(0, viewStart), to = Math.Min(bars.Count, viewStart + count);
            if (to > from)
            {
                double low = double.MaxValue, high = double.MinValue;
                for (int i = from; i < to; i++) { low = Math.Min(low, bars[i].Low); high = Math.Max(high, bars[i].High); }
                // Pads each side by 5% of the range, but by at least one price tick (10^-digits),
                // so a flat view where high equals low still gives Y a nonzero range to divide by.
                // Example: low 1.1000, high 1.1100 and digits 5 give pad max(0.0005, 0.00001) =
                // 0.0005.
                double pad = Math.Max((high - low) * 0.05, Math.Pow(10, -Math.Clamp(digits, 0, 10)));
                low -= pad; high += pad;
                double top = Margin + (label is null ? 0 : 24), plotHeight = height - AxisHeight - top;
                double plotWidth = width - AxisWidth - Margin, slot = plotWidth / count;
                // Positions count from viewStart, not from, so a negative viewStart leaves empty
                // slots on the left. The +0.5 centres each bar in its slot. Example: width 800 and
                // count 100 give slot 7.12, and index viewStart maps to 8 + 3.56 = 11.56.
                double X(double index) => Margin + (index - viewStart + 0.5) * slot;
                double Y(double price) => top + (high - price) / (high - low) * plotHeight;
                var format = "F" + Math.Clamp(digits, 0, 10);
                // Price grid with labels on the right axis.
                for (int step = 0; step <= 4; step++)
                {
                    double price = low + (high - low) * step / 4, y = Y(price);
                    dc.DrawLine(new Pen(Grid, 1), new Point(Margin, y), new Point(Margin + plotWidth, y));
                    DrawText(dc, price.ToString(format, CultureInfo.InvariantCulture), width - AxisWidth + 4, y - 8, Text);
                }
                // Time labels: broker wall clock of a few bars.
                for (int i = from; i < to; i += Math.Max(1, (to - from) / 5))
                    DrawText(dc, DateTime.UnixEpoch.AddSeconds(bars[i].OpenTime).ToString("MM-dd HH:mm", CultureInfo.InvariantCulture),
                        X(i) - 30, height - AxisHeight + 4, Text);
                for (int i = from; i < to; i++)
                {
                    var bar = bars[i];
                    var brush = bar.Close >= bar.Open ? Up : Down;
                    dc.DrawLine(new Pen(brush, 1), new Point(X(i), Y(bar.High)), new Point(X(i), Y(bar.Low)));
                    double bodyTop = Y(Math.Max(bar.Open, bar.Close)), bodyBottom = Y(Math.Min(bar.Open, bar.Close));
                    // The body is 70% of the slot wide, centred on the wick, and at least 1 pixel
                    // tall so a bar with open equal to close stays visible.
                    dc.DrawRectangle(brush, null, new Rect(X(i) - slot * 0.35, bodyTop, slot * 0.7, Math.Max(1, bodyBottom - bodyTop)));
                }
                // Trend lines and necklines run on to the last visible bar.
                int last = to - 1;
                foreach (var level in PriceLevels.Detect(bars, viewStart, count))
                    if (level.IsResistance ? lines.Resistance : lines.Support)
                        dc.DrawLine(new Pen(level.IsResistance ? Resistance : Support, 1.5),
                            new Point(Margin, Y(level.Price)), new Point(Margin + plotWidth, Y(level.Price)));
                foreach (var line in TrendLines.Detect(bars, viewStart, count))
                    if (line.IsResistance ? lines.TrendResistance : lines.TrendSupport)
                        DrawLine(dc, line, line.StartIndex, last, line.IsResistance ? Resistance : Support, X, Y);
                if (lines.Patterns)
                    foreach (var pattern in ConsolidationPatterns.Detect(bars, viewStart, count))
                    {
                        DrawLine(dc, pattern.Upper, pattern.StartIndex, pattern.EndIndex, Resistance, X, Y);
                        DrawLine(dc, pattern.Lower, pattern.StartIndex, pattern.EndIndex, Support, X, Y);
                    }
                if (lines.Reversals)
                    foreach (var reversal in ReversalPatterns.Detect(bars, viewStart, count))
                    {
                        var pen = new Pen(reversal.IsBottom ? Up : Down, 1.5);
                        // Joins consecutive reversal points, so n points give n - 1 segments.
                        // Bottoms use the Up brush and tops use the Down brush.
                        for (int p = 1; p < reversal.Points.Count; p++)
                            dc.DrawLine(pen, new Point(X(reversal.Points[p - 1].Pivot), Y(reversal.Points[p - 1].Price)),
                                new Point(X(reversal.Points[p].Pivot), Y(reversal.Points[p].Price)));
                        DrawLine(dc, reversal.Neckline, reversal.Neckline.StartIndex, last, pen.Brush, X, Y);
                    }
                // Indicator segments are stored by time, so IndexAtTime turns each end into a bar
                // index before it is mapped to pixels. A null list draws nothing.
                foreach (var indicator in indicators ?? [])
                {
                    var pen = new Pen(Frozen(indicator.Color), 1.5);
                    foreach (var segment in indicator.Geometry.Lines)
                        dc.DrawLine(pen,
                            new Point(X(IndicatorGeometry.IndexAtTime(bars, segment.StartTime)), Y(segment.StartPrice)),
                            new Point(X(IndicatorGeometry.IndexAtTime(bars, segment.EndTime)), Y(segment.EndPrice)));
                }
            }
            // Drawn last, in the band reserved at the top, even when no bars are visible.
            if (label is not null) DrawText(dc, label, Margin, Margin, Text, 14);
        }
        // At 96 DPI one device-independent unit is one pixel, so width and height are the bitmap's
        // pixel size.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Draws a fitted line between two bar indices, taking the price at each end from line.PriceAt.
    /// </summary>
    private static void DrawLine(DrawingContext dc, TrendLine line, int from, int to, Brush brush,
        Func<double, double> x, Func<double, double> y) =>
        dc.DrawLine(new Pen(brush, 1.5), new Point(x(from), y(line.PriceAt(from))), new Point(x(to), y(line.PriceAt(to))));

    private static void DrawText(DrawingContext dc, string text, double x, double y, Brush brush, double size = 11) =>
        dc.DrawText(new FormattedText(text, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, Font, size, brush, 1.0),
            new Point(x, y));

    private static SolidColorBrush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
