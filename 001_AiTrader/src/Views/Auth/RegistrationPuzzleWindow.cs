/*
 * Shows a slider puzzle that must be solved before an SMS code is sent. RegistrationPuzzle holds
 * the target coordinates and the slider position, and this window only draws them. Each draw
 * builds a random scene and cuts a piece from it at the target. Dragging moves the piece, and
 * release asks the puzzle whether it is complete. Success closes with true after a short delay,
 * failure resets the slider, and Refresh starts over with a new target and scene.
 */
using AiTrader.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace AiTrader.Views.Auth
{
    public partial class RegistrationPuzzleWindow : Window
    {
        private readonly RegistrationPuzzle _puzzle = new();
        /// <summary>
        /// The timer leaves the success hint on screen for 350 ms before setting DialogResult to
        /// true, which closes the dialog, and it runs only once.
        /// </summary>
        private readonly DispatcherTimer _successTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
        /// <summary>
        /// Pressing Escape sets DialogResult to false, which closes the dialog as a cancel.
        /// </summary>
        public RegistrationPuzzleWindow() { InitializeComponent(); _successTimer.Tick += (_, _) => { _successTimer.Stop(); DialogResult = true; }; Closed += (_, _) => _successTimer.Stop(); PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; }; DrawPuzzle(); }
        private void DrawPuzzle()
        {
            // Each call draws a new random 464 by 214 scene: a disc at a random x, three hill
            // layers set 28 units lower per layer with random ridge heights, and 35 random dots.
            var art = new DrawingGroup(); using (var dc = art.Open()) { dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(24, 39, 59), Color.FromRgb(70, 65, 44), 90), null, new Rect(0, 0, 464, 214)); dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(219, 182, 100)), null, new Point(Random.Shared.Next(50, 400), 48), 23, 23); for (var layer = 0; layer < 3; layer++) { var hillGeometry = new StreamGeometry(); using (var ctx = hillGeometry.Open()) { ctx.BeginFigure(new Point(0, 214), true, true); for (var x = 0; x <= 464; x += 58) ctx.LineTo(new Point(x, Random.Shared.Next(60, 115) + layer * 28), true, false); ctx.LineTo(new Point(464, 214), true, false); } dc.DrawGeometry(new SolidColorBrush(Color.FromRgb((byte)(40 - layer * 9), (byte)(67 - layer * 12), (byte)(76 - layer * 12))), new Pen(new SolidColorBrush(Color.FromArgb(90, 214, 183, 114)), 1), hillGeometry); } for (var i = 0; i < 35; i++) dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(110, 237, 211, 147)), null, new Point(Random.Shared.Next(8, 456), Random.Shared.Next(8, 206)), 1.5, 1.5); }
            Scene.Source = new DrawingImage(art);
            const string pieceData = "M 0,8 L 14,8 C 10,-2 30,-2 26,8 L 40,8 L 40,20 C 50,16 50,36 40,32 L 40,48 L 0,48 Z";
            var pieceGeometry = Geometry.Parse(pieceData);
            Target.Data = pieceGeometry;
            Piece.Data = pieceGeometry;
            // The piece is filled with the same drawing cropped to the 48 by 48 square at the
            // target. For a target at (200, 80), the viewbox (200, 80, 48, 48) is stretched onto
            // the piece's 0 to 48 area, so the piece shows the scene behind the gap.
            Piece.Fill = new DrawingBrush(art) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(_puzzle.TargetX, _puzzle.TargetY, 48, 48), ViewportUnits = BrushMappingMode.Absolute, Viewport = new Rect(0, 0, 48, 48), Stretch = Stretch.Fill };
            // The piece shares the target's top, so only its horizontal position changes.
            Canvas.SetLeft(Target, _puzzle.TargetX); Canvas.SetTop(Target, _puzzle.TargetY); Canvas.SetTop(Piece, _puzzle.TargetY);
            UpdatePosition();
        }
        /// <summary>
        /// The piece and handle move together. The progress bar runs 48 units past the position, so
        /// position 100 gives a width of 148.
        /// </summary>
        private void UpdatePosition() { Canvas.SetLeft(Piece, _puzzle.Position); Canvas.SetLeft(Handle, _puzzle.Position); Progress.Width = _puzzle.Position + 48; }
        private void Handle_DragStarted(object sender, DragStartedEventArgs e) { Hint.Text = "对准缺口后松开"; Hint.Foreground = (Brush)FindResource("BrushMuted"); TrackHint.Visibility = Visibility.Hidden; }
        /// <summary>
        /// The raw position plus the drag delta is passed to MoveTo, so any limit on the range
        /// comes from RegistrationPuzzle.
        /// </summary>
        private void Handle_DragDelta(object sender, DragDeltaEventArgs e) { _puzzle.MoveTo(_puzzle.Position + e.HorizontalChange); UpdatePosition(); }
        /// <summary>
        /// A cancelled drag or a miss resets the slider to 0. A pass disables the handle, so it
        /// cannot be dragged again before the dialog closes.
        /// </summary>
        private void Handle_DragCompleted(object sender, DragCompletedEventArgs e) { if (!e.Canceled && _puzzle.Complete()) { Hint.Text = "验证通过，正在获取验证码…"; Hint.Foreground = (Brush)FindResource("BrushSuccess"); Handle.IsEnabled = false; _successTimer.Start(); } else { _puzzle.MoveTo(0); Hint.Text = "未对准缺口，请重试或换一张"; Hint.Foreground = (Brush)FindResource("BrushDanger"); TrackHint.Visibility = Visibility.Visible; } UpdatePosition(); }
        /// <summary>
        /// The pending success timer is stopped first, so an earlier pass cannot close the dialog
        /// once the new puzzle is showing.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) { _successTimer.Stop(); _puzzle.Refresh(); Handle.IsEnabled = true; TrackHint.Visibility = Visibility.Visible; Hint.Text = "完成拼图后获取短信验证码"; Hint.Foreground = (Brush)FindResource("BrushMuted"); DrawPuzzle(); }
        private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; }
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
    }
}
