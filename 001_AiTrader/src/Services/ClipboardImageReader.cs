using System.Collections.Specialized;
using System.Windows;
using System.Windows.Media.Imaging;

namespace AiTrader.Services;

/// <summary>从系统剪贴板读取一张图片：位图数据，或复制的图片文件。</summary>
public static class ClipboardImageReader
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp"];

    /// <summary>剪贴板没有图片时返回 null；返回的图片已冻结，可跨线程使用。</summary>
    public static BitmapSource? TryRead()
    {
        // The "PNG" format is read first: it keeps the alpha channel that the DIB behind
        // Clipboard.GetImage loses for images copied from browsers and screenshot tools.
        if (Clipboard.ContainsData("PNG") && Clipboard.GetData("PNG") is Stream png)
        {
            try { return Decode(png); }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException) { }
        }
        if (Clipboard.ContainsImage() && Clipboard.GetImage() is { } image)
        {
            if (image.CanFreeze) image.Freeze();
            return image;
        }
        if (Clipboard.ContainsFileDropList())
        {
            StringCollection files = Clipboard.GetFileDropList();
            foreach (string? path in files)
            {
                if (path is null || !ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                    continue;
                using var file = File.OpenRead(path);
                return Decode(file);
            }
        }
        return null;
    }

    private static BitmapSource Decode(Stream stream)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads the whole stream in EndInit, so the stream can be closed afterwards.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = stream;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }
}
