/*
 * Exposes the appearance, heart-rate range and automatic-recovery settings of the main view model
 * to one window section. Every getter reads from the root and every setter writes straight to it,
 * so the root holds all state and validation. The base class re-raises the root's change and error
 * notifications for the names listed in the constructor. Error forwarding covers only the six
 * numeric fields, so only those report validation errors through this section.
 */
using System.Collections.Generic;
using System.Windows.Input;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.ViewModels.MainWindowSections;

public sealed class AppearanceRecoveryViewModel : MainWindowSectionViewModelBase
{
    public AppearanceRecoveryViewModel(MainViewModel root)
        : base(
            root,
            forwardedProperties: new[]
            {
                nameof(AvailableThemes),
                nameof(SelectedTheme),
                nameof(HeartRateRangeMin),
                nameof(HeartRateRangeMax),
                nameof(OscFloatScaleText),
                nameof(EnableAutomaticRecovery),
                nameof(IsAutomaticRecoveryConfigurationEnabled),
                nameof(AutomaticRecoveryErrorThreshold),
                nameof(AutomaticRecoveryWindowMinutes),
                nameof(AutomaticRecoveryCooldownMinutes),
                nameof(AutomaticRecoveryReconnectDelaySeconds),
                nameof(EnableVerboseBluetoothDiagnostics),
                nameof(SettingsPath)
            },
            forwardedErrorProperties: new[]
            {
                nameof(HeartRateRangeMin),
                nameof(HeartRateRangeMax),
                nameof(AutomaticRecoveryErrorThreshold),
                nameof(AutomaticRecoveryWindowMinutes),
                nameof(AutomaticRecoveryCooldownMinutes),
                nameof(AutomaticRecoveryReconnectDelaySeconds)
            })
    {
    }

    public IReadOnlyList<AppThemeMode> AvailableThemes => Root.AvailableThemes;

    public AppThemeMode SelectedTheme
    {
        get => Root.SelectedTheme;
        set => Root.SelectedTheme = value;
    }

    public int HeartRateRangeMin
    {
        get => Root.HeartRateRangeMin;
        set => Root.HeartRateRangeMin = value;
    }

    public int HeartRateRangeMax
    {
        get => Root.HeartRateRangeMax;
        set => Root.HeartRateRangeMax = value;
    }

    /// <summary>
    /// A read-only value computed by the root; it refreshes here only because its name is in the
    /// forwarded list.
    /// </summary>
    public string OscFloatScaleText => Root.OscFloatScaleText;

    public bool EnableAutomaticRecovery
    {
        get => Root.EnableAutomaticRecovery;
        set => Root.EnableAutomaticRecovery = value;
    }

    /// <summary>
    /// Read-only on this section; it changes only when the root raises a notification for this
    /// name.
    /// </summary>
    public bool IsAutomaticRecoveryConfigurationEnabled => Root.IsAutomaticRecoveryConfigurationEnabled;

    public int AutomaticRecoveryErrorThreshold
    {
        get => Root.AutomaticRecoveryErrorThreshold;
        set => Root.AutomaticRecoveryErrorThreshold = value;
    }

    public int AutomaticRecoveryWindowMinutes
    {
        get => Root.AutomaticRecoveryWindowMinutes;
        set => Root.AutomaticRecoveryWindowMinutes = value;
    }

    public int AutomaticRecoveryCooldownMinutes
    {
        get => Root.AutomaticRecoveryCooldownMinutes;
        set => Root.AutomaticRecoveryCooldownMinutes = value;
    }

    public int AutomaticRecoveryReconnectDelaySeconds
    {
        get => Root.AutomaticRecoveryReconnectDelaySeconds;
        set => Root.AutomaticRecoveryReconnectDelaySeconds = value;
    }

    public bool EnableVerboseBluetoothDiagnostics
    {
        get => Root.EnableVerboseBluetoothDiagnostics;
        set => Root.EnableVerboseBluetoothDiagnostics = value;
    }

    public string SettingsPath => Root.SettingsPath;

    /// <summary>
    /// Commands are not in the forwarded list, so bindings read them once; the root must keep
    /// returning the same instances.
    /// </summary>
    public ICommand SaveSettingsCommand => Root.SaveSettingsCommand;

    public ICommand OpenSettingsFolderCommand => Root.OpenSettingsFolderCommand;
}
