/*
 * Captures the chart area of a running MT5 terminal as a frozen WPF bitmap. CaptureAsync finds the
 * main window by checking top-level windows owned by any terminal64 process against a class-name
 * prefix. It restores and foregrounds that window, waits half a second, then captures its MDI
 * client child, or the main window itself if there is none. CaptureWindow BitBlts a
 * client-area-sized region into a memory bitmap and reads it back as 32-bit pixels through
 * GetDIBits. A missing window or a failed GDI call surfaces as InvalidOperationException rather
 * than a fallback image.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Media.Imaging;

namespace AiTrader.Services;

/// <summary>从 MT5 主窗口抓屏：激活窗口后延迟 0.5 秒再 BitBlt。</summary>
public static class Mt5ChartCapture
{
    /// <summary>
    /// Process name without the .exe extension, as Process.GetProcessesByName expects.
    /// </summary>
    private const string ProcessName = "terminal64";
    /// <summary>
    /// Matched with StartsWith, so any class name beginning with this text qualifies.
    /// </summary>
    private const string MainWindowClassPrefix = "MetaQuotes::MetaTrader";
    private const string MdiClientClass = "MDIClient";

    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
    [DllImport("user32.dll")][return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll")] private static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr hWnd);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);
    [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr hDC);
    [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleBitmap(IntPtr hDC, int nWidth, int nHeight);
    [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr hdcDest, int xDest, int yDest, int w, int h, IntPtr hdcSrc, int xSrc, int ySrc, int rop);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr hObject);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr hDC);
    [DllImport("gdi32.dll")] private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, uint uStart, uint cLines, [Out] byte[] lpvBits, ref BITMAPINFO lpbmi, uint uUsage);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    private const int SW_RESTORE = 9;
    private const int SRCCOPY = 0x00CC0020;
    private const uint DIB_RGB_COLORS = 0, BI_RGB = 0;

    private struct RECT { public int Left, Top, Right, Bottom; }
    private struct BITMAPINFO { public BITMAPINFOHEADER bmiHeader; [MarshalAs(UnmanagedType.ByValArray, SizeConst = 256)] public uint[] bmiColors; }
    private struct BITMAPINFOHEADER { public uint biSize; public int biWidth, biHeight; public ushort biPlanes, biBitCount; public uint biCompression, biSizeImage; public int biXPelsPerMeter, biYPelsPerMeter; public uint biClrUsed, biClrImportant; }

    /// <summary>
    /// True when at least one terminal64 process exists, whether or not its main window can be
    /// found.
    /// </summary>
    public static bool IsRunning() => Process.GetProcessesByName(ProcessName).Length > 0;

    private static IntPtr GetMt5MainHwnd()
    {
        // The ids are collected first so the window callback can test ownership with a set lookup;
        // each Process is disposed once its Id is read.
        var pids = new HashSet<uint>();
        foreach (var p in Process.GetProcessesByName(ProcessName))
        {
            pids.Add((uint)p.Id);
            p.Dispose();
        }
        if (pids.Count == 0) return IntPtr.Zero;

        var found = IntPtr.Zero;
        var sb = new StringBuilder(256);
        // Returning false from the callback stops EnumWindows, so the first matching window in
        // enumeration order wins; windows of other processes are skipped before their class is
        // read.
        EnumWindows((hwnd, _) =>
        {
            GetWindowThreadProcessId(hwnd, out var pid);
            if (!pids.Contains(pid)) return true;
            // The 256-character buffer is shared across callbacks, so it is cleared before each
            // GetClassName.
            sb.Clear(); GetClassName(hwnd, sb, sb.Capacity);
            if (sb.ToString().StartsWith(MainWindowClassPrefix))
            { found = hwnd; return false; }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    private static IntPtr FindChartHwnd(IntPtr parent)
    {
        var found = IntPtr.Zero;
        var sb = new StringBuilder(256);
        // EnumChildWindows visits descendants as well as direct children, and the first window
        // whose class is exactly MDIClient is taken.
        EnumChildWindows(parent, (hwnd, _) =>
        {
            sb.Clear(); GetClassName(hwnd, sb, sb.Capacity);
            if (sb.ToString() == MdiClientClass) { found = hwnd; return false; }
            return true;
        }, IntPtr.Zero);
        // Falling back to the main window keeps capture working without an MDI client, unlike a
        // missing main window, which throws.
        return found != IntPtr.Zero ? found : parent;
    }

    /// <summary>从 MT5 主窗口抓屏。不回退到其他窗口，未找到则抛出,方便上层区分。</summary>
    public static async Task<BitmapSource> CaptureAsync()
    {
        var mainHwnd = GetMt5MainHwnd();
        if (mainHwnd == IntPtr.Zero)
            throw new InvalidOperationException("未找到 MT5 进程，请确认 MT5 已启动。");
        // A minimized window would report an empty client rect and fail the size check in
        // CaptureWindow, so it is restored first.
        if (IsIconic(mainHwnd)) ShowWindow(mainHwnd, SW_RESTORE);
        SetForegroundWindow(mainHwnd);
        // BitBlt copies what is drawn on screen, so the restored, foregrounded window gets time to
        // repaint before the copy.
        await Task.Delay(500);
        return CaptureWindow(FindChartHwnd(mainHwnd));
    }

    private static BitmapSource CaptureWindow(IntPtr hwnd)
    {
        if (!GetClientRect(hwnd, out var rc))
            throw new InvalidOperationException("GetClientRect 失败。");
        int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
        if (w <= 0 || h <= 0) throw new InvalidOperationException("窗口客户区尺寸无效。");

        var hdc = GetWindowDC(hwnd);
        var mDC = CreateCompatibleDC(hdc);
        var hBmp = CreateCompatibleBitmap(hdc, w, h);
        // The previous object is kept so it can be selected back before the bitmap is deleted in
        // finally.
        var old = SelectObject(mDC, hBmp);
        try
        {
            if (!BitBlt(mDC, 0, 0, w, h, hdc, 0, 0, SRCCOPY))
                throw new InvalidOperationException("BitBlt 失败。");

            // A negative height requests top-down rows, matching the top-first order
            // BitmapSource.Create expects; 32 bits with BI_RGB yields BGRX bytes that Bgr32 reads
            // directly.
            var bi = new BITMAPINFO
            {
                bmiHeader = new BITMAPINFOHEADER
                {
                    biSize = (uint)Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = w,
                    biHeight = -h,          // top-down DIB
                    biPlanes = 1, biBitCount = 32, biCompression = BI_RGB
                }
            };
            // Four bytes per pixel with no row padding: a 1920x1080 area gives stride 7680 and a
            // buffer of 8,294,400 bytes.
            int stride = w * 4;
            var buf = new byte[stride * h];
            if (GetDIBits(mDC, hBmp, 0, (uint)h, buf, ref bi, DIB_RGB_COLORS) == 0)
                throw new InvalidOperationException("GetDIBits 失败。");

            var bmp = BitmapSource.Create(w, h, 96, 96, System.Windows.Media.PixelFormats.Bgr32, null, buf, stride);
            // Freezing makes the bitmap read-only and usable from threads other than the one that
            // built it, which matters because this runs after an await.
            bmp.Freeze();
            return bmp;
        }
        finally
        {
            // Cleanup runs on success and failure: the old object is reselected before the bitmap
            // is deleted, then the memory DC is deleted and the window DC released.
            SelectObject(mDC, old);
            DeleteObject(hBmp);
            DeleteDC(mDC);
            ReleaseDC(hwnd, hdc);
        }
    }
}
