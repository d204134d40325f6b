/*
 * Pairs a device id with a trimmed name and replaces a blank name with a fixed label.
 */
namespace HR_OSC_VRChat.Models;

public sealed class HeartRateDeviceInfo
{
    public HeartRateDeviceInfo(string id, string name)
    {
        Id = id;
        Name = string.IsNullOrWhiteSpace(name)
            ? "Unnamed heart rate device"
            : name.Trim();
    }

    public string Id { get; }
    public string Name { get; }

    public string DisplayName
    {
        get
        {
            // An Id longer than 12 characters keeps only its last 12, so "ABCDEFGHIJKLMNOPQRST"
            // gives "IJKLMNOPQRST".
            string idSuffix = Id.Length <= 12 ? Id : Id[^12..];
            return $"{Name} [{idSuffix}]";
        }
    }

    public override string ToString()
    {
        return DisplayName;
    }
}
