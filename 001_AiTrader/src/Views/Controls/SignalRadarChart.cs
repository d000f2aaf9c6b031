/*
 * Draws a six-axis radar chart on the Canvas from the RadarMetricItem entries in ItemsSource.
 * Every call to RenderChart clears and rebuilds all visuals, and it runs whenever ItemsSource is
 * reassigned, the control resizes, or it loads. It draws only when there are exactly six items and
 * the control is at least 80 by 80. It then adds the grid, spokes, label panes, scale labels, the
 * value polygon and value dots in that order, so later elements paint on top. Values are
 * percentages mapped from 0–100 onto centre-to-rim, and MetricToolTip builds the tooltip shared by
 * each label pane and its dot.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace AiTrader.Views.Controls;

public partial class SignalRadarChart : UserControl
{
    /// <summary>
    /// Only assigning a new collection triggers the redraw; adding or changing items inside the
    /// same collection does not.
    /// </summary>
    public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
        nameof(ItemsSource), typeof(IEnumerable), typeof(SignalRadarChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, (d, _) => ((SignalRadarChart)d).RenderChart()));

    public SignalRadarChart()
    {
        InitializeComponent();
        // The radius and label positions depend on the actual size, so every resize requires a
        // full rebuild.
        SizeChanged += (_, _) => RenderChart();
        Loaded += (_, _) => RenderChart();
    }

    public IEnumerable? ItemsSource { get => (IEnumerable?)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }

    private void RenderChart()
    {
        // The callbacks can fire before the XAML-named Canvas exists, so drawing is skipped until
        // it does.
        if (Canvas is null)
        {
            return;
        }

        Canvas.Children.Clear();
        // A null source becomes empty, which leaves the canvas cleared. Cast throws if any item is
        // not a RadarMetricItem.
        var metrics = (ItemsSource?.Cast<RadarMetricItem>() ?? Array.Empty<RadarMetricItem>()).ToArray();
        // Axis angles are fixed at 60° steps, so any count other than six draws nothing.
        if (metrics.Length != 6 || ActualWidth < 80 || ActualHeight < 80)
        {
            return;
        }

        var cx = ActualWidth / 2;
        var cy = ActualHeight / 2;
        // Keep every metric's two rendered lines inside the pane. Labels
        // are anchored against the left and right edges, so use the tighter
        // of those horizontal constraints. The vertical reservation covers
        // the top metric's two labels above the centre, not just its zero point.
        var radiusX = (ActualWidth / 2 - 92 - 10) / Math.Sin(Math.PI / 3);
        // Example: for a 400×300 control, radiusX = (200 − 102) / 0.866 ≈ 113.2 and the vertical
        // limit is (300 − 86) / 2 = 107, giving a radius of 107. The radius never drops below 12.
        var radius = Math.Max(12, Math.Min(radiusX, (ActualHeight - 86) / 2));
        // Axis i sits at −90° + i·60°: axis 0 points up, 1 and 2 point to the right, 3 points
        // down, and 4 and 5 point to the left. An amount of 0 is the centre and 1 is the rim.
        Point Point(int i, double amount) { var a = -Math.PI / 2 + i * Math.PI / 3; return new(cx + Math.Cos(a) * radius * amount, cy + Math.Sin(a) * radius * amount); }
        // The steps .25, .5, .75 and 1 are exact in binary, so the loop reaches 1 and draws four
        // rings.
        for (double scale = .25; scale <= 1; scale += .25)
        {
            var grid = new Polygon { Points = new PointCollection(Enumerable.Range(0, 6).Select(i => Point(i, scale))) };
            grid.Stroke = new SolidColorBrush(Color.FromRgb(55, 70, 92)); grid.StrokeThickness = 1; grid.Fill = Brushes.Transparent;
            Canvas.Children.Add(grid);
        }
        for (int i = 0; i < 6; i++)
        {
            var p = Point(i, 1); var line = new Line { X1 = cx, Y1 = cy, X2 = p.X, Y2 = p.Y, Stroke = new SolidColorBrush(Color.FromRgb(43, 61, 87)), StrokeThickness = 1 }; Canvas.Children.Add(line);
            var label = metrics[i].Label; var w = 92d;
            // Labels on the right-hand axes align left and labels on the left-hand axes align
            // right, so text grows away from the chart.
            var align = i is 1 or 2 ? TextAlignment.Left : i is 4 or 5 ? TextAlignment.Right : TextAlignment.Center;
            // A label is one compact pane that names the displayed metric
            // and its currently displayed value. The explanation belongs in
            // the tooltip on that same pane.
            var caption = new TextBlock { Text = label, TextAlignment = align, Foreground = new SolidColorBrush(metrics[i].IsPlatformMetric ? Color.FromRgb(211, 172, 89) : Color.FromRgb(145, 165, 193)), FontSize = 11 };
            var reading = new TextBlock { Text = metrics[i].Display, TextAlignment = align, Foreground = new SolidColorBrush(metrics[i].IsPlatformMetric ? Color.FromRgb(255, 218, 112) : Color.FromRgb(215, 231, 255)), FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 3, 0, 0) };
            // Whole-pane affordance rather than just its text/background:
            // an explanatory tooltip should be discoverable by hovering
            // anywhere on this metric's existing label area.
            var labels = new StackPanel { Width = w, Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Help };
            labels.Children.Add(caption);
            labels.Children.Add(reading);
            labels.ToolTip = MetricToolTip(metrics[i]);
            // Give the explanation time to be read.
            System.Windows.Controls.ToolTipService.SetShowDuration(labels, 30000);
            // A 10px gap separates each side label from its axis tip. The 92px width matches the
            // width reserved in radiusX.
            Canvas.SetLeft(labels, i is 1 or 2 ? p.X + 10 : i is 4 or 5 ? p.X - (w + 10) : p.X - w / 2);
            // The top pane sits fully above its tip, the bottom pane sits below it, and side panes
            // sit roughly centred on theirs.
            Canvas.SetTop(labels, i switch { 0 => p.Y - 39, 3 => p.Y + 8, _ => p.Y - 17 });
            Canvas.Children.Add(labels);
        }
        // Labels for the fixed 0-100% scale.
        foreach (var boundary in new[] { 0d, .5, 1d })
        {
            var label = new TextBlock { Text = $"{boundary * 100:0}%", FontSize = 9, Foreground = new SolidColorBrush(Color.FromRgb(97, 122, 158)), IsHitTestVisible = false };
            Canvas.SetLeft(label, cx + 6);
            // Scale labels sit just right of the upward axis 0, at 0%, 50% and 100% of the radius.
            Canvas.SetTop(label, cy - radius * boundary - 5);
            Canvas.Children.Add(label);
        }

        // The polygon is drawn only when all six values are finite. Otherwise, only the individual
        // dots below appear.
        if (metrics.All(m => m.Value is double v && double.IsFinite(v)))
        {
            // For example, a value of 130 clamps to the rim and −5 clamps to the centre.
            var poly = new Polygon { Points = new PointCollection(metrics.Select((m, i) => Point(i, Math.Clamp(m.Value!.Value / 100, 0, 1)))) };
            // Fill plus a lighter outline: the fill alone is only 18% alpha.
            poly.Fill = new SolidColorBrush(Color.FromArgb(45, 105, 166, 255));
            poly.Stroke = new SolidColorBrush(Color.FromRgb(121, 173, 255));
            poly.StrokeThickness = 2;
            Canvas.Children.Add(poly);
        }

        for (int i = 0; i < 6; i++)
        {
            var v = metrics[i].Value;
            if (v is double d && double.IsFinite(d))
            {
                var p = Point(i, Math.Clamp(d / 100, 0, 1));
                var dot = new Ellipse { Width = 6, Height = 6, Fill = metrics[i].IsPlatformMetric ? new SolidColorBrush(Color.FromRgb(255, 218, 112)) : Brushes.LightSkyBlue };
                dot.ToolTip = MetricToolTip(metrics[i]);
                dot.Cursor = System.Windows.Input.Cursors.Help;
                // Offsetting by 3 centres the 6px dot on the value point.
                Canvas.SetLeft(dot, p.X - 3); Canvas.SetTop(dot, p.Y - 3); Canvas.Children.Add(dot);
            }
        }
    }

    private ToolTip MetricToolTip(RadarMetricItem metric)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock { Text = $"{metric.Label} {metric.Display}", Foreground = new SolidColorBrush(metric.IsPlatformMetric ? Color.FromRgb(255, 218, 112) : Color.FromRgb(215, 231, 255)), FontWeight = FontWeights.SemiBold, FontSize = 13 });
        stack.Children.Add(new TextBlock { Text = metric.Help, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        // This applies the application's implicit ToolTip style when one is found; otherwise the
        // style stays null.
        return new ToolTip { MaxWidth = 360, Style = TryFindResource(typeof(ToolTip)) as Style, Content = stack };
    }
}
