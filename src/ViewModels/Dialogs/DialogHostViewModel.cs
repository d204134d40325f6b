/*
 * Holds the state of the single modal dialog shown at a time: title, message, tone and three
 * reusable button slots that are reconfigured rather than replaced.
 */
using Services = HR_OSC_VRChat.Services;

namespace HR_OSC_VRChat.ViewModels.Dialogs;

/// <summary>
/// Stores the currently visible modal dialog state and exposes three button slots.
/// </summary>
public sealed class DialogHostViewModel : ObservableObject
{
    private bool _isOpen;
    private string _title = string.Empty;
    private string _message = string.Empty;
    private Services.Dialogs.DialogTone _tone;

    /// <summary>
    /// The slots are created once and kept for the host's lifetime, so bindings to them never need
    /// rebinding; only their contents change.
    /// </summary>
    public DialogHostViewModel()
    {
        PrimaryButton = new DialogButtonViewModel();
        SecondaryButton = new DialogButtonViewModel();
        TertiaryButton = new DialogButtonViewModel();
    }

    public bool IsOpen
    {
        get => _isOpen;
        internal set => SetProperty(ref _isOpen, value);
    }

    public string Title
    {
        get => _title;
        internal set => SetProperty(ref _title, value);
    }

    public string Message
    {
        get => _message;
        internal set => SetProperty(ref _message, value);
    }

    public Services.Dialogs.DialogTone Tone
    {
        get => _tone;
        internal set => SetProperty(ref _tone, value);
    }

    public DialogButtonViewModel PrimaryButton { get; }

    public DialogButtonViewModel SecondaryButton { get; }

    public DialogButtonViewModel TertiaryButton { get; }

    /// <summary>
    /// Returns to the closed state: clears the text, restores the Accent tone and hides all three
    /// slots with their callbacks removed.
    /// </summary>
    internal void Reset()
    {
        IsOpen = false;
        Title = string.Empty;
        Message = string.Empty;
        Tone = Services.Dialogs.DialogTone.Accent;
        PrimaryButton.Configure(null, null);
        SecondaryButton.Configure(null, null);
        TertiaryButton.Configure(null, null);
    }
}
