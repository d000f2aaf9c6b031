/*
 * ICommand adapter that forwards Execute to a delegate and CanExecute to an optional predicate,
 * answering true when none is given. CanExecuteChanged is tied to CommandManager.RequerySuggested,
 * so WPF's requery cycle drives re-evaluation.
 */
using System.Windows.Input;

namespace AiTrader.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;

    public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
}
