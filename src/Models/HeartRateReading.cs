/*
 * Immutable snapshot of one reading, with IsError and Error marking a failed one.
 */
namespace HR_OSC_VRChat.Models;

public readonly record struct HeartRateReading(
    HeartRateFlags Flags,
    ContactSensorStatus Status,
    int BeatsPerMinute,
    int? EnergyExpended,
    int[] RRIntervals,
    bool IsError = false,
    string? Error = null
);
