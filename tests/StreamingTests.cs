/*
 * The streaming jobs end to end: readings from the test generator or a paired sensor go out as the
 * two OSC messages and show in the view model, through connecting, battery, device list, device
 * and mode switches, pause and reconnect, and automatic recovery.
 */
using HR_OSC_VRChat.Services;
using Xunit;

namespace HR_OSC_VRChat.Tests;

/// <summary>
/// Drives the app end to end through an AppHarness, which starts a view model, pairs simulated
/// sensors, captures each outgoing OSC message as text and exposes the log. Sensors push raw
/// measurement bytes with Notify. Each test then awaits the expected OSC text or polls the view
/// model with WaitUntil, because readings reach both asynchronously. Two tests call
/// BluetoothHeartRateService directly with a cancellation token, one of them through CancelingSink,
/// which cancels at a chosen diagnostic step. Each test builds its own harness or service and
/// disposes it with using, so tests share no state.
/// </summary>
public sealed class StreamingTests
{
    [Fact]
    public async Task TestModeSendsTheGeneratorReadingsAndShowsThem()
    {
        using var app = new AppHarness();
        // The "--test" argument selects the built-in generator, so no sensor needs pairing.
        var viewModel = app.Start("--test");

        await viewModel.InitializeAsync();

        // 72 is under the default 80-160 range, so its float is 0.
        Assert.Equal("/avatar/parameters/HR int 72", await app.ReceiveOscAsync());
        Assert.Equal("/avatar/parameters/HRPercent float 0", await app.ReceiveOscAsync());
        // Only the second reading's int is checked; its float message is not awaited.
        Assert.Equal("/avatar/parameters/HR int 77", await app.ReceiveOscAsync());
        await AppHarness.WaitUntil(() => viewModel.HeartRateText == "77");
        Assert.Equal("Streaming", viewModel.ConnectionState);
    }

    [Fact]
    public async Task BluetoothSensorNotificationsAreSentAndShown()
    {
        using var app = new AppHarness();
        // The harness keeps the returned sensor so the test can push measurement bytes through it.
        var sensor = app.Pair("hr-strap", "Chest Strap");
        var viewModel = app.Start();

        await viewModel.InitializeAsync();
        // With a single paired device, that device is both the only entry in the list and the
        // selection.
        Assert.Equal("hr-strap", Assert.Single(viewModel.AvailableDevices).Id);
        Assert.Equal("hr-strap", viewModel.SelectedDevice?.Id);

        // Flags 0x06 mark an 8-bit value with sensor contact detected, and 0x78 is 120.
        sensor.Notify(0x06, 0x78);
        Assert.Equal("/avatar/parameters/HR int 120", await app.ReceiveOscAsync());
        // With the default 80-160 range, 120 maps to (120 - 80) / 80 = 0.5.
        Assert.Equal("/avatar/parameters/HRPercent float 0.5", await app.ReceiveOscAsync());
        await AppHarness.WaitUntil(() => viewModel.HeartRateText == "120");

        // Over the range's top the float stays at 1.
        sensor.Notify(0x06, 0xC8);
        // 0xC8 is 200, which is 40 over the top of the range.
        Assert.Equal("/avatar/parameters/HR int 200", await app.ReceiveOscAsync());
        Assert.Equal("/avatar/parameters/HRPercent float 1", await app.ReceiveOscAsync());

        // Flags 0x04 clear the contact-detected bit, so the 0x50 value (80) goes out as 0.
        sensor.Notify(0x04, 0x50);
        Assert.Equal("/avatar/parameters/HR int 0", await app.ReceiveOscAsync());
        await AppHarness.WaitUntil(() => viewModel.ConnectionState == "Waiting for BPM");
    }

    [Fact]
    public async Task AFailedConnectShowsAConnectionIssueAndIsRetried()
    {
        using var app = new AppHarness();
        var viewModel = app.Start();

        // Not awaited yet, because with nothing paired the connect keeps retrying and would not
        // finish.
        var initialization = viewModel.InitializeAsync();
        await AppHarness.WaitUntil(() => viewModel.ConnectionState == "Connection issue");
        // While the connection is failing, the heart rate text shows ERR rather than a number.
        Assert.Equal("ERR", viewModel.HeartRateText);

        var sensor = app.Pair("hr-late", "Late Strap");
        // Pairing a sensor lets a later retry succeed, and the 10-second bound fails the test if
        // no retry connects.
        await initialization.WaitAsync(TimeSpan.FromSeconds(10));
        sensor.Notify(0x06, 0x5A);
        // 0x5A is 90.
        Assert.True(await app.ReceivesOscAsync("/avatar/parameters/HR int 90"));
    }

    [Fact]
    public async Task DisposingTheServiceDuringARetryDelayEndsTheConnectSequenceAsCanceled()
    {
        using var canceled = new CancellationTokenSource();
        // No sensor with this id is paired anywhere in this test.
        var service = new BluetoothHeartRateService("hr-gone", "Gone");

        // No sensor is paired, so the first attempt fails at once and the sequence waits to retry.
        var sequence = service.InitiateDefaultAsync(canceled.Token);
        // Dispose comes first, during the retry wait, and the token is canceled only after it.
        service.Dispose();
        canceled.Cancel();

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sequence);
    }

    [Fact]
    public async Task AConnectCanceledAfterOpeningTheHeartRateServiceClosesIt()
    {
        using var app = new AppHarness();
        var sensor = app.Pair("hr-a", "Alpha");
        using var canceled = new CancellationTokenSource();
        // No device id or name is given. The sink cancels the token when it sees the diagnostic
        // line for the characteristic query, which comes after the heart rate service is opened.
        var service = new BluetoothHeartRateService(null, null, new CancelingSink(canceled, "Heart rate characteristic query completed."));

        // The connect is expected to return normally even though its token is canceled partway
        // through.
        await service.InitiateDefaultAsync(canceled.Token);

        // A count of zero means the service opened during the connect was closed again.
        Assert.Equal(0, sensor.OpenServiceCount);
    }

    [Theory]
    [InlineData(true, "75%")]
    [InlineData(false, "N/A")]
    public async Task BatteryLevelComesOnlyFromTheSameDevicesBatteryService(bool hasBattery, string expected)
    {
        using var app = new AppHarness();
        // When hasBattery is false, Alpha gets no battery level at all.
        app.Pair("hr-a", "Alpha", Guid.NewGuid(), hasBattery ? (byte)75 : null);
        // Beta's 40% must never appear, because only the selected device's own battery service
        // counts.
        app.Pair("hr-b", "Beta", Guid.NewGuid(), 40);
        var viewModel = app.Start();

        await viewModel.InitializeAsync();

        // Alpha is selected because it sorts first by name.
        Assert.Equal("hr-a", viewModel.SelectedDevice?.Id);
        await AppHarness.WaitUntil(() => viewModel.BatteryLevelText == expected);
    }

    [Fact]
    public async Task DeviceListIsSortedByNameKeepsTheRememberedDeviceAndRefreshes()
    {
        // The remembered id is Zephyr, which sorts last, so keeping it proves the saved choice
        // beats the first entry.
        using var app = new AppHarness(settings => settings.SelectedBluetoothDeviceId = "hr-z");
        app.Pair("hr-z", "Zephyr");
        app.Pair("hr-a", "Alpha");
        // Pairing the same id twice must still give two devices in the list, not three.
        app.Pair("hr-a", "Alpha");
        var viewModel = app.Start();

        await viewModel.InitializeAsync();
        Assert.Equal(["Alpha", "Zephyr"], viewModel.AvailableDevices.Select(device => device.Name));
        Assert.Equal("hr-z", viewModel.SelectedDevice?.Id);
        Assert.Equal("2 paired heart rate devices found.", viewModel.AvailableDevicesStatus);

        app.Pair("hr-m", "Mistral");
        // The refresh runs asynchronously, so the test waits for the list count instead of
        // asserting at once.
        viewModel.RefreshDevicesCommand.Execute(null);
        await AppHarness.WaitUntil(() => viewModel.AvailableDevices.Count == 3);
        // Mistral sorts between Alpha and Zephyr, so it lands at index 1.
        Assert.Equal("Mistral", viewModel.AvailableDevices[1].Name);
        Assert.Equal("hr-z", viewModel.SelectedDevice?.Id);
        // A refresh that keeps the saved device is not a user change, unlike the explicit pick in
        // the next test.
        Assert.False(viewModel.HasUnsavedSettingsChanges);
    }

    [Fact]
    public async Task RefreshWithNothingPairedSaysSoAndNamesTheMissingSavedDevice()
    {
        using var app = new AppHarness(settings =>
        {
            settings.SelectedBluetoothDeviceId = "hr-z";
            settings.SelectedBluetoothDeviceName = "Zephyr";
        });
        var viewModel = app.Start();

        // Only the refresh runs, without InitializeAsync, so no connect attempt is made.
        await viewModel.RefreshDevicesAsync();

        Assert.Empty(viewModel.AvailableDevices);
        Assert.Equal("No paired heart rate devices found.", viewModel.AvailableDevicesStatus);
        // The missing device is named from the saved name, since no paired device can supply it.
        Assert.Equal("Previously selected device \"Zephyr\" is not currently available.", viewModel.LastMessage);
    }

    [Fact]
    public async Task PickingAnotherDeviceConnectsToIt()
    {
        using var app = new AppHarness();
        app.Pair("hr-a", "Alpha");
        var beta = app.Pair("hr-b", "Beta");
        var viewModel = app.Start();
        await viewModel.InitializeAsync();

        // Setting the selection through the configuration is enough to switch the live connection
        // to Beta.
        viewModel.OscConfiguration.SelectedDevice = viewModel.AvailableDevices.Single(device => device.Id == "hr-b");

        beta.Notify(0x06, 0x64);
        Assert.Equal("/avatar/parameters/HR int 100", await app.ReceiveOscAsync());
        // The pick differs from the saved settings, so it counts as an unsaved change.
        Assert.True(viewModel.HasUnsavedSettingsChanges);
    }

    [Fact]
    public async Task TestModeCanBeSwitchedOnAndOffAtRunTime()
    {
        using var app = new AppHarness();
        var sensor = app.Pair("hr-a", "Alpha");
        var viewModel = app.Start();
        await viewModel.InitializeAsync();

        viewModel.OscConfiguration.UseTestMode = true;
        // The generator's first reading arrives while Alpha is still paired.
        Assert.Equal("/avatar/parameters/HR int 72", await app.ReceiveOscAsync());
        Assert.Equal("Built-in test generator", viewModel.RuntimeModeText);

        viewModel.OscConfiguration.UseTestMode = false;
        sensor.Notify(0x06, 0x78);
        // ReceivesOscAsync waits for this text rather than the next message, because generator
        // output may still be queued.
        Assert.True(await app.ReceivesOscAsync("/avatar/parameters/HR int 120"));
        Assert.Equal("Bluetooth sensor", viewModel.RuntimeModeText);
    }

    [Fact]
    public async Task SwitchingToTestModeEndsTheReplacedSensorsRetries()
    {
        using var app = new AppHarness();
        var viewModel = app.Start();
        var initialization = viewModel.InitializeAsync();
        await AppHarness.WaitUntil(() => viewModel.ConnectionState == "Connection issue");

        // Switching modes must end the failing sensor's retry loop, or the wait below would time
        // out.
        viewModel.OscConfiguration.UseTestMode = true;

        await initialization.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task DisconnectPausesStreamingAndReconnectResumesIt()
    {
        using var app = new AppHarness();
        var sensor = app.Pair("hr-a", "Alpha");
        var viewModel = app.Start();
        await viewModel.InitializeAsync();
        sensor.Notify(0x06, 0x78);
        // Disconnect only becomes available once streaming has started.
        await AppHarness.WaitUntil(() => viewModel.DisconnectCommand.CanExecute(null));

        viewModel.DisconnectCommand.Execute(null);
        Assert.Equal("Paused", viewModel.ConnectionState);
        // The 0.5 float from the 120 reading sent before the pause may still be on its way, so it
        // is still expected.
        Assert.True(await app.ReceivesOscAsync("/avatar/parameters/HRPercent float 0.5"));
        sensor.Notify(0x06, 0x50);
        // A null result after half a second shows the 80 reading was dropped while paused.
        Assert.Null(await app.ReceiveOscAsync(timeoutSeconds: 0.5));

        viewModel.ReconnectCommand.Execute(null);
        sensor.Notify(0x06, 0x50);
        // After reconnecting, the same bytes produce output again.
        Assert.Equal("/avatar/parameters/HR int 80", await app.ReceiveOscAsync());
    }

    /// <summary>
    /// Takes about 20 seconds: the watchdog checks every ten seconds for a gap over ten seconds.
    /// </summary>
    [Fact]
    public async Task WatchdogAndAutomaticRecoveryRestartALostSensor()
    {
        using var app = new AppHarness(settings =>
        {
            // A threshold of 1 lets the single read error caused by unpairing start recovery, as
            // the 1/1 in the log shows.
            settings.AutomaticRecoveryErrorThreshold = 1;
            // A one-second delay keeps the gap between disconnect and reconnect short.
            settings.AutomaticRecoveryReconnectDelaySeconds = 1;
        });
        var sensor = app.Pair("hr-a", "Alpha");
        var viewModel = app.Start();
        await viewModel.InitializeAsync();
        sensor.Notify(0x06, 0x78);
        await AppHarness.WaitUntil(() => viewModel.ConnectionState == "Streaming");

        // Unpairing stops the updates, so the watchdog sees a gap and restarts the connection.
        sensor.Unpair();
        // The 30-second timeout covers a watchdog check of up to ten seconds plus a gap of over
        // ten seconds.
        await AppHarness.WaitUntil(() => app.ReadLog().Contains("Automatic reconnect started."), timeoutSeconds: 30);
        var log = app.ReadLog();
        Assert.Contains("No heart rate updates were received for 10 seconds. Restarting the sensor connection.", log);
        Assert.Contains("[RECOVERY] Sensor read errors in the last 3 minutes: 1/1.", log);

        // Re-pairing lets the reconnect find the sensor again.
        sensor.Pair();
        await AppHarness.WaitUntil(() => app.ReadLog().Contains("Automatic reconnect command completed."));
        sensor.Notify(0x06, 0x78);
        Assert.True(await app.ReceivesOscAsync("/avatar/parameters/HR int 120"));
    }

    /// <summary>
    /// Takes about 20 seconds, as above. Recovery turned off during the reconnect delay stops the
    /// cycle, and the user can then reconnect by hand.
    /// </summary>
    [Fact]
    public async Task RecoveryTurnedOffDuringItsDelayLeavesReconnectAvailable()
    {
        using var app = new AppHarness(settings =>
        {
            settings.AutomaticRecoveryErrorThreshold = 1;
            // The three-second delay leaves a window to turn recovery off between disconnect and
            // reconnect.
            settings.AutomaticRecoveryReconnectDelaySeconds = 3;
        });
        var sensor = app.Pair("hr-a", "Alpha");
        var viewModel = app.Start();
        await viewModel.InitializeAsync();
        sensor.Notify(0x06, 0x78);
        await AppHarness.WaitUntil(() => viewModel.ConnectionState == "Streaming");

        sensor.Unpair();
        await AppHarness.WaitUntil(() => app.ReadLog().Contains("Automatic disconnect completed."), timeoutSeconds: 30);
        // Turning recovery off during the delay cancels the pending automatic reconnect.
        viewModel.AppearanceRecovery.EnableAutomaticRecovery = false;
        await AppHarness.WaitUntil(() => viewModel.ReconnectCommand.CanExecute(null));
        // The cycle stops in the issue state rather than reconnecting or going idle.
        Assert.Equal("Connection issue", viewModel.ConnectionState);

        sensor.Pair();
        viewModel.ReconnectCommand.Execute(null);
        sensor.Notify(0x06, 0x50);
        Assert.True(await app.ReceivesOscAsync("/avatar/parameters/HR int 80"));
    }

    /// <summary>
    /// A verbose diagnostics sink that cancels a connect sequence at the step whose log line it
    /// is given.
    /// </summary>
    private sealed class CancelingSink(CancellationTokenSource source, string step) : IRuntimeDiagnosticsSink
    {
        /// <summary>
        /// Reports verbose diagnostics as on, so step messages such as the watched one are passed
        /// to this sink.
        /// </summary>
        public bool IsVerboseBluetoothDiagnosticsEnabled => true;

        public void WriteDiagnostic(string category, string message)
        {
            // An ordinal substring match is used, and a later matching line only calls Cancel
            // again, which has no further effect.
            if (message.Contains(step, StringComparison.Ordinal))
            {
                source.Cancel();
            }
        }

        /// <summary>
        /// Exceptions are ignored, because the test checks only the open service count.
        /// </summary>
        public void WriteException(string context, Exception exception)
        {
        }
    }
}
