/*
 * Coordinates one run view model per symbol for the follow-trading screen. It keeps every run in
 * one list and the started runs in a second list that governs stop and restart availability. Runs
 * are created on demand by GetOrAddRun, from Start or from paper-run snapshots, and each new run
 * adds its symbol to the filter list that VisiblePositions reads. Settings view models are built
 * either from the product array or from a published strategy catalog plus broker symbols.
 * Switching account drops every run, and most mutators end with NotifyRunAvailability because the
 * Has* and PanelRuns properties are computed.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using AiTrader.Services;
using AiTrader.Services.Data;
using AiTrader.Models;

namespace AiTrader.ViewModels.CalendarFollow;

public sealed class CalendarFollowViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Settings per product symbol; Start and UpdateRunningSettings overwrite entries in place, so
    /// the array passed to the constructor is itself modified.
    /// </summary>
    private readonly CalendarFollowSettings[] _products;
    private const string AllSymbols = "全部品种";
    private CalendarFollowAccountKey _account;

    /// <summary>
    /// The same account is a no-op; a different one discards all runs and active runs without
    /// stopping each run.
    /// </summary>
    internal void SetAccount(CalendarFollowAccountKey account)
    {
        if (account == _account)
        {
            return;
        }
        _account = account;
        _activeRuns.Clear();
        _runs.Clear();
        // The filter is reset before the trim so it never refers to a removed symbol; the loop
        // keeps only the first entry, the all-symbols item.
        PositionSymbolFilter = AllSymbols;
        while (_positionSymbols.Count > 1)
        {
            _positionSymbols.RemoveAt(_positionSymbols.Count - 1);
        }
        OnPropertyChanged(nameof(VisiblePositions));
        NotifyRunAvailability();
    }

    /// <summary>
    /// With no products, CreateSettings always returns null and Start finds no entry to replace.
    /// </summary>
    public CalendarFollowViewModel() : this([])
    {
    }

    private readonly ObservableCollection<CalendarFollowRunViewModel> _runs = new();
    private readonly ObservableCollection<CalendarFollowRunViewModel> _activeRuns = new();
    private readonly ObservableCollection<string> _positionSymbols = [AllSymbols];
    private string _positionSymbolFilter = AllSymbols;

    internal CalendarFollowViewModel(CalendarFollowSettings[] products)
    {
        _products = products;
        Runs = new ReadOnlyObservableCollection<CalendarFollowRunViewModel>(_runs);
        ActiveRuns = new ReadOnlyObservableCollection<CalendarFollowRunViewModel>(_activeRuns);
        PositionSymbols = new ReadOnlyObservableCollection<string>(_positionSymbols);
        // A run that has a paper run goes through the PausePaperRun delegate when one is set, and
        // the local Stop is then skipped; any parameter that is not a run is ignored.
        StopCommand = new RelayCommand(async parameter =>
        {
            if (parameter is not CalendarFollowRunViewModel run)
            {
                return;
            }
            if (run.PaperRun is not null && PausePaperRun is not null)
            {
                await PausePaperRun(run);
                return;
            }
            Stop(run);
        });
    }

    public ReadOnlyObservableCollection<CalendarFollowRunViewModel> Runs { get; }
    public ReadOnlyObservableCollection<CalendarFollowRunViewModel> ActiveRuns { get; }
    public bool HasRuns => _runs.Count > 0;
    /// <summary>
    /// A run stays on the panel while it is running, or after it stops if its snapshot still
    /// carries a live message.
    /// </summary>
    public IEnumerable<CalendarFollowRunViewModel> PanelRuns => _runs.Where(static run => run.IsRunning || run.PaperRun?.LiveMessage is not null);
    public bool HasPanelRuns => PanelRuns.Any();
    public bool HasActiveRuns => _activeRuns.Count > 0;
    public ICommand StopCommand { get; }
    internal Func<CalendarFollowRunViewModel, Task>? PausePaperRun { get; set; }
    public ReadOnlyObservableCollection<string> PositionSymbols { get; }

    /// <summary>
    /// Rebuilt on every read; GetOrAddRun forwards each run's PositionCount change as a change of
    /// this property.
    /// </summary>
    public IEnumerable<CalendarFollowDemoPosition> VisiblePositions =>
        _runs.Where(run => PositionSymbolFilter == AllSymbols || run.Symbol == PositionSymbolFilter)
            .SelectMany(run => run.Positions);

    public string PositionSymbolFilter
    {
        get => _positionSymbolFilter;
        set
        {
            // Values missing from the symbol list, and the current value, are ignored without
            // raising any event.
            if (!_positionSymbols.Contains(value) || _positionSymbolFilter == value)
            {
                return;
            }
            _positionSymbolFilter = value;
            OnPropertyChanged(nameof(PositionSymbolFilter));
            OnPropertyChanged(nameof(VisiblePositions));
        }
    }

    public CalendarFollowSettingsViewModel? CreateSettings(string symbol, bool editExisting = false)
    {
        // Matches symbols case-insensitively; an unknown symbol gives null.
        var product = _products.FirstOrDefault(item => string.Equals(item.Symbol, symbol, StringComparison.OrdinalIgnoreCase));
        return product is null ? null : new CalendarFollowSettingsViewModel(this, product, editExisting);
    }

    internal CalendarFollowSettingsViewModel CreatePublishedSettings(
        AiTrader.Protocol.CalendarFollowStrategyCatalog catalog,
        IReadOnlyList<AiTrader.Models.BrokerSymbol> brokerSymbols,
        CalendarFollowSavedSettings? saved,
        bool editExisting)
    {
        var strategies = catalog.Strategies.Select(x => new CalendarFollowStrategy(x.Name, x.Version,
            string.Join(" + ", x.Timeframes), x.MinConfidence, x.TakeProfitPoints, x.Id)).ToArray();
        // With no saved settings the first catalog strategy is selected; with saved settings it is
        // the one whose id matches, or null if none does.
        var selectedStrategy = saved is null ? strategies.FirstOrDefault()
            : strategies.FirstOrDefault(x => x.Id == saved.StrategyId);
        var paperRun = FindPaperRun(catalog.Symbol);
        string? mapped = saved?.Mt5Symbol;
        // When not editing and there is no paper run, or its HasExposure is false, the MT5 symbol
        // is picked among broker names that start with the catalog symbol. The saved name is kept
        // if it is one of them, otherwise the first candidate is taken, otherwise null. E.g.
        // catalog XAUUSD, brokers XAUUSD.a and XAUUSDm, saved EURUSD: the result is XAUUSD.a.
        if (!editExisting && (paperRun is null || !paperRun.HasExposure))
        {
            var candidates = brokerSymbols.Where(x => x.Name.StartsWith(catalog.Symbol, StringComparison.OrdinalIgnoreCase));
            mapped = candidates.FirstOrDefault(x => x.Name == mapped)?.Name ?? candidates.FirstOrDefault()?.Name;
        }
        else
        {
            // Otherwise the paper run's MT5 symbol takes precedence over the saved one.
            mapped = paperRun?.Mt5Symbol ?? mapped;
        }
        // Defaults when nothing is saved: volume 0.01, 3 positions, 0 take-profit points, and
        // trailing off with a 300-point trigger.
        var settings = new CalendarFollowSettings(catalog.Symbol, mapped, strategies, saved?.Volume ?? 0.01m,
            saved?.SingleLossPoints, saved?.TotalLossPoints, saved?.MaxPositions ?? 3, selectedStrategy,
            saved?.TakeProfitPoints ?? 0, saved?.TrailingEnabled ?? false, saved?.TrailingTriggerPoints ?? 300,
            saved?.TrailingPartialCloseEnabled ?? false);
        return new CalendarFollowSettingsViewModel(this, settings, editExisting, brokerSymbols);
    }

    internal void Restart(CalendarFollowRunViewModel run, bool newRound)
    {
        // Runs that are already active are left alone, and a new round is refused while positions
        // are open, matching CanStartNewRound.
        if (_activeRuns.Contains(run) || (newRound && run.HasPositions))
        {
            return;
        }
        if (newRound)
        {
            run.ClearRound();
        }
        // Restarts with the run's own stored settings, not the product array.
        run.Start(run.Settings);
        _activeRuns.Add(run);
        NotifyRunAvailability();
    }

    internal void Start(CalendarFollowSettings settings)
    {
        var index = Array.FindIndex(_products, product => product.Symbol == settings.Symbol);
        if (index >= 0)
        {
            _products[index] = settings;
        }
        // An existing run for the symbol is reused; if it is already active it is not restarted,
        // and its settings are not replaced here.
        var run = GetOrAddRun(settings);
        if (!_activeRuns.Contains(run))
        {
            run.Start(settings);
            _activeRuns.Add(run);
        }
        NotifyRunAvailability();
    }

    internal CalendarFollowPaperRun? FindPaperRun(string symbol) =>
        _runs.FirstOrDefault(x => x.Symbol == symbol)?.PaperRun;

    internal void ShowPaperRun(CalendarFollowPaperRun snapshot)
    {
        var rules = snapshot.Rules;
        // Snapshot rules become a single-strategy settings object whose strategy has an empty
        // name.
        var strategy = new CalendarFollowStrategy("", rules.Version, string.Join(" + ", rules.Timeframes),
            rules.Confidence, rules.TakeProfitPoints, rules.StrategyId);
        var settings = new CalendarFollowSettings(snapshot.Symbol, snapshot.Mt5Symbol, new[] { strategy },
            rules.Volume, rules.SingleLossPoints, rules.TotalLossPoints, rules.MaxPositions, strategy,
            rules.TakeProfitPoints, rules.TrailingEnabled, rules.TrailingTriggerPoints, rules.TrailingPartialCloseEnabled);
        // For an existing run, these settings are applied by run.ShowPaperRun, not by GetOrAddRun.
        var run = GetOrAddRun(settings);
        run.ShowPaperRun(snapshot, settings);
        // Membership in the active list follows the snapshot's Running flag; Remove on a run that
        // is not in the list does nothing.
        if (snapshot.Running && !_activeRuns.Contains(run))
        {
            _activeRuns.Add(run);
        }
        else if (!snapshot.Running)
        {
            _activeRuns.Remove(run);
        }
        NotifyRunAvailability();
    }

    /// <summary>
    /// Keeps one run per symbol, compared exactly; the settings are used only when a new run is
    /// created.
    /// </summary>
    private CalendarFollowRunViewModel GetOrAddRun(CalendarFollowSettings settings)
    {
        var run = _runs.FirstOrDefault(existing => existing.Symbol == settings.Symbol);
        if (run is not null)
        {
            return run;
        }

        run = new CalendarFollowRunViewModel(settings);
        run.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(CalendarFollowRunViewModel.PositionCount))
            {
                OnPropertyChanged(nameof(VisiblePositions));
            }
        };
        _runs.Add(run);
        // Keeps the filter list in step with the runs, one entry per symbol after the all-symbols
        // item.
        _positionSymbols.Add(run.Symbol);
        return run;
    }

    /// <summary>
    /// Only active runs accept new settings; for any other run it returns false and leaves the
    /// product array untouched.
    /// </summary>
    internal bool UpdateRunningSettings(CalendarFollowSettings settings)
    {
        var run = _activeRuns.FirstOrDefault(item => item.Symbol == settings.Symbol);
        if (run is null)
        {
            return false;
        }
        var index = Array.FindIndex(_products, product => product.Symbol == settings.Symbol);
        if (index >= 0)
        {
            _products[index] = settings;
        }
        run.UpdateSettings(settings);
        return true;
    }

    private void Stop(CalendarFollowRunViewModel run)
    {
        // Runs that are not active are left unchanged, so a stopped run's Stop is not called again
        // and no second event is logged.
        if (!_activeRuns.Remove(run))
        {
            return;
        }
        run.Stop();
        NotifyRunAvailability();
    }

    internal void ClosePositions(CalendarFollowRunViewModel run)
    {
        // Stop does nothing for inactive runs, so positions are closed whether or not the run was
        // running.
        Stop(run);
        run.ClosePositions();
    }

    /// <summary>
    /// These properties are computed from the lists, so they are raised explicitly after each
    /// change.
    /// </summary>
    private void NotifyRunAvailability()
    {
        OnPropertyChanged(nameof(HasRuns));
        OnPropertyChanged(nameof(HasActiveRuns));
        OnPropertyChanged(nameof(PanelRuns));
        OnPropertyChanged(nameof(HasPanelRuns));
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
