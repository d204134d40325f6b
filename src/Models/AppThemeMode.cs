/*
 * Theme choice held in AppSettings.ThemeMode, defaulting to Light.
 */
namespace HR_OSC_VRChat.Models;

public enum AppThemeMode
{
    Light,
    Dark
}
