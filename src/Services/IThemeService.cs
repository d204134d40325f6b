/*
 * Contract for switching the application to an AppThemeMode theme.
 */
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

public interface IThemeService
{
    void ApplyTheme(AppThemeMode themeMode);
}
