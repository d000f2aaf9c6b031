/*
 * None is member 0, so default(AccountSection) means all collapsed.
 */
namespace AiTrader.Services;

/// <summary>账户页可折叠的分类；None = 全部折叠（见 AccountSectionAccordion）。</summary>
public enum AccountSection
{
    None,
    Ledger,
    MyLeaders,
    Subscriptions,
    Favorites,
}
