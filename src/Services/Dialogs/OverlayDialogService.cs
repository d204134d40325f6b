/*
 * Shows one in-app dialog at a time by filling a shared DialogHostViewModel and returning a task
 * that completes with the button chosen. ShowAsync claims the single pending-result slot on the UI
 * thread, sets texts and button actions, and opens the host; each button action calls Resolve,
 * which clears the slot, resets the host and completes the task. Claiming and releasing the slot
 * both happen on the UI thread.
 */
using HR_OSC_VRChat.ViewModels.Dialogs;

namespace HR_OSC_VRChat.Services.Dialogs;

/// <summary>
/// WPF adapter for the application's registered dialog service.
/// </summary>
public sealed class OverlayDialogService : IDialogService
{
    private readonly IUiDispatcher _uiDispatcher;
    private readonly DialogHostViewModel _dialogHost;

    /// <summary>
    /// Non-null exactly while a dialog is open; this is what makes a second ShowAsync fail.
    /// </summary>
    private TaskCompletionSource<DialogResult>? _dialogCompletionSource;

    /// <remarks>
    /// Creates a new <see cref="OverlayDialogService"/>.
    /// </remarks>
    public OverlayDialogService(IUiDispatcher uiDispatcher, DialogHostViewModel dialogHost)
    {
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _dialogHost = dialogHost ?? throw new ArgumentNullException(nameof(dialogHost));
    }

    /// <summary>
    /// Gets a value indicating whether a dialog is currently open.
    /// </summary>
    public bool IsOpen => _dialogCompletionSource != null;

    /// <summary>
    /// Shows the application dialog and resolves when one of its buttons is invoked.
    /// </summary>
    public async Task<DialogResult> ShowAsync(DialogRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        TaskCompletionSource<DialogResult>? completionSource = null;

        await _uiDispatcher.InvokeAsync(() =>
        {
            if (_dialogCompletionSource != null)
            {
                // Thrown inside the dispatched action, this reaches the caller through the awaited
                // InvokeAsync.
                throw new InvalidOperationException("Another dialog is already open.");
            }

            // Asynchronous continuations keep Resolve from running the caller's code inline before
            // it finishes.
            completionSource = new TaskCompletionSource<DialogResult>(TaskCreationOptions.RunContinuationsAsynchronously);
            _dialogCompletionSource = completionSource;

            ConfigureDialog(request);
        });

        ArgumentNullException.ThrowIfNull(completionSource);
        return await completionSource.Task;
    }

    private void ConfigureDialog(DialogRequest request)
    {
        _dialogHost.Title = request.Title;
        _dialogHost.Message = request.Message;
        _dialogHost.Tone = request.Tone;

        _dialogHost.PrimaryButton.Configure(request.PrimaryButton, () => Resolve(DialogResult.Primary));
        _dialogHost.SecondaryButton.Configure(request.SecondaryButton, () => Resolve(DialogResult.Secondary));
        _dialogHost.TertiaryButton.Configure(request.TertiaryButton, () => Resolve(DialogResult.Tertiary));

        ApplyButtonAffordances();
        _dialogHost.IsOpen = true;
    }

    /// <summary>
    /// Default action and first focus go to the first visible button in Primary, Secondary,
    /// Tertiary order, and cancel goes to the last visible one; with only Primary and Secondary
    /// shown, Primary is default and focused and Secondary cancels, and with only Primary shown it
    /// takes all three roles.
    /// </summary>
    private void ApplyButtonAffordances()
    {
        _dialogHost.PrimaryButton.IsDefaultAction = _dialogHost.PrimaryButton.IsVisible;
        _dialogHost.SecondaryButton.IsDefaultAction = !_dialogHost.PrimaryButton.IsVisible && _dialogHost.SecondaryButton.IsVisible;
        _dialogHost.TertiaryButton.IsDefaultAction = !_dialogHost.PrimaryButton.IsVisible && !_dialogHost.SecondaryButton.IsVisible && _dialogHost.TertiaryButton.IsVisible;

        _dialogHost.TertiaryButton.IsCancelAction = _dialogHost.TertiaryButton.IsVisible;
        _dialogHost.SecondaryButton.IsCancelAction = !_dialogHost.TertiaryButton.IsVisible && _dialogHost.SecondaryButton.IsVisible;
        _dialogHost.PrimaryButton.IsCancelAction = !_dialogHost.TertiaryButton.IsVisible && !_dialogHost.SecondaryButton.IsVisible && _dialogHost.PrimaryButton.IsVisible;

        _dialogHost.PrimaryButton.ShouldReceiveFocus = _dialogHost.PrimaryButton.IsVisible;
        _dialogHost.SecondaryButton.ShouldReceiveFocus = !_dialogHost.PrimaryButton.IsVisible && _dialogHost.SecondaryButton.IsVisible;
        _dialogHost.TertiaryButton.ShouldReceiveFocus = !_dialogHost.PrimaryButton.IsVisible && !_dialogHost.SecondaryButton.IsVisible && _dialogHost.TertiaryButton.IsVisible;
    }

    private void Resolve(DialogResult result)
    {
        // A call from another thread is re-posted to the UI thread so the slot is only changed
        // there.
        if (!_uiDispatcher.CheckAccess())
        {
            _ = _uiDispatcher.InvokeAsync(() => Resolve(result));

            return;
        }

        // An invocation after the dialog has closed finds no slot and does nothing, so one dialog
        // cannot complete twice.
        if (_dialogCompletionSource is not TaskCompletionSource<DialogResult> completionSource)
        {
            return;
        }

        // The slot is cleared before the result is set, so a caller that opens another dialog
        // right after awaiting does not hit the already-open error.
        _dialogCompletionSource = null;
        _dialogHost.Reset();
        completionSource.TrySetResult(result);
    }
}
