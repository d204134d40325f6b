/*
 * Stand-in for the Windows SDK's Windows.Devices.Bluetooth.GenericAttributeProfile namespace,
 * which Linux lacks. GATT services and characteristics here belong to the simulated sensors of
 * SimulatedHeartRateSensor; once a sensor is unpaired its services can no longer be opened and
 * its characteristics answer Unreachable.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth.GenericAttributeProfile;

public enum GattCommunicationStatus
{
    Success,
    Unreachable
}

public enum GattClientCharacteristicConfigurationDescriptorValue
{
    None,
    Notify
}

/// <summary>
/// UUIDs of the standard GATT services that the app asks for.
/// </summary>
public static class GattServiceUuids
{
    public static Guid HeartRate { get; } = GattDeviceService.ConvertShortIdToUuid(0x180D);

    public static Guid Battery { get; } = GattDeviceService.ConvertShortIdToUuid(0x180F);
}

/// <summary>
/// UUIDs of the standard GATT characteristics that the app asks for.
/// </summary>
public static class GattCharacteristicUuids
{
    public static Guid BatteryLevel { get; } = GattDeviceService.ConvertShortIdToUuid(0x2A19);
}

/// <summary>
/// An opened GATT service of a paired sensor.
/// </summary>
public sealed class GattDeviceService : IDisposable
{
    private readonly SimulatedGattService _service;
    private int _isDisposed;

    private GattDeviceService(SimulatedGattService service)
    {
        _service = service;
        _service.Sensor.ChangeOpenServiceCount(1);
    }

    /// <summary>
    /// A selector that names the service UUID, which DeviceInformation.FindAllAsync matches.
    /// </summary>
    public static string GetDeviceSelectorFromUuid(Guid serviceUuid)
    {
        return $"System.DeviceInterface.Bluetooth.ServiceGuid:=\"{serviceUuid:B}\"";
    }

    /// <summary>
    /// Expands a 16-bit Bluetooth id over the Bluetooth base UUID.
    /// </summary>
    public static Guid ConvertShortIdToUuid(ushort shortId)
    {
        return new Guid(shortId, 0x0000, 0x1000, 0x80, 0x00, 0x00, 0x80, 0x5F, 0x9B, 0x34, 0xFB);
    }

    /// <summary>
    /// Null when no paired sensor offers a service with that id.
    /// </summary>
    public static Task<GattDeviceService?> FromIdAsync(string deviceId)
    {
        return Task.FromResult(SimulatedHeartRateSensor.FindService(deviceId) is { } service
            ? new GattDeviceService(service)
            : null);
    }

    public Task<GattCharacteristicsResult> GetCharacteristicsForUuidAsync(Guid characteristicUuid, BluetoothCacheMode cacheMode)
    {
        if (!_service.Sensor.IsPaired)
        {
            return Task.FromResult(new GattCharacteristicsResult(GattCommunicationStatus.Unreachable, []));
        }

        return Task.FromResult(new GattCharacteristicsResult(
            GattCommunicationStatus.Success,
            _service.Characteristics.Where(characteristic => characteristic.Uuid == characteristicUuid).ToArray()));
    }

    /// <summary>
    /// Closes the service; only the first call counts.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
        {
            _service.Sensor.ChangeOpenServiceCount(-1);
        }
    }
}

public sealed class GattCharacteristicsResult
{
    internal GattCharacteristicsResult(GattCommunicationStatus status, IReadOnlyList<GattCharacteristic> characteristics)
    {
        Status = status;
        Characteristics = characteristics;
    }

    public GattCommunicationStatus Status { get; }

    /// <summary>
    /// Always null: the simulated sensors raise no GATT protocol errors.
    /// </summary>
    public byte? ProtocolError => null;

    public IReadOnlyList<GattCharacteristic> Characteristics { get; }
}

/// <summary>
/// A characteristic that holds a value to read and raises ValueChanged for each notification the
/// sensor sends while notifications are enabled.
/// </summary>
public sealed class GattCharacteristic
{
    private readonly SimulatedHeartRateSensor _sensor;
    private readonly byte[] _value;
    private bool _isNotifying;

    internal GattCharacteristic(SimulatedHeartRateSensor sensor, Guid uuid, byte[] value)
    {
        _sensor = sensor;
        Uuid = uuid;
        _value = value;
    }

    public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs>? ValueChanged;

    public Guid Uuid { get; }

    public Task<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(
        GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
    {
        if (!_sensor.IsPaired)
        {
            return Task.FromResult(GattCommunicationStatus.Unreachable);
        }

        _isNotifying = clientCharacteristicConfigurationDescriptorValue == GattClientCharacteristicConfigurationDescriptorValue.Notify;
        return Task.FromResult(GattCommunicationStatus.Success);
    }

    public Task<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
    {
        return Task.FromResult(_sensor.IsPaired
            ? new GattReadResult(GattCommunicationStatus.Success, _value.AsBuffer())
            : new GattReadResult(GattCommunicationStatus.Unreachable, null));
    }

    internal void Notify(IBuffer value)
    {
        if (_isNotifying && _sensor.IsPaired)
        {
            ValueChanged?.Invoke(this, new GattValueChangedEventArgs(value));
        }
    }
}

public sealed class GattReadResult
{
    internal GattReadResult(GattCommunicationStatus status, IBuffer? value)
    {
        Status = status;
        // Typed as never null, as in the Windows SDK, though a failed read leaves it null there too.
        Value = value!;
    }

    public GattCommunicationStatus Status { get; }

    /// <summary>
    /// Always null: the simulated sensors raise no GATT protocol errors.
    /// </summary>
    public byte? ProtocolError => null;

    public IBuffer Value { get; }
}

public sealed class GattValueChangedEventArgs
{
    internal GattValueChangedEventArgs(IBuffer characteristicValue)
    {
        CharacteristicValue = characteristicValue;
    }

    public IBuffer CharacteristicValue { get; }
}
