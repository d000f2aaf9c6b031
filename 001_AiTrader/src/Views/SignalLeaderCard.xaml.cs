/*
 * Leader card control that exposes select and favorite commands as bindable dependency properties.
 * It copies the share code stored in a clicked element's Tag to the clipboard.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace AiTrader.Views;

public partial class SignalLeaderCard : UserControl
{
    public static readonly DependencyProperty SelectCommandProperty =
        DependencyProperty.Register(nameof(SelectCommand), typeof(ICommand), typeof(SignalLeaderCard));

    public static readonly DependencyProperty FavoriteCommandProperty =
        DependencyProperty.Register(nameof(FavoriteCommand), typeof(ICommand), typeof(SignalLeaderCard));

    public ICommand? SelectCommand
    {
        get => (ICommand?)GetValue(SelectCommandProperty);
        set => SetValue(SelectCommandProperty, value);
    }

    public ICommand? FavoriteCommand
    {
        get => (ICommand?)GetValue(FavoriteCommandProperty);
        set => SetValue(FavoriteCommandProperty, value);
    }

    public SignalLeaderCard()
    {
        InitializeComponent();
    }

    void CopyId_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // Non-string or blank tags are ignored without any feedback.
        if (sender is not FrameworkElement { Tag: string shareCode } || string.IsNullOrWhiteSpace(shareCode))
            return;
        // Clipboard access can throw when another process holds the clipboard, so a failure shows
        // an info toast instead.
        try
        {
            Clipboard.SetText(shareCode);
            DarkToast.Success("ID 已复制到剪贴板");
        }
        catch
        {
            DarkToast.Info("复制失败，请稍后重试");
        }
    }
}
