/*
 * Stand-in for the Windows SDK's Windows.Devices.Bluetooth namespace, which Linux lacks, and for
 * the paired sensors Windows would know of. BluetoothCacheMode is the SDK's type.
 * SimulatedHeartRateSensor is not: it is the stand-in's own sensor, which tests pair, unpair and
 * make notify, and which counts its open GATT services. A paired sensor offers a Heart Rate GATT
 * service under its id and, when it has a battery level, a Battery GATT service under its id plus
 * "#Battery"; enumeration and GattDeviceService.FromIdAsync see only the services of sensors
 * paired right now.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;

namespace Windows.Devices.Bluetooth;

/// <summary>
/// Whether a GATT query may be answered from the Windows cache.
/// </summary>
public enum BluetoothCacheMode
{
    Cached,
    Uncached
}

/// <summary>
/// A simulated Bluetooth LE heart rate sensor whose services Windows reports while it is paired.
/// </summary>
public sealed class SimulatedHeartRateSensor
{
    private const string ContainerIdPropertyKey = "System.Devices.ContainerId";
    private const string DeviceAddressPropertyKey = "System.Devices.Aep.DeviceAddress";
    private static readonly object Sync = new();
    private static readonly List<SimulatedHeartRateSensor> PairedSensors = [];

    private readonly string _name;
    private readonly Guid? _containerId;
    private readonly string? _address;
    private readonly GattCharacteristic _heartRateMeasurement;
    private readonly SimulatedGattService[] _services;
    private int _openServiceCount;

    /// <summary>
    /// A null battery level leaves the sensor without a battery service.
    /// </summary>
    public SimulatedHeartRateSensor(string id, string name, Guid? containerId = null, string? address = null, byte? batteryLevel = null)
    {
        _name = name;
        _containerId = containerId;
        _address = address;
        _heartRateMeasurement = new GattCharacteristic(this, GattDeviceService.ConvertShortIdToUuid(0x2A37), []);

        var heartRateService = new SimulatedGattService(this, id, GattServiceUuids.HeartRate, [_heartRateMeasurement]);
        _services = batteryLevel is { } level
            ?
            [
                heartRateService,
                new SimulatedGattService(this, id + "#Battery", GattServiceUuids.Battery,
                    [new GattCharacteristic(this, GattCharacteristicUuids.BatteryLevel, [level])])
            ]
            : [heartRateService];
    }

    internal bool IsPaired
    {
        get
        {
            lock (Sync)
            {
                return PairedSensors.Contains(this);
            }
        }
    }

    /// <summary>
    /// This sensor's GATT services that were opened and not yet disposed; Windows holds a GATT
    /// session to the sensor while any is open.
    /// </summary>
    public int OpenServiceCount => Volatile.Read(ref _openServiceCount);

    internal void ChangeOpenServiceCount(int change)
    {
        Interlocked.Add(ref _openServiceCount, change);
    }

    public void Pair()
    {
        lock (Sync)
        {
            if (!PairedSensors.Contains(this))
            {
                PairedSensors.Add(this);
            }
        }
    }

    public void Unpair()
    {
        lock (Sync)
        {
            PairedSensors.Remove(this);
        }
    }

    /// <summary>
    /// Sends a Heart Rate Measurement value; it reaches listeners only while the sensor is paired
    /// and notifications are enabled.
    /// </summary>
    public void Notify(params byte[] value)
    {
        _heartRateMeasurement.Notify(value.AsBuffer());
    }

    /// <summary>
    /// Services of paired sensors, in pairing order, whose UUID the selector names.
    /// </summary>
    internal static SimulatedGattService[] FindServices(string selector)
    {
        lock (Sync)
        {
            return PairedSensors
                .SelectMany(sensor => sensor._services)
                .Where(service => selector.Contains(service.Uuid.ToString("B"), StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
    }

    internal static SimulatedGattService? FindService(string id)
    {
        lock (Sync)
        {
            return PairedSensors
                .SelectMany(sensor => sensor._services)
                .FirstOrDefault(service => string.Equals(service.Id, id, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Describes one service, with those of the requested properties that this sensor has.
    /// </summary>
    internal DeviceInformation Describe(string serviceId, IEnumerable<string> requestedProperties)
    {
        var properties = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var key in requestedProperties)
        {
            object? value = key switch
            {
                ContainerIdPropertyKey => _containerId,
                DeviceAddressPropertyKey => _address,
                _ => null
            };
            if (value is not null)
            {
                properties[key] = value;
            }
        }

        return new DeviceInformation(serviceId, _name, properties);
    }
}

/// <summary>
/// One GATT service of a simulated sensor, with its characteristics.
/// </summary>
internal sealed record SimulatedGattService(
    SimulatedHeartRateSensor Sensor,
    string Id,
    Guid Uuid,
    GattCharacteristic[] Characteristics);
