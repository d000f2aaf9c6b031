/*
 * Registers Ctrl+F1 as a system-wide hotkey on a hidden message-only window. When the hotkey
 * fires, the service brings the main window to the front and runs the capture callback on the main
 * window's dispatcher. Start must run before the hotkey works; Dispose unregisters the hotkey and
 * destroys the window. A registration failure is only logged and leaves the service inert.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using AiTrader.Views;

namespace AiTrader.Services;

/// <summary>
/// 本地 K 线截图全局热键 (Ctrl+F1)。
///
/// 隐式消息窗口 HwndSource + RegisterHotKey。
/// 触发后在 UI 线程做两件事:
///   1) 把 AiTrader 主窗口拉到前台 (Activate + Topmost 短暂置顶);
///   2) 调用构造时传入的截图回调。
/// </summary>
public sealed class ScreenshotHotkeyService : IDisposable
{
    private const int WM_HOTKEY = 0x0312;
    /// <summary>
    /// This id is passed to RegisterHotKey and checked against wParam in WndProc to recognize this
    /// hotkey.
    /// </summary>
    private const int HotkeyId = 0xA011;

    // Modifier flags
    private const uint MOD_CONTROL = 0x0002;
    /// <summary>
    /// MOD_NOREPEAT stops a held Ctrl+F1 from sending repeated WM_HOTKEY messages.
    /// </summary>
    private const uint MOD_NOREPEAT = 0x4000;
    private const uint VK_F1 = 0x70;

    private readonly Window _mainWindow;
    private readonly Action _capture;
    private readonly Action<string>? _log;
    private HwndSource? _source;
    private bool _registered;
    private bool _capturing;

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public ScreenshotHotkeyService(Window mainWindow, Action capture, Action<string>? log = null)
    {
        _mainWindow = mainWindow;
        _capture = capture;
        _log = log;
    }

    public void Start()
    {
        // A parent of HWND_MESSAGE makes a message-only window, which is never shown but still
        // receives WM_HOTKEY.
        var parameters = new HwndSourceParameters("AiTraderHotkeyWindow")
        {
            Width = 0,
            Height = 0,
            WindowStyle = 0,
            ParentWindow = new IntPtr(-3), // HWND_MESSAGE = -3
        };

        _source = new HwndSource(parameters);
        _source.AddHook(WndProc);

        // RegisterHotKey fails when another process already holds Ctrl+F1. _registered then stays
        // false and Dispose skips unregistering.
        _registered = RegisterHotKey(_source.Handle, HotkeyId, MOD_CONTROL | MOD_NOREPEAT, VK_F1);
        if (!_registered)
        {
            _log?.Invoke("注册截图快捷键 Ctrl+F1 失败（可能被其他程序占用）");
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_HOTKEY && wParam.ToInt32() == HotkeyId)
        {
            // Setting handled stops further hooks from processing the message. BeginInvoke queues
            // the capture instead of running it inside the window procedure.
            handled = true;
            // 投递到 UI 线程异步执行截图, 不阻塞消息处理。
            _mainWindow.Dispatcher.BeginInvoke(new Action(TriggerCapture));
        }
        return IntPtr.Zero;
    }

    private void TriggerCapture()
    {
        // This drops a hotkey that arrives while an earlier capture has not returned. The finally
        // block clears the flag even when the capture throws.
        if (_capturing) return;
        _capturing = true;
        try
        {
            ActivateMainWindow();
            _capture();
        }
        catch (Exception ex)
        {
            _log?.Invoke($"本地 K 线截图失败: {ex.Message}");
            DarkDialog.Error($"本地 K 线截图失败：{ex.Message}");
        }
        finally
        {
            _capturing = false;
        }
    }

    private void ActivateMainWindow()
    {
        // 把主窗口拉到前台: 取消 Minimized + Activate + Topmost 置位后立即复位。
        if (_mainWindow.WindowState == WindowState.Minimized)
            _mainWindow.WindowState = WindowState.Normal;
        _mainWindow.Show();
        _mainWindow.Activate();
        // Setting Topmost and clearing it at once raises the window above others without leaving
        // it pinned.
        _mainWindow.Topmost = true;
        _mainWindow.Topmost = false;
        _mainWindow.Focus();
    }

    public void Dispose()
    {
        try
        {
            // Errors from unregistering are swallowed, so the hook removal and window disposal
            // below still run.
            if (_registered && _source is not null)
                _ = UnregisterHotKey(_source.Handle, HotkeyId);
        }
        catch
        {
        }
        _source?.RemoveHook(WndProc);
        _source?.Dispose();
        _source = null;
        _registered = false;
    }
}
