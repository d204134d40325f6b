/*
 * The rules the jobs rest on: Heart Rate Measurement parsing, the bytes of an OSC message, and
 * AsyncCommand's single run and exception handling.
 */
using System.Net;
using System.Net.Sockets;
using HR_OSC_VRChat.Infrastructure;
using HR_OSC_VRChat.Services;
using Xunit;

namespace HR_OSC_VRChat.Tests;

public sealed class RuleTests
{
    /// <summary>
    /// The flags byte drives the parse: bit 0 picks a 16-bit rate, bits 1 and 2 the contact status,
    /// bit 3 adds energy and bit 4 RR intervals, all little-endian. For 10 50 00 04 01 02 FF the
    /// rate is 80, the RR pairs give 1024 and 513, and the odd trailing byte is ignored. 08 50 10
    /// announces two energy bytes but holds one, so it gives null.
    /// </summary>
    [Theory]
    [InlineData("07 2C 01", "Contact 300 energy= rr=")]
    [InlineData("0C 50 10 00", "NoContact 80 energy=16 rr=")]
    [InlineData("10 50 00 04 01 02 FF", "NotSupported 80 energy= rr=1024,513")]
    [InlineData("19 50 00 10 00 00 04", "NotSupported 80 energy=16 rr=1024")]
    [InlineData("01 50", null)]
    [InlineData("08 50 10", null)]
    [InlineData("", null)]
    public void HeartRateMeasurementIsParsedAndACutShortOneGivesNull(string hex, string? expected)
    {
        var reading = BluetoothHeartRateService.ReadBuffer(Convert.FromHexString(hex.Replace(" ", "")));

        Assert.Equal(expected, reading is { } value
            ? $"{value.Status} {value.BeatsPerMinute} energy={value.EnergyExpended} rr={string.Join(",", value.RRIntervals)}"
            : null);
    }

    [Fact]
    public async Task OscMessagesPadAddressAndTypeTagToFourBytesWithBigEndianArguments()
    {
        using var receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var client = new OscClient();
        client.UpdatePort(((IPEndPoint)receiver.Client.LocalEndPoint!).Port);

        await client.SendIntAsync("/abcd", 258);
        await client.SendFloatAsync("/ab", 0.5f);

        // /abcd plus its terminator is six bytes, padded to eight; /ab plus its terminator is
        // exactly four. 258 is 0x0102, written big-endian in four bytes.
        Assert.Equal("2F61626364000000" + "2C690000" + "00000102", Convert.ToHexString((await receiver.ReceiveAsync()).Buffer));
        Assert.Equal("2F616200" + "2C660000" + "3F000000", Convert.ToHexString((await receiver.ReceiveAsync()).Buffer));
    }

    [Fact]
    public void AsyncCommandRunsOnceAtATimeAndHandsExceptionsToItsHandler()
    {
        var release = new TaskCompletionSource();
        var runs = 0;
        var command = new AsyncCommand(() =>
        {
            runs++;
            return release.Task;
        });

        command.Execute(null);
        Assert.False(command.CanExecute(null));
        // This call is ignored because the first run has not finished, so runs stays at 1.
        command.Execute(null);
        release.SetResult();
        Assert.Equal(1, runs);
        // This is checked without waiting, so the busy state clears as soon as the run's task
        // completes.
        Assert.True(command.CanExecute(null));

        Exception? handled = null;
        var failing = new AsyncCommand(
            () => throw new InvalidOperationException("boom"),
            onExceptionAsync: exception =>
            {
                handled = exception;
                return Task.CompletedTask;
            });
        // The delegate throws before returning a task, and the handler has the exception by the
        // time Execute returns.
        failing.Execute(null);
        Assert.Equal("boom", handled?.Message);
    }
}
