using AiTrader.Protocol;

namespace AiTrader.Services;

/// <summary>
/// MCP 是 MT5 K 线的唯一实时来源。分析输入必须由真实 MT5 K 线导出生成；
/// 非 GUI 缓存或旧 prompt 的伪合约都会被拒绝。
/// </summary>
public static class BarDataPromptConverter
{
    /// <summary>
    /// 移除已废弃的输入合约，仅发送以 K 线数据为准的 AI 输入。
    /// requireContract 保留供现有调用方使用；新调用始终产出无伪合约的 prompt。
    /// </summary>
    public static string Convert(string text, bool requireContract = false)
        => AnalysisInputContractText.Strip(text);
}
