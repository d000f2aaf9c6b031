/*
 * Drives the puzzle dialog. It paints a random scene, cuts a notch-shaped piece out of it at the
 * model's target, and moves the piece, handle and progress bar as the thumb is dragged. A passing
 * release disables the handle and starts a 350 ms timer that closes the dialog with true. Escape
 * or Cancel closes it with false, and Refresh picks a new target and redraws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AiTrader.Services;

namespace AiTrader.Views;

public partial class RegistrationPuzzleWindow : Window
{
    private readonly RegistrationPuzzle _puzzle = new();
    /// <summary>
    /// The short delay lets the success hint show before the dialog closes.
    /// </summary>
    private readonly DispatcherTimer _successTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };

    public RegistrationPuzzleWindow()
    {
        InitializeComponent();
        // The timer is stopped first so the tick fires only once; setting DialogResult then closes
        // the dialog.
        _successTimer.Tick += delegate { _successTimer.Stop(); DialogResult = true; };
        // Keeps a pending tick from setting DialogResult after the window has closed.
        Closed += delegate { _successTimer.Stop(); };
        PreviewKeyDown += delegate(object _, System.Windows.Input.KeyEventArgs e) { if (e.Key == System.Windows.Input.Key.Escape) DialogResult = false; };
        // This must run after InitializeComponent, because DrawPuzzle uses the named elements.
        DrawPuzzle();
    }

    private void DrawPuzzle()
    {
        var scene = new DrawingGroup();
        using (DrawingContext context = scene.Open())
        {
            context.DrawRectangle(new LinearGradientBrush(Color.FromRgb(24, 39, 59), Color.FromRgb(70, 65, 44), 90), null, new Rect(0, 0, RegistrationPuzzle.ImageWidth, RegistrationPuzzle.ImageHeight));
            context.DrawEllipse(new SolidColorBrush(Color.FromRgb(219, 182, 100)), null, new Point(Random.Shared.Next(50, 400), 48), 23, 23);
            for (var band = 0; band < 3; band++)
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext path = geometry.Open())
                {
                    path.BeginFigure(new Point(0, 214), true, true);
                    // x steps 0, 58, …, 464, giving nine ridge points per band. Each band is
                    // shifted down by 28, so later bands sit lower.
                    for (var x = 0; x <= 464; x += 58) path.LineTo(new Point(x, Random.Shared.Next(60, 115) + band * 28), true, false);
                    path.LineTo(new Point(464, 214), true, false);
                }
                // Each band gets darker; band 2, for example, gives (22, 43, 52).
                context.DrawGeometry(new SolidColorBrush(Color.FromRgb((byte)(40 - band * 9), (byte)(67 - band * 12), (byte)(76 - band * 12))), new Pen(new SolidColorBrush(Color.FromArgb(90, 214, 183, 114)), 1), geometry);
            }
            for (var spark = 0; spark < 35; spark++) context.DrawEllipse(new SolidColorBrush(Color.FromArgb(110, 237, 211, 147)), null, new Point(Random.Shared.Next(8, 456), Random.Shared.Next(8, 206)), 1.5, 1.5);
        }

        Scene.Source = new DrawingImage(scene);
        // The same geometry outlines both the gap and the piece, so their shapes match exactly.
        Geometry notch = Geometry.Parse("M 0,8 L 14,8 C 10,-2 30,-2 26,8 L 40,8 L 40,20 C 50,16 50,36 40,32 L 40,48 L 0,48 Z");
        Target.Data = notch;
        Piece.Data = notch;
        // The Viewbox takes the 48x48 patch of the scene at the target and maps it onto the
        // piece's own 48x48 box, so the piece shows exactly what the gap hides.
        Piece.Fill = new DrawingBrush(scene)
        {
            ViewboxUnits = BrushMappingMode.Absolute,
            Viewbox = new Rect(_puzzle.TargetX, _puzzle.TargetY, RegistrationPuzzle.PieceSize, RegistrationPuzzle.PieceSize),
            ViewportUnits = BrushMappingMode.Absolute,
            Viewport = new Rect(0, 0, RegistrationPuzzle.PieceSize, RegistrationPuzzle.PieceSize),
            Stretch = Stretch.Fill
        };
        Canvas.SetLeft(Target, _puzzle.TargetX);
        Canvas.SetTop(Target, _puzzle.TargetY);
        // Only the piece's left edge ever changes; its top stays at the gap's row.
        Canvas.SetTop(Piece, _puzzle.TargetY);
        UpdatePosition();
    }

    private void UpdatePosition()
    {
        Canvas.SetLeft(Piece, _puzzle.Position);
        Canvas.SetLeft(Handle, _puzzle.Position);
        // The bar is 48 wide at position 0 and reaches 464 at Travel 416.
        Progress.Width = _puzzle.Position + RegistrationPuzzle.PieceSize;
    }

    private void Handle_DragStarted(object sender, DragStartedEventArgs e)
    {
        Hint.Text = "对准缺口后松开";
        Hint.Foreground = (Brush)FindResource("BrushMuted");
        TrackHint.Visibility = Visibility.Hidden;
    }

    private void Handle_DragDelta(object sender, DragDeltaEventArgs e)
    {
        // Adds the reported change to the current position; MoveTo clamps it to 0..416.
        _puzzle.MoveTo(_puzzle.Position + e.HorizontalChange);
        UpdatePosition();
    }

    private void Handle_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        // Short-circuiting keeps a cancelled drag from ever being judged.
        if (!e.Canceled && _puzzle.Complete())
        {
            Hint.Text = "验证通过，正在获取验证码…";
            Hint.Foreground = (Brush)FindResource("BrushSuccess");
            Handle.IsEnabled = false;
            _successTimer.Start();
        }
        else
        {
            // Complete already zeroes on a miss; this also resets a cancelled drag.
            _puzzle.MoveTo(0);
            Hint.Text = "未对准缺口，请重试或换一张";
            Hint.Foreground = (Brush)FindResource("BrushDanger");
            TrackHint.Visibility = Visibility.Visible;
        }

        // Runs in both branches so the snap to target or the reset to 0 is drawn.
        UpdatePosition();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Stops a pending success from closing the dialog on the new puzzle.
        _successTimer.Stop();
        _puzzle.Refresh();
        Handle.IsEnabled = true;
        TrackHint.Visibility = Visibility.Visible;
        Hint.Text = "完成拼图后获取短信验证码";
        Hint.Foreground = (Brush)FindResource("BrushMuted");
        DrawPuzzle();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is pressed.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }
}
