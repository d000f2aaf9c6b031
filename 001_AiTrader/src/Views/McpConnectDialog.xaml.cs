/*
 * Edits the MCP endpoint and API key, starting from the stored config, then hands a new config to
 * the caller's connect function. Only one connect runs at a time. The dialog closes with true when
 * connect returns true, and stays open with a message when it returns false. Closing the window
 * cancels a pending wait through _closing.
 */
using System.Windows;
using AiTrader.Services;
using AiTrader.Services.Mcp;

namespace AiTrader.Views;

/// <summary>
/// MCP 连接配置：填写服务地址与 API Key 后连接；连接成功才关闭（成功的配置由连接流程保存），
/// 失败时保留窗口以便修改后重试。
/// </summary>
public partial class McpConnectDialog : Window
{
    private readonly McpConfig _config;
    private readonly Func<McpConfig, CancellationToken, Task<bool>> _connect;
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Stops a second click from starting a parallel connect while one is awaited.
    /// </summary>
    private bool _connecting;

    public McpConnectDialog(McpConfigStore store, Func<McpConfig, CancellationToken, Task<bool>> connect, string? message)
    {
        InitializeComponent();
        _connect = connect;
        _config = store.Load();
        EndpointBox.Text = _config.Endpoint;
        KeyBox.Password = McpConfigStore.ReadKey(_config);
        MessageText.Text = message ?? "";
        // Closing cancels a connect still waiting; the window cannot close while it runs otherwise.
        Closing += (_, _) => _closing.Cancel();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_connecting) return;
        // A null result means the text is not an accepted endpoint address.
        var endpoint = McpConfigStore.NormalizeEndpoint(EndpointBox.Text);
        if (endpoint is null)
        {
            MessageText.Text = "服务地址无效，请填写 http(s)://主机:端口/mcp。";
            return;
        }
        // The symbol of the saved configuration is kept; only the address and key change here.
        var config = new McpConfig { Endpoint = endpoint, Symbol = _config.Symbol };
        // The trimmed key is written into the new config before IsUsable checks it.
        McpConfigStore.WriteKey(config, KeyBox.Password.Trim());
        if (!McpConfigStore.IsUsable(config))
        {
            MessageText.Text = "请填写 API Key。";
            return;
        }
        _connecting = true;
        ConnectButton.IsEnabled = false;
        MessageText.Text = "正在连接…";
        bool connected;
        try
        {
            connected = await _connect(config, _closing.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancelled connect returns quietly, leaving the message and DialogResult as they
            // were.
            return;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the button always comes back
            // enabled.
            _connecting = false;
            ConnectButton.IsEnabled = true;
        }
        if (connected)
        {
            DialogResult = true;
            return;
        }
        MessageText.Text = "连接失败：请确认 MT5 与 MCP 服务已启动，地址和密钥正确后重试。";
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
