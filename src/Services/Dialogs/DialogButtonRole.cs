/*
 * Button role that DialogButtonRoleToStyleConverter maps to a style resource key.
 */
namespace HR_OSC_VRChat.Services.Dialogs;

public enum DialogButtonRole
{
    Primary,
    Secondary,
    Danger
}
