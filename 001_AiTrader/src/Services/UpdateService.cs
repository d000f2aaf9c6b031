using System.Diagnostics;
using System.Net.Http.Json;
using System.Windows;

namespace AiTrader.Services;

/// <summary>
/// Startup update check against the manifest at <c>settings.Update.Url</c>, a JSON object
/// {"version": "1.2.0", "downloadUrl": "...", "notes": "..."}. With no address set it returns at
/// once; a failure is logged and startup goes on. A newer version is offered to the user, whose
/// browser opens the download.
/// </summary>
public sealed class UpdateService
{
    private readonly string? _url;
    private readonly Action<string> _log;
    private readonly HttpMessageHandler? _handler;

    public UpdateService(AppSettings.UpdateOptions? options, Action<string> log, HttpMessageHandler? handler = null)
    {
        _url = options?.Url;
        _log = log;
        _handler = handler;
    }

    public void CheckForUpdatesBlocking()
    {
        if (string.IsNullOrWhiteSpace(_url)) return;
        // Run off the UI thread so the wait cannot deadlock on its dispatcher.
        var manifest = Task.Run(FetchAsync).GetAwaiter().GetResult();
        var current = typeof(UpdateService).Assembly.GetName().Version;
        if (manifest is null || !Version.TryParse(manifest.Version, out var latest) || current is null || latest <= current)
            return;
        var text = $"发现新版本 {latest}（当前 {current}）。" + (string.IsNullOrWhiteSpace(manifest.Notes) ? "" : "\n\n" + manifest.Notes)
                   + "\n\n是否现在下载？";
        if (string.IsNullOrWhiteSpace(manifest.DownloadUrl)
            || MessageBox.Show(text, "检查更新", MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return;
        try { Process.Start(new ProcessStartInfo(manifest.DownloadUrl) { UseShellExecute = true }); }
        catch (Exception ex) { _log("打开更新下载地址失败: " + ex.Message); }
    }

    private async Task<UpdateManifest?> FetchAsync()
    {
        try
        {
            using var http = _handler is null ? ServerApiHttpClient.Create(TimeSpan.FromSeconds(10))
                : new HttpClient(_handler, disposeHandler: false) { Timeout = TimeSpan.FromSeconds(10) };
            return await http.GetFromJsonAsync<UpdateManifest>(_url).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log("检查更新失败: " + ex.Message);
            return null;
        }
    }

    private sealed record UpdateManifest(string? Version, string? DownloadUrl, string? Notes);
}
