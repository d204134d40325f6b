/*
 * Receives categorized diagnostic text and exceptions with context, and reports whether verbose
 * Bluetooth output is on.
 */
using System;

namespace HR_OSC_VRChat.Services;

public interface IRuntimeDiagnosticsSink
{
    bool IsVerboseBluetoothDiagnosticsEnabled { get; }
    void WriteDiagnostic(string category, string message);
    void WriteException(string context, Exception exception);
}
