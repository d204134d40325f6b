/*
 * Reads and writes the app settings as indented JSON in a fixed file under the user's local
 * application data folder, with enums stored by name. Load is forgiving: a missing file is created
 * from defaults, and an unreadable or invalid file yields defaults without being overwritten.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Persists <see cref="AppSettings"/> to a per-user settings file.
/// </summary>
public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters =
        {
            new JsonStringEnumConverter()
        }
    };

    /// <summary>
    /// Full path to the settings directory.
    /// </summary>
    public string SettingsDirectory { get; }

    /// <summary>
    /// Full path to the settings file.
    /// </summary>
    public string SettingsPath { get; }

    /// <summary>
    /// Creates a store rooted in the current user's local application data folder.
    /// </summary>
    public SettingsStore()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        SettingsDirectory = Path.Combine(localAppData, "HR-OSC-VRChat");
        SettingsPath = Path.Combine(SettingsDirectory, "settings.json");
    }

    /// <summary>
    /// Loads settings, creating a defaults-only file if none exists yet.
    /// </summary>
    public AppSettings Load()
    {
        // Creating the folder is harmless when it already exists and lets the first-run Save below
        // succeed.
        Directory.CreateDirectory(SettingsDirectory);

        if (!File.Exists(SettingsPath))
        {
            AppSettings defaults = AppSettings.CreateDefault();
            Save(defaults);

            return defaults;
        }

        try
        {
            string json = File.ReadAllText(SettingsPath);

            // A file holding the JSON literal null deserializes to null, which also falls back to
            // defaults.
            return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions) ?? AppSettings.CreateDefault();
        }
        catch
        {
            // Any read or parse failure is swallowed here; the broken file stays on disk until the
            // next Save replaces it.
            return AppSettings.CreateDefault();
        }
    }

    /// <summary>
    /// Saves settings to disk synchronously.
    /// </summary>
    public void Save(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);

        string json = JsonSerializer.Serialize(settings, JsonOptions);

        // The whole file is replaced on each save; SaveAsync does the same without blocking the
        // caller.
        File.WriteAllText(SettingsPath, json);
    }

    /// <summary>
    /// Saves settings to disk asynchronously.
    /// </summary>
    public async Task SaveAsync(AppSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);

        string json = JsonSerializer.Serialize(settings, JsonOptions);

        await File.WriteAllTextAsync(SettingsPath, json);
    }
}
