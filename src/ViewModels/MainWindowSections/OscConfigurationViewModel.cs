/*
 * Presents the Bluetooth device choice, the OSC port, the two OSC addresses and the test-mode
 * switch, writing every change through to the root view model. Change notifications are forwarded
 * for all eight listed names, but validation errors only for the port and the two addresses.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.ViewModels.MainWindowSections;

public sealed class OscConfigurationViewModel : MainWindowSectionViewModelBase
{
    public OscConfigurationViewModel(MainViewModel root)
        : base(
            root,
            forwardedProperties: new[]
            {
                nameof(AvailableDevices),
                nameof(SelectedDevice),
                nameof(AvailableDevicesStatus),
                nameof(IsBluetoothDeviceSelectionEnabled),
                nameof(VrChatPort),
                nameof(HrIntAddress),
                nameof(HrFloatAddress),
                nameof(UseTestMode)
            },
            forwardedErrorProperties: new[]
            {
                nameof(VrChatPort),
                nameof(HrIntAddress),
                nameof(HrFloatAddress)
            })
    {
    }

    /// <summary>
    /// The root's collection is shared as is, so device list updates arrive through its own
    /// collection events.
    /// </summary>
    public ObservableCollection<HeartRateDeviceInfo> AvailableDevices => Root.AvailableDevices;

    /// <summary>
    /// Setting it hands the choice to the root; the value read back afterwards is whatever the root
    /// then reports.
    /// </summary>
    public HeartRateDeviceInfo? SelectedDevice
    {
        get => Root.SelectedDevice;
        set => Root.SelectedDevice = value;
    }

    public string AvailableDevicesStatus => Root.AvailableDevicesStatus;

    public bool IsBluetoothDeviceSelectionEnabled => Root.IsBluetoothDeviceSelectionEnabled;

    public int VrChatPort
    {
        get => Root.VrChatPort;
        set => Root.VrChatPort = value;
    }

    public string HrIntAddress
    {
        get => Root.HrIntAddress;
        set => Root.HrIntAddress = value;
    }

    public string HrFloatAddress
    {
        get => Root.HrFloatAddress;
        set => Root.HrFloatAddress = value;
    }

    public bool UseTestMode
    {
        get => Root.UseTestMode;
        set => Root.UseTestMode = value;
    }

    public ICommand RefreshDevicesCommand => Root.RefreshDevicesCommand;
}
