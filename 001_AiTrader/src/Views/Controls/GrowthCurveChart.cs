/*
 * Draws a WPF chart of cumulative profit-and-loss points. OnRender reserves a value-axis band on
 * the right and a time-axis band at the bottom, then gets a fitted line and a value range from
 * GrowthCurve. It builds two mapping functions, index to x and value to y, which the grid, zero
 * line, average line, curve and time labels all share. Every dependency property is registered
 * with AffectsRender, so assigning any of them causes a redraw. Pens and brushes are created and
 * frozen once per instance, and with no points only EmptyText is shown, centred in the plot area.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace AiTrader.Views.Controls;

/// <summary>增长时间曲线：展示已平仓订单累计盈亏随时间的演变。</summary>
public sealed class GrowthCurveChart : FrameworkElement
{
    /// <summary>
    /// Only assigning a different list is a property change; editing the same list instance in
    /// place does not by itself trigger a redraw.
    /// </summary>
    public static readonly DependencyProperty PointsProperty =
        DependencyProperty.Register(nameof(Points), typeof(IReadOnlyList<GrowthPoint>), typeof(GrowthCurveChart),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.Register(nameof(EmptyText), typeof(string), typeof(GrowthCurveChart),
            new FrameworkPropertyMetadata("暂无已平仓交易", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SeriesLabelProperty =
        DependencyProperty.Register(nameof(SeriesLabel), typeof(string), typeof(GrowthCurveChart),
            new FrameworkPropertyMetadata("累计盈亏", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty ShowAverageProperty =
        DependencyProperty.Register(nameof(ShowAverage), typeof(bool), typeof(GrowthCurveChart),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>
    /// The default brush is frozen, so the one default instance can be shared by every chart.
    /// </summary>
    public static readonly DependencyProperty BackgroundProperty =
        DependencyProperty.Register(nameof(Background), typeof(Brush), typeof(GrowthCurveChart),
            new FrameworkPropertyMetadata(Freeze(new SolidColorBrush(Color.FromRgb(0x0a, 0x0e, 0x1a))),
                FrameworkPropertyMetadataOptions.AffectsRender));

    // 绘图区顶部留白。
    public static readonly DependencyProperty PlotTopPaddingProperty =
        DependencyProperty.Register(nameof(PlotTopPadding), typeof(double), typeof(GrowthCurveChart),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender),
            value => value is double v && double.IsFinite(v) && v >= 0);

    public IReadOnlyList<GrowthPoint>? Points { get => (IReadOnlyList<GrowthPoint>?)GetValue(PointsProperty); set => SetValue(PointsProperty, value); }
    public string? EmptyText { get => (string?)GetValue(EmptyTextProperty); set => SetValue(EmptyTextProperty, value); }
    public string? SeriesLabel { get => (string?)GetValue(SeriesLabelProperty); set => SetValue(SeriesLabelProperty, value); }
    public bool ShowAverage { get => (bool)GetValue(ShowAverageProperty); set => SetValue(ShowAverageProperty, value); }
    public Brush? Background { get => (Brush?)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    /// <summary>
    /// NaN, infinite or negative values fail the validation callback registered with the property,
    /// so assigning one throws instead of reaching PlotRect.
    /// </summary>
    public double PlotTopPadding { get => (double)GetValue(PlotTopPaddingProperty)!; set => SetValue(PlotTopPaddingProperty, value); }

    private const double ValueAxisWidth = 74d;   // 右侧金额轴宽（金额较长）
    private const double TimeAxisHeight = 20d;   // 底部时间轴高
    /// <summary>
    /// The grid loop is inclusive, so 5 gives six horizontal lines and six value labels.
    /// </summary>
    private const int GridLines = 5;

    /// <summary>
    /// Built once in the constructor and frozen, so every OnRender call reuses them instead of
    /// allocating new pens.
    /// </summary>
    private readonly Pen _gridPen, _zeroPen, _curvePen, _avgPen;
    private readonly Brush _textBrush;
    private readonly Typeface _typeface = new("Microsoft YaHei");

    public GrowthCurveChart()
    {
        _gridPen = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x37, 0x41, 0x51))), 1));
        _zeroPen = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x6b, 0x72, 0x80))), 1.2));
        _curvePen = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0x60, 0xa5, 0xfa))), 1.6));
        _avgPen = FreezePen(new Pen(Freeze(new SolidColorBrush(Color.FromRgb(0xef, 0x44, 0x44))), 1.2));
        _textBrush = Freeze(new SolidColorBrush(Color.FromRgb(0x9c, 0xa3, 0xaf)));
    }

    private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
    private static Pen FreezePen(Pen p) { p.Freeze(); return p; }

    /// <summary>
    /// The plot rectangle starts at x 0, sits 4 px below PlotTopPadding, and gives up the axis
    /// bands on the right and bottom, clamped at zero. Example: a 400x200 control with padding 10
    /// gives a rect at (0,14) sized 326x166.
    /// </summary>
    private Rect PlotRect => new(0, PlotTopPadding + 4, Math.Max(0, ActualWidth - ValueAxisWidth),
        Math.Max(0, ActualHeight - TimeAxisHeight - PlotTopPadding - 4));

    /// <summary>
    /// PixelsPerDip from the element's current DPI keeps the glyphs correctly scaled on high-DPI
    /// displays; size defaults to 10 and brush to the grey text brush.
    /// </summary>
    private FormattedText Text(string s, double size = 10, Brush? brush = null) =>
        new(s, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, _typeface, size,
            brush ?? _textBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip);

    protected override void OnRender(DrawingContext dc)
    {
        var plot = PlotRect;
        // When the plot is 4 px or less in either direction, nothing is drawn at all, not even the
        // background.
        if (plot.Width <= 4 || plot.Height <= 4) return;
        dc.DrawRectangle(Background, null, new Rect(0, 0, ActualWidth, ActualHeight));

        var pts = Points;
        if (pts is null || pts.Count == 0)
        {
            // A null EmptyText draws an empty string; the text is centred inside the plot
            // rectangle rather than the whole control.
            var ft = Text(EmptyText ?? "", 12);
            dc.DrawText(ft, new Point(plot.Left + (plot.Width - ft.Width) / 2, plot.Top + (plot.Height - ft.Height) / 2));
            return;
        }

        // Values are copied into an array because GrowthCurve.Fit and Range take an array; the
        // vertical scale is derived from both the values and the fitted line.
        var values = new double[pts.Count];
        for (int i = 0; i < pts.Count; i++) values[i] = pts[i].Value;
        var line = GrowthCurve.Fit(values);
        var (min, max) = GrowthCurve.Range(values, line);
        double span = max - min;

        // X ignores the points' times and spaces indices evenly; a single point sits at the left
        // edge. Example: 5 points over width 400 puts index 3 at x 300.
        double cuu(int i) => pts.Count == 1 ? plot.Left : plot.Left + (i * (plot.Width / (pts.Count - 1)));
        // Maps min to the plot bottom and max to the top. Example: min -50, max 150, height 200,
        // bottom 214 puts value 0 at y 164.
        double cut(double v) => plot.Bottom - ((v - min) / span) * plot.Height;

        // Drawing order sets stacking: grid first, then zero line, average line and curve, with
        // axis labels and legend on top.
        DrawGrid(dc, plot, min, max);

        // 零线
        var zeroY = cut(0);
        // The zero line is drawn only when 0 falls inside the plotted range.
        if (zeroY >= plot.Top && zeroY <= plot.Bottom)
            dc.DrawLine(_zeroPen, new Point(plot.Left, zeroY), new Point(plot.Right, zeroY));

        // 均值线
        if (ShowAverage)
            dc.DrawLine(_avgPen,
                new Point(cuu(0), cut(line.At(0))),
                new Point(cuu(pts.Count - 1), cut(line.At(pts.Count - 1))));

        // The average line drawn just above runs between the fitted line's values at the first and
        // last index, using the same x and y mappings as the curve.
        DrawCurve(dc, pts, cuu, cut);
        DrawTimeAxis(dc, plot, pts, cuu);
        DrawLegend(dc, plot);
    }

    private void DrawGrid(DrawingContext dc, Rect plot, double min, double max)
    {
        // Row 0 is the top line labelled max and row GridLines the bottom labelled min. Example:
        // min 0, max 1000 gives labels 1000, 800, 600, 400, 200, 0.
        for (int g = 0; g <= GridLines; g++)
        {
            double y = plot.Top + (plot.Height * g / GridLines);
            dc.DrawLine(_gridPen, new Point(plot.Left, y), new Point(plot.Right, y));
            double val = max - ((max - min) * g / GridLines);
            var ft = Text(FormatMoney(val));
            // Labels sit 6 px right of the plot inside the reserved value-axis band, vertically
            // centred on their grid line.
            dc.DrawText(ft, new Point(plot.Right + 6, y - ft.Height / 2));
        }
        // Left and right borders close the grid on both sides.
        dc.DrawLine(_gridPen, new Point(plot.Left, plot.Top), new Point(plot.Left, plot.Bottom));
        dc.DrawLine(_gridPen, new Point(plot.Right, plot.Top), new Point(plot.Right, plot.Bottom));
    }

    private void DrawCurve(DrawingContext dc, IReadOnlyList<GrowthPoint> pts,
        Func<int, double> x, Func<double, double> y)
    {
        // One point would give a figure with no segment to stroke, so it is drawn as a 4x4 square
        // in the curve colour.
        if (pts.Count == 1)
        {
            var p = new Point(x(0), y(pts[0].Value));
            dc.DrawRectangle(_curvePen.Brush, null, new Rect(p.X - 2, p.Y - 2, 4, 4));
            return;
        }
        // An open, unfilled polyline through every point, frozen once built because it is only
        // drawn.
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(new Point(x(0), y(pts[0].Value)), isFilled: false, isClosed: false);
            for (int i = 1; i < pts.Count; i++)
                ctx.LineTo(new Point(x(i), y(pts[i].Value)), isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, _curvePen, geo);
    }

    private void DrawTimeAxis(DrawingContext dc, Rect plot, IReadOnlyList<GrowthPoint> pts, Func<int, double> x)
    {
        // Only the first and last dates are labelled; ToLocalTime treats an Unspecified DateTime
        // as UTC.
        var first = pts[0].Time.ToLocalTime().ToString("yyyy-MM-dd");
        var ft0 = Text(first);
        dc.DrawText(ft0, new Point(plot.Left + 2, plot.Bottom + 4));
        // With a single point only the first date appears, so no label overlaps.
        if (pts.Count > 1)
        {
            var last = pts[^1].Time.ToLocalTime().ToString("yyyy-MM-dd");
            var ft1 = Text(last);
            // The last date is right-aligned to the plot edge using its measured width.
            dc.DrawText(ft1, new Point(plot.Right - ft1.Width - 2, plot.Bottom + 4));
        }
    }

    private void DrawLegend(DrawingContext dc, Rect plot)
    {
        // The legend sits at the top-left of the plot in the curve's colour; a null SeriesLabel
        // draws an empty string.
        var ft = Text(SeriesLabel ?? "", brush: _curvePen.Brush);
        dc.DrawText(ft, new Point(plot.Left + 8, plot.Top + 4));
        if (ShowAverage)
        {
            // The average label is stacked 2 px below the series label and appears only together
            // with the average line.
            var ft2 = Text("平均", brush: _avgPen.Brush);
            dc.DrawText(ft2, new Point(plot.Left + 8, plot.Top + 4 + ft.Height + 2));
        }
    }

    /// <summary>
    /// Uses invariant culture so the decimal point never depends on locale; the sign is kept.
    /// Examples: 1234567 gives "1.23M", 25000 gives "25k", 9999.5 gives "9999.5".
    /// </summary>
    private static string FormatMoney(double v)
    {
        double abs = Math.Abs(v);
        if (abs >= 1_000_000) return (v / 1_000_000).ToString("0.##", CultureInfo.InvariantCulture) + "M";
        if (abs >= 10_000) return (v / 1000).ToString("0.#", CultureInfo.InvariantCulture) + "k";
        return v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}

/// <summary>某一时点的累计盈亏，供增长时间曲线绘制。</summary>
public readonly record struct GrowthPoint(DateTime Time, double Value);
