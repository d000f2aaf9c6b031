/*
 * Edits calendar follow settings for one symbol as text fields, then parses and checks them into a
 * copy of the settings record. A new run is started, or a running one is updated. The broker
 * symbol list, when given, supplies the MT5 symbol choices and volume limits. Without it, fixed
 * defaults are used. Call Submit, which runs ReadSettings and then Apply.
 */
using System.Globalization;
using AiTrader.Models;
using AiTrader.Services;

namespace AiTrader.ViewModels.CalendarFollow;

/// <summary>
/// Id defaults to 0 when not supplied; Label gives text such as "Trend · v3".
/// </summary>
public sealed record CalendarFollowStrategy(
    string Name,
    int Version,
    string Periods,
    int Confidence,
    int TakeProfitPoints,
    long Id = 0)
    {
        public string Label => $"{Name} · v{Version}";
    }

    /// <summary>
    /// Loss limits are nullable so that unset values show as empty fields; ReadSettings always
    /// fills them with positive numbers.
    /// </summary>
    internal sealed record CalendarFollowSettings(
    string Symbol,
    string Mt5Symbol,
    CalendarFollowStrategy[] Strategies,
    decimal Volume,
    int? SingleLossPoints,
    int? TotalLossPoints,
    int MaxPositions,
    CalendarFollowStrategy? Strategy = null,
    int TakeProfitPoints = 0,
    bool TrailingEnabled = false,
    int TrailingTriggerPoints = 300,
    bool TrailingPartialCloseEnabled = false);

public sealed class CalendarFollowSettingsViewModel
    {
        private readonly CalendarFollowViewModel _follow;
        private readonly CalendarFollowSettings _product;
        private readonly bool _editExisting;
        private readonly IReadOnlyList<BrokerSymbol>? _brokerSymbols;

        internal CalendarFollowSettingsViewModel(
            CalendarFollowViewModel follow,
            CalendarFollowSettings product,
            bool editExisting,
            IReadOnlyList<BrokerSymbol>? brokerSymbols = null)
        {
            _follow = follow;
            _product = product;
            _editExisting = editExisting;
            _brokerSymbols = brokerSymbols;
            // Without a broker list the choices are derived from the symbol: "XAUUSD" gives
            // "XAUUSD.a" and "XAUUSD".
            Mt5Symbols = brokerSymbols?
                .Select(static x => x.Name)
                .ToArray() ?? [product.Symbol + ".a", product.Symbol];
            // A stored mapping that is not offered is cleared to null, so ReadSettings asks for a
            // selection.
            Mt5Symbol = Mt5Symbols.Contains(product.Mt5Symbol) ? product.Mt5Symbol : null;
            // A default strategy is picked only when there is no broker list; with one, the stored
            // strategy or null is kept.
            Strategy = brokerSymbols is null
                ? product.Strategy ?? product.Strategies.FirstOrDefault()
                : product.Strategy;
            // The format keeps at least two decimals: 0.1 shows "0.10" and 0.125 shows "0.125".
            Volume = product.Volume.ToString("0.00######", CultureInfo.CurrentCulture);
            SingleLoss = product.SingleLossPoints?.ToString(CultureInfo.CurrentCulture) ?? "";
            TotalLoss = product.TotalLossPoints?.ToString(CultureInfo.CurrentCulture) ?? "";
            MaxPositions = product.MaxPositions.ToString(CultureInfo.CurrentCulture);
            TakeProfit = product.TakeProfitPoints.ToString(CultureInfo.CurrentCulture);
            TrailingEnabled = product.TrailingEnabled;
            TrailingPartialCloseEnabled = product.TrailingPartialCloseEnabled;
            TrailingTrigger = product.TrailingTriggerPoints.ToString(CultureInfo.CurrentCulture);
        }

        public string SingleLossLabel => "单笔止损（点数）";

        public string TotalLossLabel => "品种总止损（点数）";

        /// <summary>
        /// The mapping is locked while editing an existing run or while the symbol's paper run has
        /// exposure.
        /// </summary>
        public bool LockMapping =>
            _editExisting
            || _follow.FindPaperRun(_product.Symbol)?.HasExposure == true;

        public string Symbol => _product.Symbol;
        public string Title => "日历跟单·" + _product.Symbol;
        public IReadOnlyList<string> Mt5Symbols { get; }
        public string? Mt5Symbol { get; set; }
        public IReadOnlyList<CalendarFollowStrategy> Strategies => _product.Strategies;
        public CalendarFollowStrategy? Strategy { get; set; }
        public string Volume { get; set; }
        public string SingleLoss { get; set; }
        public string TotalLoss { get; set; }
        public string MaxPositions { get; set; }
        public string TakeProfit { get; set; }
        public bool TrailingEnabled { get; set; }
        public bool TrailingPartialCloseEnabled { get; set; }
        public string TrailingTrigger { get; set; }

        /// <summary>
        /// Returns an error message or null; result is set only when every check passes.
        /// </summary>
        internal string? ReadSettings(out CalendarFollowSettings? result)
        {
            result = null;
            if (Mt5Symbol is null || !Mt5Symbols.Contains(Mt5Symbol))
                return "请选择 " + _product.Symbol + " 对应的 MT5 品种。";
            // This lock is enforced only when a broker list exists.
            if (LockMapping && _brokerSymbols is not null && Mt5Symbol != _product.Mt5Symbol)
                return "停止本轮跟单后才能变更品种映射。";
            // Short-circuiting means the parsed locals are used only after every condition has
            // succeeded.
            if (Strategy is null || !Strategies.Contains(Strategy)
                || !TryPositive(Volume, out var volume)
                || !int.TryParse(SingleLoss, out var single) || single <= 0
                || !int.TryParse(TotalLoss, out var total) || total <= 0
                || !int.TryParse(MaxPositions, out var maximum)
                || maximum <= 0)
            {
                return "请检查 " + _product.Symbol + " 的策略、手数和最大持仓笔数，两个止损点数均须为正整数。";
            }
            if (!IsValidVolume(volume, Mt5Symbol))
                return "手数不符合该 MT5 品种的最小值、最大值或步进。";
            if (!int.TryParse(TakeProfit, out var takeProfit) || takeProfit < 0)
                return "单笔止盈点数须为非负整数，填 0 表示开仓时不设置止盈。";
            // If the trigger is invalid while trailing is off, the stored value is kept. Entering
            // "100" keeps 300 without an error.
            const int minimumTrigger = 300;
            if (!int.TryParse(TrailingTrigger, out var trailingTrigger) || trailingTrigger < minimumTrigger)
            {
                if (TrailingEnabled)
                    return $"追踪触发点数须为至少 {minimumTrigger} 的整数。";
                trailingTrigger = _product.TrailingTriggerPoints;
            }
            // The with copy keeps Symbol, Strategies and Id from the original settings.
            result = _product with
            {
                Mt5Symbol = Mt5Symbol,
                Strategy = Strategy,
                Volume = volume,
                SingleLossPoints = single,
                TotalLossPoints = total,
                MaxPositions = maximum,
                TakeProfitPoints = takeProfit,
                TrailingEnabled = TrailingEnabled,
                TrailingTriggerPoints = trailingTrigger,
                TrailingPartialCloseEnabled = TrailingPartialCloseEnabled
            };
            return null;
        }

        internal string? Submit()
        {
            if (ReadSettings(out var settings) is { } error)
                return error;
            return Apply(settings!);
        }

        /// <summary>
        /// In edit mode, a false result from UpdateRunningSettings is reported as the run having
        /// stopped; otherwise a new run is started.
        /// </summary>
        internal string? Apply(CalendarFollowSettings settings)
        {
            if (_editExisting)
            {
                if (!_follow.UpdateRunningSettings(settings))
                    return _product.Symbol + " 已停止跟单。";
                return null;
            }
            _follow.Start(settings);
            return null;
        }

        private bool IsValidVolume(decimal volume, string mt5Symbol)
        {
            // Without broker data the volume must be between 0.01 and 100 in steps of 0.01, so
            // 0.015 fails because 0.015 % 0.01 is 0.005.
            if (_brokerSymbols is null)
                return volume >= new decimal(0.01)
                       && volume <= new decimal(100)
                       && volume % new decimal(0.01) == decimal.Zero;
            // ReadSettings has already confirmed that Mt5Symbol is in Mt5Symbols, which comes from
            // these names, so a match exists here.
            var item = _brokerSymbols.First(x => x.Name == mt5Symbol);
            return CalendarFollowSimulation.ValidVolume(
                volume, item.VolumeMin, item.VolumeMax, item.VolumeStep);
        }

        /// <summary>
        /// Only surrounding whitespace and a decimal point in the current culture are allowed, so
        /// "-1", "1e2" and thousands separators fail, and zero is rejected.
        /// </summary>
        private static bool TryPositive(string? text, out decimal value)
            => decimal.TryParse(
                   text,
                   NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowDecimalPoint,
                   CultureInfo.CurrentCulture,
                   out value) && value > 0;
    }
