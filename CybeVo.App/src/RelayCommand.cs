/*
 * Execute runs the stored action and CanExecute asks the optional predicate, so bound controls
 * only re-check enablement after the owner raises CanExecuteChanged.
 */
using System.Windows.Input;

namespace CybeVo.App;

/// <summary>An ICommand over a delegate; the owner calls RaiseCanExecuteChanged when CanExecute may differ.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Both methods ignore the command parameter; without a predicate the command is always
    /// enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => _execute();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
