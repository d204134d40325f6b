/*
 * Encodes single-argument OSC messages and sends them as UDP datagrams to a port on the loopback
 * address, 9000 until UpdatePort changes it. Each message is the padded address string, a padded
 * type tag string, then four big-endian argument bytes. A lock guards the endpoint, the socket and
 * the disposed flag, while the send itself runs outside it.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HR_OSC_VRChat.Services;

/// <summary>
/// Small OSC client dedicated to this app's VRChat bridge traffic.
/// </summary>
public sealed class OscClient : IDisposable
{
    private readonly object _sync = new();
    private UdpClient _udpClient = new();
    private IPEndPoint _endpoint = new(IPAddress.Loopback, 9000);
    private bool _isDisposed;

    /// <summary>
    /// Updates the OSC destination port while keeping the destination host fixed on the loopback address.
    /// </summary>
    public void UpdatePort(int port)
    {
        lock (_sync)
        {
            ThrowIfDisposed();
            _endpoint = new IPEndPoint(IPAddress.Loopback, port);
        }
    }

    /// <summary>
    /// Sends an OSC integer message.
    /// </summary>
    public Task SendIntAsync(string address, int value)
    {
        // OSC expects big-endian integers, so the value is swapped to network order before
        // BitConverter writes its bytes.
        var argumentBytes = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(value));

        return SendAsync(BuildMessage(address, 'i', argumentBytes));
    }

    /// <summary>
    /// Sends an OSC float message.
    /// </summary>
    public Task SendFloatAsync(string address, float value)
    {
        var argumentBytes = BitConverter.GetBytes(value);

        // BitConverter gives the float in machine order; reversing it on little-endian machines
        // yields the big-endian form OSC expects.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(argumentBytes);
        }

        return SendAsync(BuildMessage(address, 'f', argumentBytes));
    }

    private async Task SendAsync(byte[] payload)
    {
        UdpClient udpClient;
        IPEndPoint endpoint;

        lock (_sync)
        {
            ThrowIfDisposed();
            udpClient = _udpClient;
            endpoint = _endpoint;
        }

        // The socket and endpoint are copied under the lock and used after it, because an await
        // cannot run inside a lock statement.
        await udpClient.SendAsync(payload, endpoint);
    }

    private static byte[] BuildMessage(string address, char typeTag, byte[] argumentBytes)
    {
        using MemoryStream stream = new();

        WriteOscString(stream, address);
        WriteOscString(stream, $",{typeTag}");
        stream.Write(argumentBytes, 0, argumentBytes.Length);

        return stream.ToArray();
    }

    private static void WriteOscString(Stream stream, string value)
    {
        byte[] asciiBytes = Encoding.ASCII.GetBytes(value);
        stream.Write(asciiBytes, 0, asciiBytes.Length);

        stream.WriteByte(0);

        // Padding is computed from the stream length, which works because every earlier write left
        // it a multiple of four; for example "/abcd" is five bytes plus a terminator, padded with
        // two more zeros to eight.
        while (stream.Length % 4 != 0)
        {
            stream.WriteByte(0);
        }
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(OscClient));
        }
    }

    /// <summary>
    /// Disposes the internal UDP client.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            _udpClient.Dispose();
        }
    }
}
