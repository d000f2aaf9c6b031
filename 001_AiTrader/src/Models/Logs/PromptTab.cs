/*
 * Editor segments, with the same three members in the same order as PromptRole.
 */
namespace AiTrader.Models.Logs;

/// <summary>提示词编辑页当前所在的分段。</summary>
public enum PromptTab
{
    Analysis,
    Risk,
    Monitor,
}
