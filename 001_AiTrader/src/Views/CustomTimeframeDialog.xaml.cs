/*
 * Modal dialog that collects a name, a comma-separated timeframe list and an optional analysis
 * template. It validates them and publishes the accepted values through its read-only properties
 * only when DialogResult is true. The caller supplies the names that may not be reused, and edit
 * mode locks the timeframe box so only the name and template can change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using AiTrader.Models;

namespace AiTrader.Views;

/// <summary>自定义多周期组合对话框：输入周期列表 + 给这一组起的名字。
/// 输入只接受一组受支持周期，如 "H4,D1,M15"。</summary>
public partial class CustomTimeframeDialog : Window
{
    /// <summary>
    /// Names are trimmed and compared ignoring case, so an entered " h4set " collides with an
    /// existing "H4Set".
    /// </summary>
    private readonly HashSet<string> _existingNames;

    /// <summary>用户确认后回填的规范化周期字符串（如 "H4,D1"），未确认时为空。</summary>
    public string Normalized { get; private set; } = "";

    /// <summary>用户确认后回填的自定义名称。</summary>
    public string SetName { get; private set; } = "";

    /// <summary>绑定的分析模板（模板 Key 或自定义模板名；空串=不指定）。</summary>
    public string SelectedTemplate { get; private set; } = "";

    /// <param name="existingNames">已存在的名字集合（用于校验新增时重名；编辑时传除自己外的其他名字）。</param>
    /// <param name="initial">初始输入串，如 "H4,D1"。</param>
    /// <param name="initialName">初始名称（编辑已有自定义周期时传当前名）。</param>
    /// <param name="templates">可选分析模板列表（key 或自定义模板名）。</param>
    /// <param name="initialTemplate">当前绑定模板（key 或自定义模板名）。</param>
    /// <param name="editMode">true 时标题显示“编辑自定义周期”</param>
    public CustomTimeframeDialog(
        IEnumerable<string>? existingNames = null,
        string? initial = "",
        string? initialName = "",
        IEnumerable<string>? templates = null,
        string? initialTemplate = "",
        bool editMode = false)
    {
        InitializeComponent();
        _existingNames = new HashSet<string>(
            existingNames?.Select(n => n.Trim()) ?? Enumerable.Empty<string>(),
            StringComparer.OrdinalIgnoreCase);
        txtInput.Text = initial ?? "";
        txtName.Text = initialName ?? "";

        // 模板下拉：首项 = 不指定（用全局模板），其余项 = 传入的模板列表
        cmbTemplate.Items.Add("（不指定，用全局模板）");
        foreach (var t in templates ?? Enumerable.Empty<string>())
            cmbTemplate.Items.Add(t);
        // IndexOf gives -1 when the initial template is not in the list, and the next line maps
        // that to the placeholder at index 0.
        int sel = string.IsNullOrWhiteSpace(initialTemplate) ? 0 : cmbTemplate.Items.IndexOf(initialTemplate);
        cmbTemplate.SelectedIndex = sel < 0 ? 0 : sel;

        if (editMode)
        {
            Title = "编辑自定义周期";
            // 编辑模式：锁定周期输入
            txtInput.IsReadOnly = true;
            txtInput.IsEnabled = false;
            lblTimeframes.Text = "周期（不可修改）";
        }

        // Focus is set once the window has loaded, and the whole name is selected so typing
        // replaces it.
        Loaded += (_, _) =>
        {
            txtName.Focus();
            txtName.SelectAll();
        };
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        var name = (txtName.Text ?? "").Trim();
        // Checks run in the order empty name, duplicate name, then timeframes. The first failure
        // shows its message and leaves the dialog open with the properties unchanged.
        if (name.Length == 0) { ShowError("请输入自定义周期名称，名称不能为空。"); return; }
        if (_existingNames.Contains(name)) { ShowError("名称已存在，请换一个不重复的名称。"); return; }

        // On success the normalized form is stored instead of the raw text.
        if (!TimeframePresets.IsValidPromptTimeframes(txtInput.Text, out var normalized))
        {
            ShowError("周期不受支持。请用逗号分隔，只能选择服务器采集的 M5、M15、M30、H1、H4、D1。");
            return;
        }
        Normalized = normalized;
        SetName = name;
        // Index 0 is the placeholder and -1 means nothing is selected. Both store an empty string,
        // meaning no template.
        SelectedTemplate = cmbTemplate.SelectedIndex <= 0 ? "" : (cmbTemplate.SelectedItem as string ?? "");
        DialogResult = true;
        Close();
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>回车键等同点击“确定”。</summary>
    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same validation as the OK button, so an invalid entry shows an error
        // instead of closing.
        if (e.Key == Key.Enter) OnConfirm(sender, e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    private void ShowError(string message)
    {
        txtError.Text = message;
        txtError.Visibility = Visibility.Visible;
    }
}
