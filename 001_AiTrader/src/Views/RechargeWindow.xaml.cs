/*
 * Runs a recharge flow. The user enters an amount in yuan (default 50) and sees a preview of its
 * value at 20 per yuan. The window then creates an order and renders its pay URL as a QR code.
 * After an order is created, one dispatcher timer polls its status every three seconds and another
 * counts down to its expiry every second. A "Paid" status sets Recharged and closes the window.
 * "Expired", "Failed" or a countdown reaching zero stop both timers, hide the QR code and offer to
 * regenerate it.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AiTrader.Logic;
using AiTrader.Services;
using QRCoder;

namespace AiTrader.Views;

public partial class RechargeWindow : Window
{
    /// <summary>
    /// Becomes true only when a poll reports "Paid"; callers read it after the window has closed.
    /// </summary>
    public bool Recharged { get; private set; }

    const string DefaultAmountText = "50";
    readonly AuthApiClient _client;
    DispatcherTimer _pollTimer;
    DispatcherTimer _countdownTimer;
    string _orderId;
    /// <summary>
    /// Stops polls from overlapping when a status request takes longer than the three-second
    /// interval.
    /// </summary>
    bool _polling;
    /// <summary>
    /// Expiry time in UTC, taken from the created order and compared with DateTime.UtcNow.
    /// </summary>
    DateTime _expiresAt;

    public RechargeWindow(AuthApiClient client)
    {
        InitializeComponent();
        _client = client;
        AmountBox.Text = DefaultAmountText;
        UpdateBullValueText();
    }

    void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
            DragMove();
    }

    void CloseBtn_Click(object sender, RoutedEventArgs e) => Close();

    void Preset_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is string amt)
            AmountBox.Text = amt;
    }

    void AmountBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        MessageText.Text = "";
        UpdateBullValueText();
    }

    void UpdateBullValueText()
    {
        // This is only a preview, parsed with the invariant culture: "12.5" shows 250.00, while
        // zero, negative or unparsable text shows the placeholder. The order itself uses
        // RechargeAmount.TryParseYuanToFen instead.
        if (decimal.TryParse(AmountBox.Text?.Trim() ?? "", NumberStyles.Number, CultureInfo.InvariantCulture, out var yuan) && yuan > 0)
            BullValueText.Text = $"{yuan * BullValueMultiplier:0.00} 牛气值";
        else
            BullValueText.Text = "对应牛气值：-";
    }

    async void GenerateBtn_Click(object sender, RoutedEventArgs e)
    {
        if (!RechargeAmount.TryParseYuanToFen(AmountBox.Text, out long fen, out var err))
        {
            ShowError(err ?? "金额无效");
            return;
        }

        GenerateBtn.IsEnabled = false;
        MessageText.Text = "正在创建订单...";

        // The button stays disabled while the order is created, so repeated clicks cannot start
        // parallel orders. It is enabled again whatever the result.
        var (ok, created, error) = await _client.CreateRechargeAsync(fen);
        GenerateBtn.IsEnabled = true;

        if (!ok || created == null)
        {
            ShowError(error ?? "下单失败");
            return;
        }

        _orderId = created.OrderId;
        _expiresAt = created.ExpiresAtUtc;

        RenderQr(created.PayUrl);
        OrderIdText.Text = "订单号：" + created.OrderId;
        QrPanel.Visibility = Visibility.Visible;
        MessageText.Text = "";

        // Both Start methods stop any earlier timer first, so a regenerated order replaces the
        // previous polling and countdown.
        StartPolling();
        StartCountdown();
    }

    void RenderQr(string payUrl)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payUrl, QRCodeGenerator.ECCLevel.Q);
        var png = new PngByteQRCode(data).GetGraphic(20);
        var bmp = new BitmapImage();
        using (var ms = new MemoryStream(png))
        {
            bmp.BeginInit();
            // OnLoad decodes the image during EndInit, so the stream can be disposed right after;
            // Freeze then makes the bitmap immutable.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }
        bmp.Freeze();
        QrImage.Source = bmp;
    }

    void StartPolling()
    {
        _pollTimer?.Stop();
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _pollTimer.Tick += async (_, _) => await PollOnceAsync();
        _pollTimer.Start();
    }

    async Task PollOnceAsync()
    {
        // Nothing is polled before an order exists.
        if (_polling || string.IsNullOrEmpty(_orderId)) return;
        _polling = true;
        try
        {
            var status = await _client.GetRechargeStatusAsync(_orderId);
            // Any other status keeps the timers running. The finally block releases the guard even
            // if the status call throws.
            if (status == "Paid")
            {
                StopTimers();
                Recharged = true;
                DarkToast.Success("充值成功！");
                Close();
            }
            else if (status == "Expired" || status == "Failed")
            {
                StopTimers();
                OnExpired();
            }
        }
        finally
        {
            _polling = false;
        }
    }

    void StartCountdown()
    {
        _countdownTimer?.Stop();
        _countdownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _countdownTimer.Tick += (_, _) =>
        {
            // For example, 4 minutes 7 seconds left shows as 4:07.
            var remaining = _expiresAt - DateTime.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                OnExpired();
            }
            else
            {
                CountdownText.Text = $"二维码 {remaining.Minutes:0}:{remaining.Seconds:00} 后过期";
            }
        };
        _countdownTimer.Start();
    }

    /// <summary>
    /// Both the poll and the countdown can reach this method; a second call only repeats the same
    /// assignments.
    /// </summary>
    void OnExpired()
    {
        StopTimers();
        CountdownText.Text = "二维码已过期";
        OrderIdText.Text = "";
        GenerateBtn.Content = "重新生成";
        QrPanel.Visibility = Visibility.Collapsed;
    }

    void StopTimers()
    {
        _pollTimer?.Stop();
        _countdownTimer?.Stop();
    }

    void ShowError(string message)
    {
        MessageText.Foreground = (System.Windows.Media.Brush)FindResource("BrushDanger");
        MessageText.Text = message;
    }

    /// <summary>
    /// Stops both timers so no tick runs after the window has closed.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        StopTimers();
        base.OnClosed(e);
    }

    private const decimal BullValueMultiplier = 20m;
}
