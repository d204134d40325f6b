/*
 * Stand-in for the Windows SDK's Windows.Devices.Enumeration namespace, which Linux lacks. Device
 * enumeration finds the GATT services of the simulated sensors that are paired right now (see
 * SimulatedHeartRateSensor), one entry per service whose UUID the selector names.
 */
using System.Collections.ObjectModel;
using Windows.Devices.Bluetooth;

namespace Windows.Devices.Enumeration;

/// <summary>
/// One enumerated device interface: here, one GATT service of a paired sensor.
/// </summary>
public sealed class DeviceInformation
{
    internal DeviceInformation(string id, string name, IReadOnlyDictionary<string, object> properties)
    {
        Id = id;
        Name = name;
        Properties = properties;
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>
    /// Holds only the requested property keys that the sensor has a value for.
    /// </summary>
    public IReadOnlyDictionary<string, object> Properties { get; }

    public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter)
    {
        return FindAllAsync(aqsFilter, []);
    }

    public static Task<DeviceInformationCollection> FindAllAsync(string aqsFilter, IEnumerable<string> additionalProperties)
    {
        ArgumentNullException.ThrowIfNull(aqsFilter);
        ArgumentNullException.ThrowIfNull(additionalProperties);

        var requestedProperties = additionalProperties.ToArray();
        var devices = SimulatedHeartRateSensor.FindServices(aqsFilter)
            .Select(service => service.Sensor.Describe(service.Id, requestedProperties))
            .ToList();

        return Task.FromResult(new DeviceInformationCollection(devices));
    }
}

/// <summary>
/// The read-only result list of an enumeration.
/// </summary>
public sealed class DeviceInformationCollection(IList<DeviceInformation> devices)
    : ReadOnlyCollection<DeviceInformation>(devices)
{
}
