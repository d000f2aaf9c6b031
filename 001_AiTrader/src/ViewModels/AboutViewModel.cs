using AiTrader.Services;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading.Tasks;

namespace AiTrader.ViewModels
{
    /// <summary>"关于"窗口 ViewModel —— 暴露版本 / 版权 / 联系方式。
    /// 微信号（SupportWeChat）由服务端下发，不硬编码。
    /// </summary>
    public sealed class AboutViewModel : INotifyPropertyChanged
    {
        public string VersionText { get; }
        public string CopyrightText { get; }
        public string SupportEmail => "support@mail.example";
        /// <summary>微信号 —— 由服务端下发；为空则"关于"页不展示微信。</summary>
        private string? _supportWeChat;
        public string? SupportWeChat
        {
            get => _supportWeChat;
            // Raises change events for both SupportWeChat and the derived HasSupportWeChat, so the
            // view can hide the entry while it is blank; an unchanged value raises neither.
            private set
            {
                if (_supportWeChat == value) return;
                _supportWeChat = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SupportWeChat)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasSupportWeChat)));
            }
        }
        public bool HasSupportWeChat => !string.IsNullOrWhiteSpace(SupportWeChat);
        public DateTime PublicDate { get; } = new DateTime(2026, 12, 1);

        public AboutViewModel()
        {
            var asm = typeof(App).Assembly;
            var version = FormatVersion(asm.GetName().Version);
            VersionText = FormattableString.Invariant($"版本 {version}.{PublicDate:yyyyMMdd}");
            var company = asm.GetCustomAttribute<AssemblyCompanyAttribute>()?.Company;
            // A missing or blank company attribute falls back to a built-in name.
            CopyrightText = $"© {(string.IsNullOrWhiteSpace(company) ? "示例科技" : company)}";
        }

        /// <summary>窗口打开时调用：从后端拉公开联系方式。
        /// 未传 auth → SupportWeChat 为 null（"关于"页不显示微信）。</summary>
        public async Task LoadSupportWeChatAsync(AuthApiClient? auth)
        {
            // With no client the property is set to null and no request is made, which hides the
            // WeChat entry.
            SupportWeChat = auth is null ? null : await auth.GetSupportWeChatAsync();
        }

        internal static string FormatVersion(Version? version)
        {
            if (version is null) return "未知";
            return version.Revision == 0
                ? FormattableString.Invariant($"{version.Major}.{version.Minor}.{version.Build}")
                : version.ToString();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
