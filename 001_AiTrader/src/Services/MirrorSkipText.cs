using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 把 <see cref="MirrorSkip"/> 转成展示给用户的说明。品种未映射时，在 <see cref="MirrorSkip.Detail"/>
/// 后补上"该去哪个设置窗口"的提示；其他原因直接使用 Detail。
/// </summary>
public static class MirrorSkipText
{
    public static string Describe(MirrorSkip skip)
    {
        // Only unmapped symbols get the settings hint. Every other reason returns Detail
        // unchanged.
        if (skip.Reason != MirrorSkipReason.SymbolUnmapped) return skip.Detail;
        return skip.Detail + "（点击跟单详情页「设置」，在品种映射里配置）";
    }
}
