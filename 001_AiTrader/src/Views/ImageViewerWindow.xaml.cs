using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AiTrader.Views;

/// <summary>
/// Image viewer for chat attachments / order images. Borderless window with
/// mouse-wheel zoom and drag-to-pan, plus Left/Right arrows and Esc to page / close.
/// Used for both a screenshot-linked bubble (one image) and an order with several
/// screenshots (the full list, opened at the clicked index).
/// </summary>
public partial class ImageViewerWindow : Window
{
    /// <summary>Zoom is clamped to this range (1.0 = fit-to-window).</summary>
    private const double MinScale = 0.2;
    private const double MaxScale = 8.0;

    private readonly IReadOnlyList<BitmapSource> _images;
    private int _index;

    // Drag-to-pan state.
    private bool _dragging;
    private Point _dragStart;
    private double _dragStartX;
    private double _dragStartY;

    public ImageViewerWindow(IReadOnlyList<BitmapSource> images, int initialIndex)
    {
        InitializeComponent();
        // A null list is treated as empty, and ShowCurrent then closes the window.
        _images = images ?? new List<BitmapSource>();
        // An out-of-range start index falls back to the first image, e.g. 5 with 3 images opens
        // image 1.
        _index = initialIndex < 0 || initialIndex >= _images.Count ? 0 : initialIndex;

        // Show the image once the window has opened, so the viewport has a real
        // size to fit to.
        Loaded += (_, _) => ShowCurrent();
    }

    private void ShowCurrent()
    {
        if (_images.Count == 0) { Close(); return; }
        image.Source = _images[_index];
        // The counter is blank for a single image, e.g. "2 / 3" is shown only for multi-image
        // lists.
        counterText.Text = _images.Count > 1 ? $"{_index + 1} / {_images.Count}" : "";
        FitToWindow();
    }

    /// <summary>
    /// Fits the current image to the viewport (so the top bar doesn't count),
    /// centered both ways. Size is set explicitly from the pixel dimensions so
    /// the reset is exact whatever the current zoom. The zoom is capped at 100%
    /// (no upscaling), avoiding a blurry enlargement of small images.
    /// </summary>
    private void FitToWindow()
    {
        if (image.Source is not BitmapSource bmp) return;

        double availW = viewport.ActualWidth, availH = viewport.ActualHeight;
        if (availW <= 0 || availH <= 0) return;

        int pw = bmp.PixelWidth, ph = bmp.PixelHeight;
        if (pw <= 0 || ph <= 0) return;

        image.Width = pw;
        image.Height = ph;

        // Fit within the area, but never enlarge past 1:1.
        double s = Math.Min(availW / pw, availH / ph);
        if (s > 1.0) s = 1.0;
        // The lower clamp can push the scale above the fitting value for very large images, so
        // those fill beyond the viewport.
        s = Clamp(s);
        scale.ScaleX = scale.ScaleY = s;
        // Centering offset, e.g. (800 − 4000×0.2)/2 = 0 horizontally and (600 − 2000×0.2)/2 = 100
        // vertically.
        translate.X = (availW - pw * s) / 2;
        translate.Y = (availH - ph * s) / 2;
    }

    private static double Clamp(double v) => v < MinScale ? MinScale : v > MaxScale ? MaxScale : v;

    /// <summary>Re-fit when the window itself is resized.</summary>
    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e) => FitToWindow();

    /// <summary>Mouse-wheel zoom about the cursor.</summary>
    private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        double old = scale.ScaleX;
        // Each notch scales by 1.15 in or 1/1.15 out, then is clamped to 0.2–8.0.
        double target = Clamp(old * (e.Delta > 0 ? 1.15 : 1.0 / 1.15));

        // At a clamp limit the scale cannot change, so the transform is left untouched.
        if (Math.Abs(target - old) < 1e-9) return;

        var p = e.GetPosition(viewport); // screen position of the cursor within the viewport
        // Pivot about the cursor: keep the image point under it fixed on screen.
        //   translateNew = P - (P - translateOld) * (scaleNew / scaleOld)
        double k = target / old;
        // Example: zooming 1→2 with the cursor at x=100 and translate 20 gives 100 − 2×80 = −60,
        // keeping the same image pixel under the cursor.
        translate.X = p.X - k * (p.X - translate.X);
        translate.Y = p.Y - k * (p.Y - translate.Y);
        scale.ScaleX = scale.ScaleY = target;
        e.Handled = true;
    }

    private void Viewport_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // A double-click resets to the fitted view instead of starting a drag.
        if (e.ClickCount == 2) { FitToWindow(); e.Handled = true; return; }

        _dragging = true;
        _dragStart = e.GetPosition(viewport);
        _dragStartX = translate.X;
        _dragStartY = translate.Y;
        // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving even when the pointer
        // leaves the viewport.
        viewport.CaptureMouse();
    }

    /// <summary>Pan the image by the mouse delta since the press.</summary>
    private void Viewport_MouseMove(object sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetPosition(viewport);
        translate.X = _dragStartX + (p.X - _dragStart.X);
        translate.Y = _dragStartY + (p.Y - _dragStart.Y);
    }

    private void Viewport_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        _dragging = false;
        viewport.ReleaseMouseCapture();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape: // close, like Esc in the other modal windows
                Close();
                e.Handled = true;
                break;
            case Key.Left when _images.Count > 1:
                // Adding Count before the modulo keeps the result non-negative, e.g. index 0 of 3
                // wraps to 2.
                _index = (_index - 1 + _images.Count) % _images.Count;
                ShowCurrent();
                e.Handled = true;
                break;
            case Key.Right when _images.Count > 1:
                _index = (_index + 1) % _images.Count;
                ShowCurrent();
                e.Handled = true;
                break;
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
