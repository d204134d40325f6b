/*
 * Makes every window close wait for confirmation from the view model. The first Closing is always
 * canceled and starts an async confirmation. Once the user confirms, a flag is set and the window
 * closes again. That second Closing runs FinalizeClose, which saves the size and disposes the view
 * model.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using HR_OSC_VRChat.ViewModels;

namespace HR_OSC_VRChat.Infrastructure;

public sealed class WindowLifecycleController
{
    private readonly Window _window;
    private readonly MainViewModel _viewModel;
    private bool _isCloseConfirmed;
    private bool _isCloseFlowActive;

    public WindowLifecycleController(Window window, MainViewModel viewModel)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));

        _window.Closing += WindowClosing;
    }

    private void WindowClosing(object? sender, CancelEventArgs e)
    {
        if (_isCloseConfirmed)
        {
            FinalizeClose();
            return;
        }

        e.Cancel = true;

        // Close requests that arrive while a confirmation or another dialog is open are dropped,
        // so only one prompt shows.
        if (_isCloseFlowActive || _viewModel.DialogHost.IsOpen)
            return;

        _ = ConfirmAndCloseAsync();
    }

    private async Task ConfirmAndCloseAsync()
    {
        _isCloseFlowActive = true;

        try
        {
            if (!await _viewModel.ConfirmCloseAsync())
                return;

            _isCloseConfirmed = true;
            // Close is queued on the dispatcher and raises Closing again, which now finds
            // _isCloseConfirmed set.
            await _window.Dispatcher.InvokeAsync(_window.Close);
        }
        catch (Exception exception)
        {
            // The flag is reset so that a failure can never leave the next close unconfirmed.
            _isCloseConfirmed = false;
            _viewModel.LogException("Window close confirmation failed", exception);
            _viewModel.LogActivityMessage($"Close canceled because an unexpected error occurred: {exception.Message}");
        }
        finally
        {
            _isCloseFlowActive = false;
        }
    }

    private void FinalizeClose()
    {
        _window.Closing -= WindowClosing;

        // Size is saved only in the Normal state, so maximized or minimized sizes are not stored.
        if (_window.WindowState == WindowState.Normal)
        {
            _viewModel.SaveWindowBounds(_window.Width, _window.Height);
        }

        _viewModel.Dispose();
    }
}
