/*
 * Records holding one account's parsed MT5 statistics: cash events keyed by deal, opening origins
 * keyed by position, plus currency, accounting unit and balance history fields that default to
 * empty or null.
 */
namespace AiTrader.Protocol;

public sealed record Mt5CashEvent(
    long DealId,
    DateTime BrokerTime,
    string RawTime,
    string Action,
    double Amount,
    string Comment,
    string Currency = "");

public sealed record Mt5TradeOrigin(
    long PositionId,
    string OpeningReason,
    DateTime? OpenedAtBrokerTime = null,
    DateTime? ObservedThroughBrokerTime = null,
    bool IsOpen = false);

public sealed record Mt5StatisticsBatch(
    long Mt5Account,
    List<Mt5CashEvent> CashEvents,
    List<Mt5TradeOrigin> Origins,
    string Currency = "",
    string AccountingUnit = "",
    Mt5BalanceHistory? BalanceHistory = null);
