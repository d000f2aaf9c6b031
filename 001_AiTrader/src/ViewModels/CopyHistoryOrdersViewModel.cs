using AiTrader.Services.Data;

namespace AiTrader.ViewModels;

/// <summary>
/// 跟单区的历史订单：只列本机 MT5 账号里带这个信号源代码（CopyLeaderCode）的已平仓跟单订单；
/// 分页、日期、同步与导出沿用 <see cref="HistoryOrdersViewModel"/>。
/// </summary>
public sealed class CopyHistoryOrdersViewModel : HistoryOrdersViewModel
{
    public CopyHistoryOrdersViewModel(AnalysisLogRepository repo, long mt5Account, string copyLeaderCode,
        Func<Task>? syncFromServer)
        : base(repo, mt5Account, syncFromServer,
            "显示当前 MT5 账号跟随该信号源、已平仓的跟单订单。",
            null, false,
            // Every row here is a copy trade, so the source filter does not apply.
            (account, fromUtc, toUtc, page, pageSize, _) =>
                repo.QueryCopyClosedOrders(account, fromUtc, toUtc, page, pageSize, copyLeaderCode))
    {
    }
}
