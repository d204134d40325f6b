/*
 * Stand-in for the Windows SDK's System.Runtime.InteropServices.WindowsRuntime namespace, which
 * Linux lacks: only AsBuffer, which the simulated sensors use to hand their bytes out as an IBuffer.
 */
using Windows.Storage.Streams;

namespace System.Runtime.InteropServices.WindowsRuntime;

/// <summary>
/// Converts managed byte arrays to Windows Runtime buffers.
/// </summary>
public static class WindowsRuntimeBufferExtensions
{
    /// <summary>
    /// Wraps a copy of the array, so later changes to the array do not reach the buffer.
    /// </summary>
    public static IBuffer AsBuffer(this byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);

        return new ByteArrayBuffer((byte[])source.Clone());
    }
}
