namespace AiTrader.Services;

/// <summary>设置面板账号分类 section 的互斥折叠判定（纯逻辑）。</summary>
public static class AccountSectionAccordion
{
    /// <summary>点击某分类表头后的域状态：点一个分类 = 展开它并折叠其余；再次点击已展开的分类 = 全部折叠。</summary>
    public static AccountSection Toggle(AccountSection current, AccountSection clicked) =>
        current == clicked ? AccountSection.None : clicked;
}
