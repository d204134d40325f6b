/*
 * The two streaming jobs end to end: readings from the test generator or a paired sensor go out as
 * the two OSC messages and show in the view model.
 */
using Xunit;

namespace HR_OSC_VRChat.Tests;

public sealed class StreamingTests
{
    [Fact]
    public async Task TestModeSendsTheGeneratorReadingsAndShowsThem()
    {
        using var app = new AppHarness();
        var viewModel = app.Start("--test");

        await viewModel.InitializeAsync();

        // 72 is under the default 80-160 range, so its float is 0.
        Assert.Equal("/avatar/parameters/HR int 72", await app.ReceiveOscAsync());
        Assert.Equal("/avatar/parameters/HRPercent float 0", await app.ReceiveOscAsync());
        Assert.Equal("/avatar/parameters/HR int 77", await app.ReceiveOscAsync());
        await AppHarness.WaitUntil(() => viewModel.HeartRateText == "77");
        Assert.Equal("Streaming", viewModel.ConnectionState);
    }

    [Fact]
    public async Task BluetoothSensorNotificationsAreSentAndShown()
    {
        using var app = new AppHarness();
        var sensor = app.Pair("hr-strap", "Chest Strap");
        var viewModel = app.Start();

        await viewModel.InitializeAsync();
        Assert.Equal("hr-strap", Assert.Single(viewModel.AvailableDevices).Id);
        Assert.Equal("hr-strap", viewModel.SelectedDevice?.Id);

        sensor.Notify(0x06, 0x78);
        Assert.Equal("/avatar/parameters/HR int 120", await app.ReceiveOscAsync());
        Assert.Equal("/avatar/parameters/HRPercent float 0.5", await app.ReceiveOscAsync());
        await AppHarness.WaitUntil(() => viewModel.HeartRateText == "120");

        sensor.Notify(0x04, 0x50);
        Assert.Equal("/avatar/parameters/HR int 0", await app.ReceiveOscAsync());
        await AppHarness.WaitUntil(() => viewModel.ConnectionState == "Waiting for BPM");
    }
}
