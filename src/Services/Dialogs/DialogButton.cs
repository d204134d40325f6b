namespace HR_OSC_VRChat.Services.Dialogs;

/// <summary>
/// Declarative button configuration for a dialog request.
/// </summary>
public sealed record DialogButton(string Text, DialogButtonRole Role);
