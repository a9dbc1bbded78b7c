/*
 * Wraps delegates as WPF commands. Every variant forwards CanExecuteChanged to
 * CommandManager.RequerySuggested, so the enabled state is asked again whenever WPF re-queries.
 * The generic variants turn the binding parameter into T through ConvertParameter before calling
 * canExecute or execute. The async variants keep a _running flag: Execute sets it, forces a
 * re-query so bound controls disable, awaits the work, then clears the flag in finally and
 * re-queries again.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;

namespace Flashback.App.ViewModels;

/// <summary>
/// Commands the view binds to. Whether a command can run is asked again whenever WPF re-queries
/// commands, so the view models raise nothing themselves.
/// </summary>
public class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// With no canExecute delegate the command is always enabled, and the parameter is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    public void Execute(object? parameter) => execute();

    /// <summary>A binding hands its parameter over as text or as the item itself.</summary>
    internal static T? ConvertParameter<T>(object? parameter) => parameter switch
    {
        T value => value,
        null => default,
        _ => (T?)TypeDescriptor.GetConverter(typeof(T)).ConvertFrom(null, CultureInfo.InvariantCulture, parameter)
    };
}

public class RelayCommand<T>(Action<T> execute, Func<T?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    /// <summary>
    /// Example: with T = int and the text "3", the T value pattern fails, so Int32Converter parses
    /// it with the invariant culture and 3 reaches canExecute.
    /// </summary>
    public bool CanExecute(object? parameter) =>
        canExecute?.Invoke(RelayCommand.ConvertParameter<T>(parameter)) ?? true;

    /// <summary>
    /// A null parameter reaches execute as default(T), such as 0 for int.
    /// </summary>
    public void Execute(object? parameter) => execute(RelayCommand.ConvertParameter<T>(parameter)!);
}

/// <summary>Runs its work once at a time: while it runs, the command can't be run again.</summary>
public class AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        // Execute can be called without asking CanExecute first, so the running check is repeated
        // here and a second call while busy does nothing.
        if (_running)
        {
            return;
        }

        // The flag is set before the re-query so CanExecute already answers false when controls
        // ask again.
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await execute();
        }
        finally
        {
            // Cleared in finally, so a run that throws still re-enables the command.
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}

public class AsyncRelayCommand<T>(Func<T, Task> execute, Func<T?, bool>? canExecute = null) : ICommand
{
    private bool _running;

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) =>
        !_running && (canExecute?.Invoke(RelayCommand.ConvertParameter<T>(parameter)) ?? true);

    public async void Execute(object? parameter)
    {
        if (_running)
        {
            return;
        }

        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await execute(RelayCommand.ConvertParameter<T>(parameter)!);
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
