using System;
using System.Windows.Input;

namespace TORLEVEX.Desktop;

/// <summary>
/// A command from a delegate. Whether it can run is asked again whenever WPF requeries
/// (<see cref="CommandManager.RequerySuggested"/>, or <see cref="CommandManager.InvalidateRequerySuggested"/>).
/// </summary>
public sealed class Cmd(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    /// <inheritdoc/>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <inheritdoc/>
    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    /// <inheritdoc/>
    public void Execute(object? parameter) => execute(parameter);
}
