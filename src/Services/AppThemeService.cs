/*
 * Implements IThemeService by handing the chosen mode to the static ThemeManager.
 */
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

public sealed class AppThemeService : IThemeService
{
    public void ApplyTheme(AppThemeMode themeMode)
    {
        ThemeManager.ApplyTheme(themeMode);
    }
}
