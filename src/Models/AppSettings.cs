/*
 * Holds the app's persisted preferences as plain mutable properties, where each initializer is the
 * default that a fresh instance carries. CreateDefault adds nothing beyond those initializers.
 * Values never chosen by the user, such as the Bluetooth device id and name, start as null.
 */
namespace HR_OSC_VRChat.Models;

public sealed class AppSettings
{
    public static AppSettings CreateDefault()
    {
        return new AppSettings();
    }

    public int VrChatPort { get; set; } = 9000;
    public string HrIntAddress { get; set; } = "HR";
    public string HrFloatAddress { get; set; } = "HRPercent";
    public int HeartRateRangeMin { get; set; } = 80;
    public int HeartRateRangeMax { get; set; } = 160;
    public bool EnableAutomaticRecovery { get; set; } = true;
    public int AutomaticRecoveryErrorThreshold { get; set; } = 5;
    public int AutomaticRecoveryWindowMinutes { get; set; } = 3;
    public int AutomaticRecoveryCooldownMinutes { get; set; } = 3;
    public int AutomaticRecoveryReconnectDelaySeconds { get; set; } = 2;
    public double WindowWidth { get; set; } = 980;
    public double WindowHeight { get; set; } = 720;
    public AppThemeMode ThemeMode { get; set; } = AppThemeMode.Light;
    public string? SelectedBluetoothDeviceId { get; set; }
    public string? SelectedBluetoothDeviceName { get; set; }
    /// <summary>
    /// These two flags default to false, so verbose diagnostics and test mode start off.
    /// </summary>
    public bool EnableVerboseBluetoothDiagnostics { get; set; }
    public bool UseTestMode { get; set; }
}
