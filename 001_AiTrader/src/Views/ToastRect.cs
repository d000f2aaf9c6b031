/*
 * Immutable toast screen rectangle that derives its right and bottom edges.
 */
namespace AiTrader.Views;

/// <summary>Toast 弹窗的屏幕矩形。</summary>
public readonly record struct ToastRect(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;

    public double Bottom => Top + Height;
}
