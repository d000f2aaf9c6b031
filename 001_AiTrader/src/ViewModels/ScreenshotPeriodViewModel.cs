using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.ViewModels;

/// <summary>
/// MT5 "截图周期" tab. Edits AppSettings.Capture.Preset / Template /
/// CustomTimeframes (and only those three fields).  Edits are saved
/// when the user leaves the tab (see AutoSaveIfDirtyAsync).
/// </summary>
public sealed class ScreenshotPeriodViewModel : INotifyPropertyChanged
{
    private readonly AppSettings _settings;
    private readonly Mt5Bridge _bridge;
    private readonly Action<string>? _onError;
    private readonly DispatcherTimer _statusTimer;
    private bool _isDirty;
    private bool _suppressDirty;
    private bool _statusIsError;

    public ScreenshotPeriodViewModel(
        AppSettings settings,
        Mt5Bridge bridge,
        Action<string>? onError = null)
    {
        _settings = settings;
        _bridge = bridge;
        _onError = onError;

        // Same three-second clear of info messages as the risk tab; errors stay.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _statusTimer.Tick += (_, _) =>
        {
            _statusTimer.Stop();
            if (!_statusIsError)
            {
                StatusText = "";
            }
        };

        ResetCommand = new RelayCommand(_ => LoadFromSettings());

        LoadFromSettings();
    }

    /// <summary>
    /// Parent tab-leave hook: flush typed edits silently so tab switches
    /// don't lose changes.
    /// </summary>
    public async Task AutoSaveIfDirtyAsync()
    {
        // Nothing happens unless a preset, template or custom timeframe actually changed.
        if (!_isDirty)
        {
            return;
        }
        await SaveAsync().ConfigureAwait(true);
    }

    public ICommand ResetCommand { get; }

    /// <summary>
    /// Preset combo items (value, label).
    /// </summary>
    public IReadOnlyList<PresetItem> PresetOptions { get; } =
    [
        new(TimeframePreset.Standard, "标准 (M5, M15, H1, H4)"),
        new(TimeframePreset.Short, "短线 (M1, M5, M15, M30)"),
        new(TimeframePreset.MidLong, "中长线 (M15, H1, H4, D1)"),
        new(TimeframePreset.Custom, "★ 自定义")
    ];

    /// <summary>
    /// Template combo items as visible labels; _settings.Capture.Template
    /// stores the digit extracted via <see cref="ExtractTemplateDigit"/>.
    /// </summary>
    public IReadOnlyList<string> TemplateOptions { get; } =
    [
        "模板 1",
        "模板 2",
        "模板 3"
    ];

    private TimeframePreset _selectedPreset;
    public TimeframePreset SelectedPreset
    {
        get => _selectedPreset;
        set
        {
            if (Set(ref _selectedPreset, value))
            {
                OnPropertyChanged(nameof(IsCustomPreset));
            }
        }
    }

    public bool IsCustomPreset => SelectedPreset == TimeframePreset.Custom;

    /// <summary>
    /// Template strings are the visible "模板 N" labels; the stored digit
    /// is read via <see cref="ExtractTemplateDigit"/> at save time.
    /// </summary>
    private string _selectedTemplate = "模板 1";
    public string SelectedTemplate
    {
        get => _selectedTemplate;
        set => Set(ref _selectedTemplate, value);
    }

    private string _customTimeframes = "";
    public string CustomTimeframes
    {
        get => _customTimeframes;
        set => Set(ref _customTimeframes, value);
    }

    private string _statusText = "";
    public string StatusText
    {
        get => _statusText;
        set => Set(ref _statusText, value);
    }

    private string _statusBrushKey = "BrushMuted";
    /// <summary>
    /// XAML-bound resource key for the status foreground
    /// ("BrushMuted" / "BrushDanger" / "BrushSuccess").
    /// </summary>
    public string StatusBrushKey
    {
        get => _statusBrushKey;
        set => Set(ref _statusBrushKey, value);
    }

    private void LoadFromSettings()
    {
        _suppressDirty = true;

        // An unknown or missing preset name falls back to the enum's default value.
        SelectedPreset = Enum.TryParse<TimeframePreset>(_settings.Capture.Preset, ignoreCase: true, out var p)
            ? p
            : default;

        // Settings.Template holds the raw Mt5 digit (1/2/3); match with any
        // TemplateOptions entry whose digit extract equals it, fallback to "模板 1".
        var tplDigit = (_settings.Capture.Template ?? "").Trim();
        // Falls back to the first option when the stored digit matches no label.
        SelectedTemplate = TemplateOptions.FirstOrDefault(o => ExtractTemplateDigit(o) == tplDigit)
                           ?? TemplateOptions[0];
        CustomTimeframes = _settings.Capture.CustomTimeframes;

        StatusText = "";
        _suppressDirty = false;
        _isDirty = false;
    }

    private async Task SaveAsync()
    {
        // Custom timeframes are validated only for the custom preset; other presets save the text
        // as it stands.
        if (SelectedPreset == TimeframePreset.Custom)
        {
            if (!TimeframePresets.IsValidCustom(CustomTimeframes, out var normalized))
            {
                SetStatus("自定义周期格式非法（未自动保存）", isError: true);
                return;
            }
            // The normalized form is written back to the input, which marks the form dirty again
            // until the save below succeeds.
            CustomTimeframes = normalized;
        }

        // Extract the integer (1/2/3) from '模板 N' and store it.
        var digit = ExtractTemplateDigit(SelectedTemplate);

        _settings.Capture.Preset = SelectedPreset.ToString();
        // Stores the digit string, not the visible label.
        _settings.Capture.Template = digit;
        _settings.Capture.CustomTimeframes = CustomTimeframes;

        try
        {
            _settings.Save();
        }
        catch (Exception ex)
        {
            SetStatus($"自动保存失败: {ex.Message}", isError: true);
            _onError?.Invoke($"保存 appsettings.json 失败: {ex.Message}");
            return;
        }

        // On a failed save the dirty flag stays set, so the next tab switch tries again.
        _isDirty = false;
        var label = $"已自动保存 {DateTime.Now:HH:mm:ss}";
        SetStatus(label + " · 下一轮截图自动生效", isError: false);

        await Task.CompletedTask;
    }

    private static string ExtractTemplateDigit(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
        {
            return "1";
        }
        // Keeps every digit in the label, so "模板 12" gives "12"; a blank label or one without
        // digits gives "1".
        var digits = new string(display.Where(char.IsDigit).ToArray());
        return string.IsNullOrEmpty(digits) ? "1" : digits;
    }

    private void SetStatus(string text, bool isError)
    {
        StatusText = text;
        _statusIsError = isError;
        // Success and error both pick a brush; the muted brush is used only before the first
        // status.
        StatusBrushKey = isError ? "BrushDanger" : "BrushSuccess";
        _statusTimer.Stop();
        if (!isError)
        {
            _statusTimer.Start();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        // Only the edited settings mark the view dirty.
        if (!_suppressDirty && name is nameof(SelectedPreset) or nameof(SelectedTemplate) or nameof(CustomTimeframes))
        {
            _isDirty = true;
        }
        return true;
    }

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Combo item carrying both the enum value and its user-visible label.
    /// </summary>
    public sealed record PresetItem(TimeframePreset Value, string Label);
}
