/*
 * Renders a K-line chart to a 1600x900 bitmap, sends it with a templated market prompt to an AI
 * client, and turns the reply into a layout result. RequestAsync builds the prompt text, awaits
 * the full raw reply, then hands it to ParseReply, which pairs the display text with the first
 * parsed pending plan. LayoutOrderText formats one-line order summaries and estimates decimal
 * places from prices the model returned. Two records carry plan data and per-timeframe chart
 * images for export.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AiTrader.Models;
using AiTrader.Views.Controls;

namespace AiTrader.Services;

/// <summary>「一键布局」业务编排（KLineLayout.md）。
/// 复用现有孤立组件、不接触 ViewModel 与交易引擎：
///   ChartSnapshot.Render（渲染）+ TradeAnalysisAiClient.GenerateRawStreamAsync（取回复）+ PendingPlanParser（解析）。</summary>
public sealed class KLineLayoutService
{
    private readonly TradeAnalysisAiClient _aiClient;

    public KLineLayoutService(TradeAnalysisAiClient aiClient)
    {
        _aiClient = aiClient;
    }

    /// <summary>把当前 K 线图渲染成位图，作为发给 AI 的图片上下文。</summary>
    public static BitmapSource RenderSnapshot(
        IReadOnlyList<Bar> bars, int viewStart, int viewCount, int digits,
        ChartLineOptions lines, Brush background, IReadOnlyList<SavedIndicator>? indicators = null)
        => ChartSnapshot.Render(bars, viewStart, viewCount, digits, lines, background, 1600, 900, indicators, null);

    /// <summary>发送图片+市场上下文并解析回复。结论字段为空时 ParsedSuggestion=null。
    /// onDelta 为 null 时静默收集（测试/离线调用）。</summary>
    public async Task<KLineLayoutResult> RequestAsync(
        BitmapSource snapshot, string symbol, IReadOnlyList<string> timeframes,
        double? lastClose, int digits, Action<string>? onDelta, CancellationToken ct)
    {
        // 按约定：先图后文，模板化文本（KLineLayout.md §8.3、§8.1）。
        string message = KLineLayoutPrompt.BuildUserPrompt(symbol, timeframes, lastClose, digits);
        // A null onDelta becomes a no-op so the client always gets a callback; because of
        // ConfigureAwait(false), ParseReply may run off the UI thread.
        string raw = await _aiClient.GenerateRawStreamAsync(
            "你是一名专业的交易t析师。用户会给你一张 K 线截图（含可能标注的支撑、阻力与趋势线），请只依据图上可见的价格结构给出一个可直接执行的挂单方案。不要编造图上看不到的信息。",
            snapshot, message, "ai1", "manual", onDelta ?? (_ => { }), ct, BillingNote)
            .ConfigureAwait(false);
        return ParseReply(raw);
    }

    /// <summary>随请求传给 AI 客户端的计费备注，便于区分一键布局与其他场景的用量。</summary>
    public const string BillingNote = "一键布局";

    /// <summary>解析已取回的回复文本（可脱离网络单测）。</summary>
    public static KLineLayoutResult ParseReply(string raw)
    {
        // Display text is the reply with the plan block removed.
        string display = PendingPlanParser.StripPlanBlock(raw);
        // Parsing reads the unstripped raw text; only the first plan is kept and any later ones
        // are dropped, with null when none parse.
        var list = PendingPlanParser.Parse(raw);
        return new KLineLayoutResult(list.Count > 0 ? list[0] : null, display);
    }
}

/// <summary>一行结论文案。
/// 例：「BUY  入场 1.10000  止损 1.09850  止盈 1.10400  0.10 手」。</summary>
public static class LayoutOrderText
{
    public static string Format(string direction, double entry, double sl, double tp, double volume, int digits)
    {
        // Digits are clamped, so -1 gives "F0" and 10 gives "F8".
        string fmt = "F" + Math.Clamp(digits, 0, 8);
        string dir = (direction ?? "").Trim().ToUpperInvariant();
        // A null or blank direction falls back to BUY.
        if (dir.Length == 0) dir = "BUY";
        // Invariant culture keeps a dot as the decimal separator whatever the system locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return $"{dir}  入场 {entry.ToString(fmt, inv)}  止损 {sl.ToString(fmt, inv)}  止盈 {tp.ToString(fmt, inv)}  {volume.ToString("F2", inv)} 手";
    }

    /// <summary>由解析出的价格粗估小数位数（来自模型输出，不是当前品种），至少 2 位、至多 8 位。</summary>
    public static int InferDigits(params double[] prices)
    {
        int d = 2;
        foreach (double p in prices)
        {
            // Round-trip text is the shortest exact form, so 1.104 gives "1.104", three digits
            // after the dot, raising d to 3.
            string s = p.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            int dot = s.IndexOf('.');
            // Exponent forms such as 1E-05 are skipped, and integers have no dot, so both leave d
            // unchanged.
            if (dot >= 0 && !s.Contains('E') && !s.Contains('e')) d = Math.Max(d, s.Length - dot - 1);
        }
        // The floor of 2 comes from the starting value; only the cap of 8 is applied here.
        return Math.Min(d, 8);
    }
}

/// <summary>导出用的单张图表：周期 + 图像。</summary>
public sealed record LayoutChartImage(string Timeframe, BitmapSource Image);

/// <summary>导出用的布局方案：品种、副标题、方向、价格、手数、位数、说明与各周期图表。</summary>
public sealed record LayoutPlanExport(
    string Symbol, string Subtitle, string Direction,
    double Entry, double Sl, double Tp, double Volume, int Digits,
    string Explanation, IReadOnlyList<LayoutChartImage> Charts);
