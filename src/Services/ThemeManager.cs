/*
 * Switches the WPF theme by removing any merged light or dark theme dictionary from the
 * application resources and appending the requested one; it does nothing when no Application is
 * running.
 */
using System.Windows;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Swaps the application-level light/dark theme resource dictionaries.
/// </summary>
public static class ThemeManager
{
    private const string LightThemePath = "Themes/LightTheme.xaml";
    private const string DarkThemePath = "Themes/DarkTheme.xaml";

    /// <summary>
    /// Applies the requested theme to the active WPF application.
    /// </summary>
    public static void ApplyTheme(AppThemeMode themeMode)
    {
        if (Application.Current is not Application app)
        {
            return;
        }

        var mergedDictionaries = app.Resources.MergedDictionaries;

        // Walking backwards lets RemoveAt drop entries without shifting ones not yet checked, and
        // matching by path suffix also removes duplicates.
        for (int i = mergedDictionaries.Count - 1; i >= 0; i--)
        {
            var source = mergedDictionaries[i].Source?.OriginalString;

            if (source is null)
            {
                continue;
            }

            if (source.EndsWith(LightThemePath, StringComparison.OrdinalIgnoreCase) ||
                source.EndsWith(DarkThemePath, StringComparison.OrdinalIgnoreCase))
            {
                mergedDictionaries.RemoveAt(i);
            }
        }

        // Added last so its resources win over earlier merged dictionaries; any mode other than
        // Dark selects the light theme.
        mergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri(
                themeMode == AppThemeMode.Dark ? DarkThemePath : LightThemePath,
                UriKind.Relative)
        });
    }
}
