/*
 * Combines image frames into one tall bitmap and encodes bitmaps as PNG bytes. StitchVertical
 * scales every frame to the widest frame's pixel width and stacks them top to bottom on a
 * DrawingVisual. That visual is rendered into a frozen bitmap, which ToPngBytes can encode.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace AiTrader.Services;

/// <summary>纯表示层公共辅助：把多张图帧纵向拼接 / 编码 PNG。</summary>
public static class ImageStitcher
{
    /// <summary>把帧按顺序纵向拼接成一张图：统一宽度（取最大宽），按比例缩放高度。</summary>
    public static BitmapSource StitchVertical(IReadOnlyList<BitmapFrame> frames)
    {
        if (frames.Count == 0) throw new ArgumentException("No frames", nameof(frames));
        // A single frame is returned as is, without scaling or copying.
        if (frames.Count == 1) return frames[0];

        var maxWidth = (double)frames.Max(f => f.PixelWidth);
        double totalH = 0;
        var scaled = new List<(BitmapFrame Frame, double Width, double Height)>(frames.Count);
        foreach (var f in frames)
        {
            // For example, with a widest frame of 1200 px, an 800×600 frame gets scale 1.5 and is
            // drawn at 1200×900.
            var scale = maxWidth / f.PixelWidth;
            var w = f.PixelWidth * scale;
            var h = f.PixelHeight * scale;
            scaled.Add((f, w, h));
            totalH += h;
        }

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            double y = 0;
            foreach (var (f, w, h) in scaled)
            {
                dc.DrawImage(f, new Rect(0, y, w, h));
                y += h;
            }
        }

        // At 96 DPI, drawing units match pixels one to one; the cast drops any fractional part of
        // the summed height.
        var bmp = new RenderTargetBitmap((int)maxWidth, (int)totalH, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        // Freezing makes the bitmap read-only so it can be used from other threads.
        bmp.Freeze();
        return bmp;
    }

    /// <summary>把已拼接好的图编码为 PNG 字节。</summary>
    public static byte[] ToPngBytes(BitmapSource source)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
