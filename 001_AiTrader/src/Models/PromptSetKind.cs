namespace AiTrader.Models;

/// <summary>
/// 提示词集来源；prompt_sets.Kind 按名称存储（"Custom"、"ServerDefault" …），改名会读不回旧行。
/// </summary>
public enum PromptSetKind
{
    /// <summary>旧版账户的基础集（无匹配周期时使用）。</summary>
    Base,
    /// <summary>旧版按预设周期内置的集。</summary>
    Builtin,
    /// <summary>用户自定义，唯一可在客户端编辑的种类。</summary>
    Custom,
    /// <summary>后台下发的默认集（按目录键缓存）。</summary>
    ServerDefault,
    /// <summary>后台已删除/停用的默认集，只留作历史引用。</summary>
    RetiredServerDefault,
}
