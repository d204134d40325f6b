/*
 * The activity feed and the log file: the on-screen feed keeps the 20 newest messages, and the log
 * file holds its header, categorized lines and exception chains, keeps the three newest files, and
 * gets Bluetooth diagnostics only while they are switched on.
 */
using Xunit;

namespace HR_OSC_VRChat.Tests;

public sealed class ActivityLogTests
{
    [Fact]
    public void FeedKeepsTheTwentyNewestWithoutRepeatingTheNewest()
    {
        using var app = new AppHarness();
        var viewModel = app.Start();

        // Twenty-five distinct messages and then a repeat of the newest one. If the repeat were
        // added, Message 6 would be pushed out and the oldest left would be Message 7.
        for (var index = 1; index <= 25; index++)
        {
            viewModel.LogActivityMessage("Message " + index);
        }
        viewModel.LogActivityMessage("Message 25");

        // The feed is newest first: index 0 is the latest message and the last index the oldest
        // kept, so messages 25 down to 6 fill the twenty places.
        Assert.Equal(20, viewModel.ActivityLog.Count);
        Assert.Equal("Message 25", viewModel.ActivityLog[0].Message);
        Assert.Equal("Message 6", viewModel.ActivityLog[^1].Message);
    }

    [Fact]
    public void LogFileHasHeaderCategoriesAndExceptionChainsAndKeepsTheThreeNewest()
    {
        using var app = new AppHarness();
        // Four earlier log files exist before Start. Their names sort by timestamp, and the file
        // the app opens sorts after them all, so ReadLog finds it as the newest.
        var logs = Directory.CreateDirectory(Path.Combine(app.Store.SettingsDirectory, "logs"));
        foreach (var day in new[] { "01", "02", "03", "04" })
        {
            File.WriteAllText(Path.Combine(logs.FullName, $"activity-200001{day}-000000.log"), "");
        }
        var viewModel = app.Start();

        viewModel.LogException("Test failure", new InvalidOperationException("outer", new IOException("inner")));

        // Of the old files only the two newest survive beside the app's own, leaving three in all.
        Assert.Equal(
            ["activity-20000103-000000.log", "activity-20000104-000000.log"],
            logs.GetFiles().Select(file => file.Name).Order().Take(2));
        Assert.Equal(3, logs.GetFiles().Length);
        var log = app.ReadLog();
        Assert.StartsWith("# HR-OSC-VRChat Activity Log", log);
        // InitializeAsync is never called in this test, so these lines come from construction
        // alone.
        Assert.Contains("[APP] Application started.", log);
        Assert.Contains("[ACTIVITY] Preparing Bluetooth and OSC services.", log);
        Assert.Contains("[ERROR] Test failure | System.InvalidOperationException: outer", log);
        Assert.Contains("[ERROR] Inner exception 1 | System.IO.IOException: inner", log);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task BluetoothDiagnosticsAreLoggedOnlyWhenSwitchedOn(bool verbose)
    {
        using var app = new AppHarness(settings => settings.EnableVerboseBluetoothDiagnostics = verbose);
        // The sensor is paired before Start so that InitializeAsync has a sensor to connect to.
        app.Pair("hr-a", "Alpha");
        var viewModel = app.Start();

        await viewModel.InitializeAsync();

        Assert.Equal(verbose, app.ReadLog().Contains("[BLE] Session="));
    }
}
