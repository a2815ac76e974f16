using System.Windows.Input;

namespace Rennofen.WinUI.ViewModels;

/// <summary>
/// Runs an action with the command parameter; a parameter of another type is passed as default.
/// </summary>
public sealed class RelayCommand<T>(Action<T> execute, Func<T, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => canExecute?.Invoke(Convert(parameter)) ?? true;

    public void Execute(object? parameter) => execute(Convert(parameter));

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private static T Convert(object? parameter) => parameter is T value ? value : default!;
}
