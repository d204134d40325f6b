/*
 * Wraps an async delegate as an ICommand that refuses to run again while a run is in progress.
 * While the delegate runs, CanExecute is false, and CanExecuteChanged fires on entry and on exit
 * so bound controls disable and re-enable. Execute is the fire-and-forget entry point for bindings
 * and hands exceptions to the optional handler. ExecuteAsync can be awaited and lets exceptions
 * propagate.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace HR_OSC_VRChat.Infrastructure;

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _executeAsync;
    private readonly Func<bool>? _canExecute;
    private readonly Func<Exception, Task>? _onExceptionAsync;
    private bool _isExecuting;

    public AsyncCommand(
        Func<Task> executeAsync,
        Func<bool>? canExecute = null,
        Func<Exception, Task>? onExceptionAsync = null)
    {
        _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
        _canExecute = canExecute;
        _onExceptionAsync = onExceptionAsync;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        try
        {
            await ExecuteAsync();
        }
        catch (Exception exception)
        {
            // Handler failures are swallowed inside HandleExecuteExceptionAsync, because an
            // exception escaping this async void method would reach the dispatcher.
            await HandleExecuteExceptionAsync(exception);
        }
    }

    public async Task ExecuteAsync()
    {
        if (!CanExecute(null))
            return;

        _isExecuting = true;
        NotifyCanExecuteChanged();

        try
        {
            await _executeAsync();
        }
        finally
        {
            // Cleared in finally, so a throwing delegate still re-enables the command.
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task HandleExecuteExceptionAsync(Exception exception)
    {
        try
        {
            if (_onExceptionAsync is not null)
                await _onExceptionAsync(exception);
        }
        catch (Exception)
        {
            // Command execution must stay isolated from the message pump.
        }
    }
}
