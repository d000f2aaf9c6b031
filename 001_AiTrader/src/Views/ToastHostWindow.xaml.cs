/*
 * Toast host window that exposes its stack panel, plus a pure helper that computes where a toast
 * sits.
 */
using System.Windows;
using System.Windows.Controls;

namespace AiTrader.Views;

public partial class ToastHostWindow : Window
{
    internal StackPanel Host => Stack;

    public ToastHostWindow()
    {
        InitializeComponent();
    }
}

/// <summary>覆盖窗口内土司布局（可测）。</summary>
public static class ToastPlacement
{
    /// <summary>锚点右下角边距内。</summary>
    public static (double Left, double Top) BottomRight(
        ToastRect anchor, double toastWidth, double toastHeight, double margin)
    {
        // Example: an anchor spanning 0–400 by 0–300 with a 200×50 toast and margin 10 gives (190,
        // 240). A 500-wide toast would give -110, which is clamped to the left edge.
        var left = anchor.Right - toastWidth - margin;
        var top = anchor.Bottom - toastHeight - margin;
        if (left < anchor.Left) left = anchor.Left;
        if (top < anchor.Top) top = anchor.Top;
        return (left, top);
    }
}
