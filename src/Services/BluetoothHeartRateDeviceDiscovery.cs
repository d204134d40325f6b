/*
 * Lists the Bluetooth LE devices reported by Windows that offer the standard Heart Rate GATT
 * service, with one entry per device ID, sorted by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using HR_OSC_VRChat.Models;

namespace HR_OSC_VRChat.Services;

public static class BluetoothHeartRateDeviceDiscovery
{
    public static async Task<IReadOnlyList<HeartRateDeviceInfo>> GetAvailableDevicesAsync(
        CancellationToken cancellationToken = default)
    {
        string selector = GattDeviceService.GetDeviceSelectorFromUuid(GattServiceUuids.HeartRate);
        DeviceInformationCollection devices = await DeviceInformation
            .FindAllAsync(selector);

        // FindAllAsync receives no token, so cancellation is checked only after the enumeration
        // finishes.
        cancellationToken.ThrowIfCancellationRequested();

        return devices
            .Select(device => new HeartRateDeviceInfo(device.Id, device.Name))
            .GroupBy(device => device.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(device => device.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }
}
