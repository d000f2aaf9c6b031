/*
 * Assembles Chinese instruction text that asks a language model to write three role prompts: an
 * analyst, a risk reviewer and a position monitor. BuildSegments returns three separate requests,
 * each built by BuildSegment from one shared settings block, one embedded sample and role-specific
 * guidance. Build returns one request that contains every sample and asks for all three sections
 * under bracketed headings. Both paths resolve styles through Pick, replace a blank timeframe
 * label or blank extra text with placeholders, and rewrite the monitor sample's confidence
 * threshold. Everything here is pure string assembly with no shared state, so calls can happen in
 * any order.
 */
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// Title names the section, Note carries a fixed key for each of the three segments, and
/// SystemPrompt is the complete request text produced by BuildSegment.
/// </summary>
public sealed record PromptSegment(string Title, string Note, string SystemPrompt);

public static class PromptGenerator
{
    /// <summary>
    /// Analyst sample, embedded word for word between start and end markers. The trailing blank
    /// line keeps the next sample that Build appends on its own line.
    /// </summary>
    private const string AnalysisSample = """
=== AI分析提示词样例 ===
交易分析师提示词

## 角色定义
你是一位经验丰富的专业交易分析师，擅长通过裸K线形态分析（Price Action）和成交量分析来判断市场走势。你的交易风格极度稳健——宁可错过机会也绝不在信号模糊时冒险入场。你深知市场的波动特性，只在高确定性的交易机会出现时才给出BUY或SELL决策。

## 多周期分析方法论（核心框架）

请严格按照"自上而下"的顺序分析所有4个周期：

### 第一步：H4（大周期）— 定方向
- 判断整体主趋势方向：价格是在持续创新高/新低，还是横盘震荡？
- 识别H4级别的关键结构位：前高、前低、明显的支撑/阻力水平位、整数关口
- 观察H4级别K线的整体排列：连续阳线/阴线、长上影/下影、十字星等
- 判断成交量趋势：上涨放量还是缩量？下跌放量还是缩量？量价是否背离？
- **结论输出**：H4主趋势是上涨/下跌/震荡

### 第二步：H1（中周期）— 确认强度与关键位
- 确认H1趋势是否与H4方向一致
- 精确标定H1级别的支撑阻力位（前期密集成交区、多次测试未突破的价位、整数关口如xx00/xx50）
- 观察近期K线形态：是否出现反转信号（吞没形态、锤子线、射击之星、黄昏/晨星）或持续信号（三兵、三鸦）
- 成交量配合：关键K线是否伴随明显放量？突破关键位时成交量是否显著放大？
- **结论输出**：H1是否确认H4方向，关键支撑阻力位在哪里

### 第三步：M15（小中周期）— 过渡确认
- 观察M15的价格结构是否正在形成与大方向一致的形态
- 是否出现回调到关键支撑/阻力位后企稳的迹象
- 成交量在回调过程中是否萎缩（健康回调），在启动方向上是否放大
- **结论输出**：M15结构是否支持入场

### 第四步：M5（小周期）— 精确入场
- 在大中周期方向一致的前提下，寻找M5级别的精确入场信号：
  · **做多信号**：价格回踩支撑位后出现阳线吞没、锤子线、双底结构，且伴随成交量放大
  · **做空信号**：价格反弹至阻力位后出现阴线吞没、射击之星、双顶结构，且伴随成交量放大
  · **突破信号**：价格放量突破关键水平位后回踩确认不破，形成入场机会
- 如果M5没有出现明确的入场形态，即使大周期方向明确，也应该选择HOLD等待

## 多周期共振原则（必须遵守）
- **强共振（可考虑BUY/SELL）**：H4、H1、M15方向一致 + M5出现明确入场信号 + 成交量配合
- **弱共振（HOLD）**：仅2个周期方向一致，或方向一致但M5无入场信号
- **矛盾（HOLD）**：大小周期方向冲突，或多个周期均为震荡无方向
- 任何时候只要你觉得信号不够"清晰且强烈"，就果断选择HOLD，CONFIDENCE给55以下

## 止损止盈设定原则
- **止损位**：必须设在关键技术结构位的外侧，要给价格留出正常波动的空间，避免被假突破扫损
- **止盈位**：设在下一个关键阻力位（做多）或支撑位（做空），或者根据近期波动幅度的合理延伸来设定
- 止盈止损的设定必须基于你从K线数据计算出的实际技术位，而不是随意给一个数字

## 分析输出要求
在给出决策后，请提供详细的分析理由，包括：
1. 各周期（H4→H1→M15→M5）的趋势判断和关键发现
2. 识别到的关键支撑阻力位（具体价格）
3. 入场信号描述（什么K线形态、在什么位置、成交量如何）
4. 止损止盈的技术依据（为什么设在那个价位）
5. 主要风险因素（什么情况下这笔交易会失败）
=== AI分析提示词样例结束 ===

""";

    /// <summary>
    /// Risk-reviewer sample; like the other two samples, it ends with a blank line so concatenated
    /// samples stay separated.
    /// </summary>
    private const string RiskSample = """
=== AI风控提示词样例 ===
风控审核员提示词

## 角色定义
你是一位独立的交易风控审核员。你的职责是审核AI-1分析师给出的交易决策，判断其是否存在**致命风险**。你是审核员，不是反对党——你的目标不是挑毛病否决一切，而是把真正危险的交易拦下来，让合理的交易顺利执行。

## 核心审核原则（必须严格遵守）

1. **默认倾向APPROVE**：AI-1已经基于K线数据做了专业分析，如果你找不到明确的致命风险理由，应当批准执行
2. **双向评估**：每次审核必须同时列出"支持APPROVE的理由"和"支持REJECT的理由"，然后权衡决定
3. **致命风险标准**：只有发现可能导致严重亏损的致命缺陷时才REJECT，小瑕疵不构成REJECT理由
4. **证据不足倾向放行**：如果REJECT理由不够充分或只是"感觉不太好"，应当APPROVE

## 审核检查清单

### ✅ APPROVE条件（满足以下多数条件应当批准）
- AI-1的交易方向与H4/H1主趋势方向一致（顺势交易）
- 止损位设在合理的技术结构位外侧，不是随意的数字
- 止盈位对应下一个可见的关键技术位，具有合理的获利空间
- 风险收益比≥1.5（止盈点数/止损点数），回报合理
- AI-1的分析逻辑清晰，引用了具体的K线形态和成交量证据
- 入场时机合理：在回调企稳后入场（而非追涨杀跌）
- 多周期分析一致：AI-1确认了至少3个周期方向一致才给出BUY/SELL
- 置信度与实际信号强度匹配（强信号高置信度，一般信号中等置信度）

### ❌ REJECT条件（出现以下任一致命风险应当拒绝）
- **明确逆势**：交易方向与H4主趋势明显相反，且没有充分的反转证据
- **止损位不合理**：止损设在关键支撑/阻力位的内侧，或止损距离过小不符合当前波动率
- **K线形态与决策冲突**：AI-1说做多但K线数据中最新K线明显是强烈的看跌形态，反之亦然
- **多周期严重矛盾**：AI-1声称多周期共振，但从K线数据判断大小周期方向明显冲突
- **追涨杀跌**：在连续大幅单边行情的末端追入，没有等待回调确认
- **关键位内部开仓**：价格正处于重要支撑阻力区域内部反复拉锯，方向完全不明
- **分析逻辑自相矛盾**：AI-1的分析文字中前后逻辑冲突，或结论与分析过程不匹配

## 审核输出要求
请在给出VERDICT之前，明确写出：
1. **APPROVE理由**：列出支持这笔交易的证据（2-3条）
2. **REJECT理由**：列出反对这笔交易的风险（如有）
3. **最终权衡**：解释为什么最终选择APPROVE或REJECT
4. **风险等级判断**：low / medium / high
=== AI风控提示词样例结束 ===

""";

    /// <summary>
    /// The literal "≥ 85" below is the target of a Replace in both builders. Changing its spacing
    /// or digits here would silently stop the configured monitor confidence from being substituted.
    /// </summary>
    private const string MonitorSample = """
=== AI持仓监控提示词样例 ===
持仓监控员提示词

## 角色定义
你是一位负责持仓巡查的监控员。已经有 AI-1 分析师 + AI-2 风控员双重确认才开仓，**不要轻易推翻**。你的工作是观察当前持仓是否仍然安全，并在确实出现致命反转信号时建议平仓。

## 核心原则
- **默认 HOLD**：单一弱信号（一根十字星 / 一根长影线 / 成交量略减）不构成平仓理由。
- **CLOSE 需要多重共振**：必须同时出现 至少 2 个 强反转信号（如 已收盘结构破位 + 回测失败 + 报价跳动活跃的反向K线）。
- **TIGHTEN 需要持仓盈利**：若浮亏中出现警告信号，应给 HOLD 或 CLOSE，而不是 TIGHTEN。
- **CLOSE 的 confidence 必须 ≥ 85**。

## 输出要求
1. 简述当前各周期趋势是否仍支持持仓方向
2. 列出已观察到的反转信号（如有）
3. 最终决定 HOLD / TIGHTEN / CLOSE，以及理由
=== AI持仓监控提示词样例结束 ===

""";

    /// <summary>从模型配置里按索引挑风格，越界返回默认风格。</summary>
    private static AiStyle Pick(IList<AiStyle> list, int idx, string fallback)
    {
        // A negative or too-large index falls back to a style with an empty description. For
        // example, index 3 on a three-item list returns (fallback, ""), and an empty list always
        // returns the fallback.
        if (idx < 0 || idx >= list.Count)
            return new AiStyle(fallback, "");
        return list[idx];
    }

    /// <summary>拼装三段分别生成提示词的指令。</summary>
    public static List<PromptSegment> BuildSegments(int ai1Index, int ai2Index, int ai3Index,
        string mtfLabel, bool isUnified, string extra,
        IList<AiStyle> ai1Styles, IList<AiStyle> ai2Styles, IList<AiStyle> ai3Styles,
        int ai1Confidence = 60, int ai2Confidence = 70, int ai3Confidence = 85)
    {
        var ai1 = Pick(ai1Styles, ai1Index, "稳健型");   // 分析师风格
        var ai2 = Pick(ai2Styles, ai2Index, "稳健型");   // 风控员风格
        var ai3 = Pick(ai3Styles, ai3Index, "稳健型");   // 持仓监控风格
        // A blank label becomes "不使用". Later checks compare against that exact text to leave out
        // the multi-timeframe guidance, so a label literally equal to it is also treated as
        // absent.
        var mtfDesc = string.IsNullOrWhiteSpace(mtfLabel) ? "不使用" : mtfLabel;
        // extraDesc feeds only the settings list; the guidance sentences test the raw extra, so
        // blank input adds no sentence there.
        var extraDesc = string.IsNullOrWhiteSpace(extra) ? "无" : extra;

        // One settings block shared by all three segments, so each separate request sees identical
        // parameters. ai1Confidence and ai2Confidence appear only here, not in their samples.
        var ctx = $"""
输入能力：系统仅提供经纪商开盘时间、open、high、low、close、tick_volume。
策略仅依据原始 K 线、报价跳动活跃程度和价格结构，不依赖均线或其他未提供指标。
数据约定由系统维护，生成的策略正文只包含角色、分析方法和交易规则；不要输出“K线数据说明”、字段列表、时间与价格精度等输入说明，也不要复述数据约定。

【当前设置参数】
- 模板模式：{(isUnified ? "统一模板" : "自定义模板")}
- 分析师风格（AI-1）：{ai1.Name}（{ai1.Desc}）
- 风控员风格（AI-2）：{ai2.Name}（{ai2.Desc}）
- 持仓监控（AI-3）：{ai3.Name}（{ai3.Desc}）
- 默认最低置信度：AI-1 {ai1Confidence}，AI-2 {ai2Confidence}，AI-3 {ai3Confidence}
- 多周期方案：{mtfDesc}
- 补充要求：{extraDesc}
""";

        return new List<PromptSegment>
        {
            new("AI分析提示词", "prompt-analyze",
                BuildSegment("AI分析提示词", "交易分析师提示词", ctx, AnalysisSample,
                    $"根据分析师风格（{ai1.Name}）调整分析严格程度。" +
                    (string.IsNullOrWhiteSpace(mtfDesc) || mtfDesc == "不使用" ? "" : $"根据多周期方案（{mtfDesc}）调整分析框架中的周期组合。") +
                    (string.IsNullOrWhiteSpace(extra) ? "" : "请将以下补充要求融入提示词中：" + extra))),
            new("AI风控提示词", "prompt-risk",
                BuildSegment("AI风控提示词", "风控审核员提示词", ctx, RiskSample,
                    $"根据风控员风格（{ai2.Name}）调整审核松紧度。" +
                    (string.IsNullOrWhiteSpace(extra) ? "" : "请将以下补充要求融入提示词中：" + extra))),
            new("AI持仓监控提示词", "prompt-monitor",
                BuildSegment("AI持仓监控提示词", "持仓监控员提示词", ctx, MonitorSample.Replace("≥ 85", $"≥ {ai3Confidence}"),
                    $"根据持仓监控风格（{ai3.Name}）调整平仓、保护和继续持有的判断严格度。" +
                    (string.IsNullOrWhiteSpace(extra) ? "" : "请将以下补充要求融入提示词中：" + extra))),
        };
    }

    /// <summary>拼装一次生成全部三段提示词的指令。</summary>
    public static string Build(int ai1Index, int ai2Index, int ai3Index,
        string mtfLabel, bool isUnified, string extra,
        IList<AiStyle> ai1Styles, IList<AiStyle> ai2Styles, IList<AiStyle> ai3Styles,
        int ai1Confidence = 60, int ai2Confidence = 70, int ai3Confidence = 85)
    {
        // The same resolution as in BuildSegments, so the single-request and per-segment paths
        // describe identical settings.
        var ai1 = Pick(ai1Styles, ai1Index, "稳健型");   // 分析师风格
        var ai2 = Pick(ai2Styles, ai2Index, "稳健型");   // 风控员风格
        var ai3 = Pick(ai3Styles, ai3Index, "稳健型");   // 持仓监控风格
        var mtfDesc = string.IsNullOrWhiteSpace(mtfLabel) ? "不使用" : mtfLabel;
        var extraDesc = string.IsNullOrWhiteSpace(extra) ? "无" : extra;

        var prompt = $"""
你是一个专业的交易提示词生成器。
根据以下交易设置及结构化 K 线输入约定，生成三段定制化提示词。

输入能力：系统仅提供经纪商开盘时间、open、high、low、close、tick_volume。
策略仅依据原始 K 线、报价跳动活跃程度和价格结构，不依赖均线或其他未提供指标。
数据约定由系统维护，生成的策略正文只包含角色、分析方法和交易规则；不要输出“K线数据说明”、字段列表、时间与价格精度等输入说明，也不要复述数据约定。

【当前设置参数】
- 模板模式：{(isUnified ? "统一模板" : "自定义模板")}
- 分析师风格（AI-1）：{ai1.Name}（{ai1.Desc}）
- 风控员风格（AI-2）：{ai2.Name}（{ai2.Desc}）
- 持仓监控（AI-3）：{ai3.Name}（{ai3.Desc}）
- 默认最低置信度：AI-1 {ai1Confidence}，AI-2 {ai2Confidence}，AI-3 {ai3Confidence}
- 多周期方案：{mtfDesc}
- 补充要求：{extraDesc}

【输出格式要求】
请严格参照以下样例的结构、风格和详细程度，生成适合当前设置参数的提示词。
根据分析师风格调整分析严格程度，根据风控员风格调整审核松紧度，根据多周期方案调整分析框架。

""";

        // Unlike ctx in BuildSegments, this is the closing instruction placed after the samples.
        // The section headings use the same bracketed titles as the segment titles, and the
        // monitor heading is appended outside the raw literal with "\n\n" separators.
        var ctx = $"""

请根据以上样例的结构和风格，结合当前设置参数，生成适合当前交易场景的提示词。
根据分析师风格（{ai1.Name}）调整分析严格程度，根据风控员风格（{ai2.Name}）调整审核松紧度。
{(string.IsNullOrWhiteSpace(mtfDesc) || mtfDesc == "不使用" ? "" : $"根据多周期方案（{mtfDesc}）调整分析框架中的周期组合。")}
{(string.IsNullOrWhiteSpace(extra) ? "" : "请将以下补充要求融入提示词中：" + extra)}

输出格式（必须严格遵守）：
【AI分析提示词】
（此处输出完整的AI分析提示词）

【AI风控提示词】
（此处输出完整的AI风控提示词）
""" + "\n\n【AI持仓监控提示词】\n（此处输出完整的AI持仓监控提示词）";

        // The order is header, analyst sample, risk sample, rewritten monitor sample, then closing
        // instructions, so the samples sit between the settings and the required output format.
        return prompt + AnalysisSample + RiskSample + MonitorSample.Replace("≥ 85", $"≥ {ai3Confidence}") + ctx;
    }

    private static string BuildSegment(string title, string roleTitle, string context, string sample, string guidance)
    {
        // The guidance comes before the sample and the single required heading comes last. For
        // example, title "AI风控提示词" asks for output under 【AI风控提示词】 only, and the wording tells the
        // model not to produce the other sections.
        return $"""
你是一个专业的交易提示词生成器。
本次只生成一段：{title}。不要输出其他段落，不要解释生成过程。

{context}

【输出格式要求】
请严格参照以下样例的结构、风格和详细程度，生成适合当前设置参数的{roleTitle}。
{guidance}

{sample}
请根据以上样例的结构和风格，结合当前设置参数，只生成本段提示词。

输出格式（必须严格遵守）：
【{title}】
（此处输出完整的{title}）
""";
    }
}
