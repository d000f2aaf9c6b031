/*
 * Shows one bitmap in a preview window that can switch between fitting the window and native pixel
 * size, and closes on Escape, the close button or a double-click.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace AiTrader.Views;

public partial class ChartPreviewWindow : Window
{
    public ChartPreviewWindow(BitmapSource source)
    {
        InitializeComponent();
        PreviewImage.Source = source;
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnFit_Click(object sender, RoutedEventArgs e) =>
        PreviewImage.Stretch = System.Windows.Media.Stretch.Uniform;

    private void Btn100_Click(object sender, RoutedEventArgs e) =>
        PreviewImage.Stretch = System.Windows.Media.Stretch.None;

    private void PreviewImage_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // ClickCount is 2 only on the second press of a double-click, so a single click leaves the
        // window open.
        if (e.ClickCount == 2) Close();
    }
}
