namespace HR_OSC_VRChat.Models;

/// <summary>
/// User-visible application activity that should appear in the bounded activity feed.
/// </summary>
public sealed record ActivityLogEntry(DateTime Timestamp, string Message);
