/*
 * Runs actions on the WPF dispatcher's thread, executing them inline when the caller is already on
 * that thread.
 */
using System.Windows.Threading;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// WPF adapter that marshals dialog setup back to the UI thread.
/// </summary>
/// <remarks>
/// Creates a new <see cref="WpfUiDispatcher"/> using the supplied dispatcher.
/// </remarks>
public sealed class WpfUiDispatcher(Dispatcher dispatcher) : IUiDispatcher
{
    private readonly Dispatcher _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));

    /// <summary>
    /// Determines whether the current thread has WPF access to the owned objects.
    /// </summary>
    /// <returns><see langword="true"/> if the current thread can access the owned objects; otherwise, <see langword="false"/>.</returns>
    public bool CheckAccess() => _dispatcher.CheckAccess();

    /// <summary>
    /// Executes an action on the UI thread.
    /// </summary>
    public Task InvokeAsync(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        // Here the action runs synchronously, so an exception it throws reaches the caller
        // directly instead of through the returned task.
        if (_dispatcher.CheckAccess())
        {
            action();

            return Task.CompletedTask;
        }

        // From any other thread the action is queued, and the returned task completes once the
        // dispatcher has run it.
        return _dispatcher.InvokeAsync(action).Task;
    }
}
