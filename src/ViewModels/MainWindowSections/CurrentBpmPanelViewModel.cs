/*
 * Presents the live heart-rate readout, sensor and battery status, the recent activity and the
 * reconnect and disconnect commands, all read from the root view model. The base class re-raises
 * the root's notifications for the listed names; nothing here has a setter or validation.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.ViewModels.MainWindowSections;

public sealed class CurrentBpmPanelViewModel : MainWindowSectionViewModelBase
{
    public CurrentBpmPanelViewModel(MainViewModel root)
        : base(
            root,
            forwardedProperties: new[]
            {
                nameof(HeartRateText),
                nameof(NormalizedText),
                nameof(NormalizedPercent),
                nameof(OscFloatScaleText),
                nameof(SensorDataStatusText),
                nameof(LastUpdateText),
                nameof(RuntimeModeText),
                nameof(BatteryLevelText),
                nameof(ActivityLog)
            })
    {
    }

    public string HeartRateText => Root.HeartRateText;

    public string NormalizedText => Root.NormalizedText;

    public double NormalizedPercent => Root.NormalizedPercent;

    public string OscFloatScaleText => Root.OscFloatScaleText;

    public string SensorDataStatusText => Root.SensorDataStatusText;

    public string LastUpdateText => Root.LastUpdateText;

    public string RuntimeModeText => Root.RuntimeModeText;

    public string BatteryLevelText => Root.BatteryLevelText;

    /// <summary>
    /// The root's collection instance is returned as is, so added items reach bindings through the
    /// collection's own events; the forwarded name matters only if the root replaces the instance.
    /// </summary>
    public ObservableCollection<ActivityLogEntry> ActivityLog => Root.ActivityLog;

    public ICommand ReconnectCommand => Root.ReconnectCommand;

    public ICommand DisconnectCommand => Root.DisconnectCommand;
}
