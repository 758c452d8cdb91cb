using System.Windows.Input;

namespace SimpleStart.ViewModels;

/// <summary>An always-executable ICommand that forwards its parameter to a delegate.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;

    public RelayCommand(Action<object?> execute) => _execute = execute;

    // Never raised: the command is always executable.
    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => _execute(parameter);
}
