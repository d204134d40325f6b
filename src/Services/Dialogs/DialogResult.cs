/*
 * Which of three choices a dialog from IDialogService.ShowAsync returned.
 */
namespace HR_OSC_VRChat.Services.Dialogs;

public enum DialogResult
{
    Primary,
    Secondary,
    Tertiary
}
