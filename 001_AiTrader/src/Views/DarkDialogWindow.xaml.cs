/*
 * Defines the dialog kinds and the window that renders one: title, message, a kind-specific icon
 * and colour, an OK button and an optional cancel button. Every kind except Confirm starts a
 * one-second timer on load and closes itself with DialogResult false after five ticks. It also
 * sets AutoClosed, so DarkDialog can tell a timeout from a click.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace AiTrader.Views;

/// <summary>弹窗类型（图标 + 图标颜色）。</summary>
public enum DarkDialogKind
{
    Info,
    Success,
    Warning,
    Error,
    Confirm,
}

/// <summary>应用内统一深色弹窗（替代 MessageBox）。
/// 仅供 <see cref="DarkDialog"/> 构造/调用，由其提供应用内统一弹窗能力。</summary>
public partial class DarkDialogWindow : Window
{
    /// <summary>为 true 时表示弹窗因 5 秒倒计时归零被自动关闭（即用户未点击按钮）。</summary>
    public bool AutoClosed { get; private set; }

    /// <summary>倒计时剩余秒数。</summary>
    private int _secondsRemaining = 5;

    /// <summary>show-only 弹窗（非 Confirm）倒计时 timer。</summary>
    private readonly System.Windows.Threading.DispatcherTimer? _countdownTimer;

    /// <summary>接受消息、标题、按钮文案与危险模式。
    /// internal 可见性限定：构造全部仅由 <see cref="DarkDialog"/> 门面发起，避免业务代码直接 new。</summary>
    internal DarkDialogWindow(DarkDialogKind kind, string message, string title,
        string okText, string? cancelText, bool danger)
    {
        InitializeComponent();

        TitleText.Text = title;
        MessageText.Text = message;
        OkButton.Content = okText;

        // 图标：符号 + 颜色资源键
        var (icon, brushKey) = kind switch
        {
            DarkDialogKind.Success => ("✓", "BrushSuccess"),
            DarkDialogKind.Warning => ("⚠", "BrushGold"),
            DarkDialogKind.Error => ("✕", "BrushDanger"),
            DarkDialogKind.Confirm => ("?", "BrushGold"),
            _ => ("ⓘ", "BrushInfo"),
        };
        IconText.Text = icon;
        IconText.Foreground = (Brush)Application.Current.Resources[brushKey];

        // 取消按钮：给文案即显示（提示类弹窗默认不显示）
        if (cancelText != null)
        {
            CancelButton.Content = cancelText;
            CancelButton.Visibility = Visibility.Visible;
        }

        // 危险模式：主按钮改用危险样式
        if (danger)
            OkButton.Style = (Style)Application.Current.Resources["ActionButtonDangerStyle"];

        // 提示类（非 Confirm）：5 秒倒计时后自动关闭弹窗
        if (kind != DarkDialogKind.Confirm)
        {
            // This replaces the caller's okText, so the button shows the countdown starting at 5.
            OkButton.Content = $"关闭（{_secondsRemaining}）";
            _countdownTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1),
            };
            _countdownTimer.Tick += CountdownTimer_Tick;
            // The timer starts on Loaded so the countdown measures time on screen, and stops on
            // Closed so a dialog closed by a click gets no further ticks.
            Loaded += (_, _) => _countdownTimer.Start();
            Closed += (_, _) => _countdownTimer.Stop();
        }
    }

    /// <summary>倒计时 tick：每秒自减，归零则自动关闭弹窗（DialogResult=false）。</summary>
    private void CountdownTimer_Tick(object? sender, EventArgs e)
    {
        // The label reads 5 at load, then 4, 3, 2 and 1 on the first four ticks. The fifth tick
        // reaches 0 and closes the dialog, about five seconds after loading.
        _secondsRemaining--;
        if (_secondsRemaining <= 0)
        {
            AutoClosed = true;
            _countdownTimer?.Stop();
            // Setting DialogResult on a window shown with ShowDialog closes it, so no Close call
            // is needed here.
            DialogResult = false;
            return;
        }
        OkButton.Content = $"关闭（{_secondsRemaining}）";
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = true;

    private void CancelButton_Click(object sender, RoutedEventArgs e)
        => DialogResult = false;

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }
}
