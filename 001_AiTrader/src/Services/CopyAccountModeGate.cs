/*
 * Blocks copy trading only when the account's margin mode is known to be netting (0 or 1); Reason
 * returns an empty string in every other case.
 */
using AiTrader.Models;

namespace AiTrader.Services;

/// <summary>
/// 跟单只支持对冲（Hedging）账户：净额账户同品种只有一个仓位，跟单仓位会与本地其他仓位合并，
/// 无法按单平仓。保证金模式未知时不拦。
/// </summary>
public static class CopyAccountModeGate
{
    // MT5 ACCOUNT_MARGIN_MODE：0 = 零售净额，1 = 交易所（同为净额），2 = 零售对冲。
    public static bool IsKnownNetting(Account? account) => account?.MarginMode is 0 or 1;

    public static string Reason(Account? account) => IsKnownNetting(account)
        ? "当前 MT5 账户为净额（单边持仓）模式，跟单仓位会与其他仓位合并，无法跟单；请使用对冲（Hedging）账户"
        : "";
}
