/*
 * Stand-in for the Windows SDK's Windows.Storage.Streams namespace, which Linux lacks: a buffer
 * of bytes and the DataReader that reads them in order.
 */
namespace Windows.Storage.Streams;

/// <summary>
/// A block of bytes handed out by the Windows Runtime.
/// </summary>
public interface IBuffer
{
    uint Length { get; }
}

/// <summary>
/// The stand-in's only IBuffer: a byte array.
/// </summary>
internal sealed class ByteArrayBuffer(byte[] bytes) : IBuffer
{
    internal byte[] Bytes { get; } = bytes;

    public uint Length => (uint)Bytes.Length;
}

/// <summary>
/// Reads the bytes of a buffer from the front; reading past the end throws.
/// </summary>
public sealed class DataReader : IDisposable
{
    private readonly byte[] _bytes;
    private int _position;

    private DataReader(byte[] bytes)
    {
        _bytes = bytes;
    }

    public uint UnconsumedBufferLength => (uint)(_bytes.Length - _position);

    public static DataReader FromBuffer(IBuffer buffer)
    {
        ArgumentNullException.ThrowIfNull(buffer);

        return new DataReader(((ByteArrayBuffer)buffer).Bytes);
    }

    public byte ReadByte()
    {
        var value = new byte[1];
        ReadBytes(value);

        return value[0];
    }

    /// <summary>
    /// Fills the whole array, so it must not be longer than what is left.
    /// </summary>
    public void ReadBytes(byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);

        if (value.Length > UnconsumedBufferLength)
        {
            throw new InvalidOperationException("The buffer holds fewer bytes than requested.");
        }

        Array.Copy(_bytes, _position, value, 0, value.Length);
        _position += value.Length;
    }

    public void Dispose()
    {
    }
}
