/*
 * Dialog tone, which DialogToneToBrushConverter converts for display.
 */
namespace HR_OSC_VRChat.Services.Dialogs;

public enum DialogTone
{
    Accent,
    Attention
}
