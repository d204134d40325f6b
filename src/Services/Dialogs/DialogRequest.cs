namespace HR_OSC_VRChat.Services.Dialogs;

/// <summary>
/// Describes a modal application dialog independently of the UI implementation.
/// </summary>
public sealed record DialogRequest(string Title, string Message, DialogTone Tone, DialogButton PrimaryButton, DialogButton? SecondaryButton = null, DialogButton? TertiaryButton = null);
