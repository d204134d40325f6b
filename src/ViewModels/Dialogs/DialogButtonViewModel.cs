/*
 * Models one dialog button slot whose text, role and visibility are set by Configure and whose
 * command runs the callback stored with it. The command may execute only while the slot is visible
 * and holds a callback.
 */
using System;
using System.Windows.Input;
using HR_OSC_VRChat.Infrastructure;
using Services = HR_OSC_VRChat.Services;

namespace HR_OSC_VRChat.ViewModels.Dialogs;

public sealed class DialogButtonViewModel : ObservableObject
{
    private readonly RelayCommand _command;
    private Action? _execute;
    private string _text = string.Empty;
    private Services.Dialogs.DialogButtonRole _role;
    private bool _isVisible;
    private bool _isDefaultAction;
    private bool _isCancelAction;
    private bool _shouldReceiveFocus;

    public DialogButtonViewModel()
    {
        _command = new RelayCommand(Execute, CanExecute);
    }

    public string Text
    {
        get => _text;
        private set => SetProperty(ref _text, value);
    }

    public Services.Dialogs.DialogButtonRole Role
    {
        get => _role;
        private set => SetProperty(ref _role, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        private set
        {
            // Only a real visibility change asks bindings to re-query CanExecute, since CanExecute
            // depends on it.
            if (!SetProperty(ref _isVisible, value))
            {
                return;
            }

            _command.NotifyCanExecuteChanged();
        }
    }

    public bool IsDefaultAction
    {
        get => _isDefaultAction;
        internal set => SetProperty(ref _isDefaultAction, value);
    }

    public bool IsCancelAction
    {
        get => _isCancelAction;
        internal set => SetProperty(ref _isCancelAction, value);
    }

    public bool ShouldReceiveFocus
    {
        get => _shouldReceiveFocus;
        internal set => SetProperty(ref _shouldReceiveFocus, value);
    }

    public ICommand Command => _command;

    /// <summary>
    /// Applies a dialog button definition and its execution callback to this slot.
    /// Passing <see langword="null"/> hides the slot entirely.
    /// </summary>
    internal void Configure(Services.Dialogs.DialogButton? button, Action? execute)
    {
        _execute = execute;
        // The default, cancel and focus flags are cleared on every Configure, so a caller must set
        // them after configuring, not before.
        IsDefaultAction = false;
        IsCancelAction = false;
        ShouldReceiveFocus = false;

        if (button is null)
        {
            // A hidden slot gets empty text and the Primary role as neutral values, so text from
            // an earlier dialog cannot linger.
            Text = string.Empty;
            Role = Services.Dialogs.DialogButtonRole.Primary;
            IsVisible = false;
            return;
        }

        Text = button.Text;
        Role = button.Role;
        IsVisible = true;
    }

    private bool CanExecute() => IsVisible && _execute is not null;

    /// <summary>
    /// With no stored callback, executing does nothing.
    /// </summary>
    private void Execute() => _execute?.Invoke();
}
