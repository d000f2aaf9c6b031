/*
 * Shows short-lived dark notification cards in a borderless host window placed at the bottom-right
 * of the active window or of the screen work area. Success and Info route to Show, which moves
 * onto the UI thread, replaces any host still open, adds a card and positions the host. A
 * storyboard on each card fades it in, holds it, fades it out and then removes it, and the host
 * closes when its last card goes. The static _host field is the only shared state, and it is
 * cleared whenever that host closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace AiTrader.Views;

/// <summary>
/// Lightweight dark toast for brief confirmations (save success, etc.).
/// Each toast closes any host still showing and opens a borderless <see cref="ToastHostWindow"/>;
/// up to <see cref="MaxVisible"/> cards stack upward from the bottom-right of the bound window.
/// Cards auto-dismiss on a fade+dwell <see cref="Storyboard"/> (never a DispatcherTimer);
/// hovering pauses, clicking dismisses; the host closes once its last card is removed.
/// </summary>
public static class DarkToast
{
    /// <summary>
    /// CardWidth fixes each card's width. Margin is passed to ToastPlacement.BottomRight together
    /// with the anchor rectangle and the host size.
    /// </summary>
    private const double CardWidth = 300;
    private const double Margin = 24;
    private const int MaxVisible = 3;
    /// <summary>
    /// Holds the host window currently open, or null when none is. EnsureHost sets it, and
    /// CloseCurrentHost or the host's Closed event clears it.
    /// </summary>
    private static ToastHostWindow? _host;

    /// <summary>
    /// Opacity rises from 0 to 1 over 150 ms, holds for 3000 ms, then falls to 0 over 250 ms, so an
    /// untouched card lives 3400 ms.
    /// </summary>
    private static readonly TimeSpan FadeIn = TimeSpan.FromMilliseconds(150);
    private static readonly TimeSpan Dwell = TimeSpan.FromMilliseconds(3000);
    private static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(250);

    public static void Success(string message)
    {
        Show(message, "✓", "BrushSuccess");
    }

    public static void Info(string message)
    {
        Show(message, "ⓘ", "BrushInfo");
    }

    private static void Show(string message, string icon, string brushKey)
    {
        // Without a running application there are no resources or windows to use, so the call is
        // dropped.
        if (Application.Current == null) return;
        // When called off the UI thread, the whole call is queued asynchronously on the dispatcher
        // and this invocation returns at once.
        if (!Application.Current.Dispatcher.CheckAccess())
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => Show(message, icon, brushKey)));
            return;
        }

        // Any host still open is closed first, so each toast starts in a freshly created host
        // window.
        CloseCurrentHost();

        var host = EnsureHost();
        if (host == null) return;

        var card = BuildCard(message, icon, brushKey);
        host.Host.Children.Add(card);

        // Oldest-first cull when the anchor region is full.
        while (host.Host.Children.Count > MaxVisible)
            host.Host.Children.RemoveAt(0);

        // The host must be shown and laid out before Reposition reads ActualWidth and
        // ActualHeight, which stay zero until then.
        host.Show();
        host.UpdateLayout();
        Reposition(host);
        StartLifecycle(host, card);
    }

    private static ToastHostWindow? EnsureHost()
    {
        if (_host != null) return _host;
        _host = new ToastHostWindow();
        // This clears the field when the host closes by itself, for example from Remove after its
        // last card, so the next Show builds a new host.
        _host.Closed += (_, _) => _host = null;
        return _host;
    }

    private static void CloseCurrentHost()
    {
        var old = _host;
        if (old == null) return;
        _host = null;
        // Close can throw InvalidOperationException on a window that is already closing, and that
        // case is swallowed.
        try { old.Close(); } catch (InvalidOperationException) { /* already closed */ }
    }

    private static Border BuildCard(string message, string iconGlyph, string brushKey)
    {
        // Brushes are looked up by key in the application resources, and a key whose value is not
        // a Brush makes its cast throw.
        var res = Application.Current!.Resources;
        var icon = new TextBlock
        {
            Text = iconGlyph,
            FontFamily = new FontFamily("Segoe UI Symbol"),
            FontSize = 15,
            Foreground = (Brush)res[brushKey],
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 0, 10, 0),
        };
        var text = new TextBlock
        {
            Text = message,
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 20,
            FontSize = 13,
            Foreground = (Brush)res["BrushText"],
        };
        var sp = new StackPanel { Orientation = Orientation.Horizontal };
        sp.Children.Add(icon);
        sp.Children.Add(text);

        // Each card starts at opacity 0 so it stays invisible until the storyboard runs. The
        // 8-unit top margin spaces the stacked cards apart.
        return new Border
        {
            Width = CardWidth,
            Background = (Brush)res["BrushCardBg"],
            BorderBrush = (Brush)res["BrushBorder"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 8, 0, 0),
            SnapsToDevicePixels = true,
            Opacity = 0,
            Child = sp,
        };
    }

    private static void StartLifecycle(ToastHostWindow host, Border card)
    {
        // Four linear key frames at 0, 150, 3150 and 3400 ms give opacities of 0, 1, 1 and 0.
        var fade = new DoubleAnimationUsingKeyFrames();
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(FadeIn)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(FadeIn + Dwell)));
        fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(FadeIn + Dwell + FadeOut)));
        Storyboard.SetTarget(fade, card);
        Storyboard.SetTargetProperty(fade, new PropertyPath(UIElement.OpacityProperty));
        var sb = new Storyboard();
        sb.Children.Add(fade);
        // When the last frame completes, the card is removed along the same path a click takes.
        sb.Completed += (_, _) => Remove(host, card);

        // Hover pauses the fade/dwell timeline.
        card.MouseEnter += (_, _) => sb.Pause(card);
        card.MouseLeave += (_, _) => sb.Resume(card);
        // Click dismisses immediately and stops the timeline (so Completed cannot fire later).
        card.MouseLeftButtonDown += (_, _) =>
        {
            sb.Stop(card);
            Remove(host, card);
        };

        // Passing isControllable true is what allows Pause, Resume and Stop on the card to act on
        // this storyboard.
        sb.Begin(card, true);
    }

    private static void Remove(ToastHostWindow host, Border card)
    {
        // Once the host has closed, late storyboard completions or clicks for its cards do nothing
        // here.
        if (!host.IsLoaded) return;
        host.Host.Children.Remove(card);
        // Removing the last card closes the host. Otherwise the smaller host is laid out again and
        // moved to match its new height.
        if (host.Host.Children.Count == 0)
        {
            host.Close();
            return;
        }
        host.UpdateLayout();
        Reposition(host);
    }

    private static void Reposition(ToastHostWindow host)
    {
        var (left, top) = ToastPlacement.BottomRight(
            ResolveAnchor(host), host.ActualWidth, host.ActualHeight, Margin);
        host.Left = left;
        host.Top = top;
    }

    /// <summary>
    /// The anchor is the first active, loaded window other than the host, or else the main window
    /// if it is loaded. A maximized or zero-sized owner, or no owner at all, falls back to the
    /// screen work area.
    /// </summary>
    private static ToastRect ResolveAnchor(ToastHostWindow host)
    {
        var app = Application.Current!;
        Window? owner = null;
        foreach (Window w in app.Windows)
        {
            if (w != host && w.IsActive && w.IsLoaded) { owner = w; break; }
        }
        if (owner == null && app.MainWindow is { IsLoaded: true } main) owner = main;

        if (owner != null && owner.ActualWidth > 0 && owner.ActualHeight > 0)
        {
            if (owner.WindowState == WindowState.Maximized)
                return WorkArea();
            return new ToastRect(owner.Left, owner.Top, owner.ActualWidth, owner.ActualHeight);
        }
        return WorkArea();
    }

    private static ToastRect WorkArea()
    {
        // SystemParameters.WorkArea is the primary screen's area without the taskbar.
        var wa = SystemParameters.WorkArea;
        return new ToastRect(wa.Left, wa.Top, wa.Width, wa.Height);
    }
}
