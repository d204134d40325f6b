/*
 * Builds MainViewModel the way the app joins it: the real SettingsStore, OscClient,
 * ActivityLogFileWriter, DialogHostViewModel and OverlayDialogService, with small doubles only for
 * the UI dispatcher (runs each action inline), the theme switcher and the Windows shell. Settings
 * and logs land in a fresh temporary XDG_DATA_HOME, and VRChat is a UDP listener on a loopback
 * port written into settings.json as VrChatPort. Sensors paired through it are unpaired on Dispose.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using HR_OSC_VRChat.Models;
using HR_OSC_VRChat.Services;
using HR_OSC_VRChat.Services.Dialogs;
using HR_OSC_VRChat.ViewModels;
using HR_OSC_VRChat.ViewModels.Dialogs;
using Windows.Devices.Bluetooth;
using Xunit;

// Every test points XDG_DATA_HOME and the simulated sensors at its own state, so none run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HR_OSC_VRChat.Tests;

internal sealed class AppHarness : IDisposable
{
    private readonly string? _previousDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly List<SimulatedHeartRateSensor> _sensors = [];
    private readonly UdpClient _vrChat = new(new IPEndPoint(IPAddress.Loopback, 0));

    /// <summary>
    /// Writes settings.json with the listener's port, after <paramref name="configure"/> has
    /// changed the defaults.
    /// </summary>
    public AppHarness(Action<AppSettings>? configure = null)
    {
        DataHome = Directory.CreateTempSubdirectory("hr-osc-tests-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Store = new SettingsStore();

        var settings = AppSettings.CreateDefault();
        settings.VrChatPort = ((IPEndPoint)_vrChat.Client.LocalEndPoint!).Port;
        configure?.Invoke(settings);
        Store.Save(settings);
    }

    public string DataHome { get; }

    public SettingsStore Store { get; }

    public RecordingThemeService Themes { get; } = new();

    public RecordingFolderLauncher Folders { get; } = new();

    public DialogHostViewModel DialogHost { get; } = new();

    public MainViewModel? ViewModel { get; private set; }

    public SimulatedHeartRateSensor Pair(string id, string name, Guid? containerId = null, byte? batteryLevel = null)
    {
        var sensor = new SimulatedHeartRateSensor(id, name, containerId, batteryLevel: batteryLevel);
        sensor.Pair();
        _sensors.Add(sensor);

        return sensor;
    }

    public MainViewModel Start(params string[] args)
    {
        var dispatcher = new InlineDispatcher();
        ViewModel = new MainViewModel(
            args,
            Store,
            new OscClient(),
            new ActivityLogFileWriter(Store.SettingsDirectory),
            new OverlayDialogService(dispatcher, DialogHost),
            DialogHost,
            dispatcher,
            Themes,
            Folders);

        return ViewModel;
    }

    /// <summary>
    /// The next OSC message VRChat receives, as its address, argument type and value, such as
    /// "/avatar/parameters/HR int 72"; null when none arrives within the timeout.
    /// </summary>
    public async Task<string?> ReceiveOscAsync(double timeoutSeconds = 10)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds));
        byte[] message;
        try
        {
            message = (await _vrChat.ReceiveAsync(timeout.Token)).Buffer;
        }
        catch (OperationCanceledException)
        {
            return null;
        }

        var addressLength = Array.IndexOf(message, (byte)0);
        var typeTagOffset = (addressLength + 4) & ~3;
        var argument = message.AsSpan(typeTagOffset + 4, 4);
        var value = message[typeTagOffset + 1] == 'i'
            ? FormattableString.Invariant($"int {BinaryPrimitives.ReadInt32BigEndian(argument)}")
            : FormattableString.Invariant($"float {BinaryPrimitives.ReadSingleBigEndian(argument)}");

        return Encoding.ASCII.GetString(message, 0, addressLength) + " " + value;
    }

    /// <summary>
    /// Skips other OSC messages until the expected one arrives; false when it does not.
    /// </summary>
    public async Task<bool> ReceivesOscAsync(string expected, double timeoutSeconds = 10)
    {
        string? message;
        while ((message = await ReceiveOscAsync(timeoutSeconds)) is not null)
        {
            if (message == expected)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The newest activity log, read while the app may still be writing it.
    /// </summary>
    public string ReadLog()
    {
        var path = Directory.GetFiles(Path.Combine(Store.SettingsDirectory, "logs"), "activity-*.log").Max()!;
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));

        return reader.ReadToEnd();
    }

    /// <summary>
    /// Polls until the condition holds, failing after ten seconds.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition, double timeoutSeconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (!condition() && DateTime.UtcNow < deadline)
        {
            await Task.Delay(20);
        }

        Assert.True(condition(), "The condition did not hold in time.");
    }

    public void Dispose()
    {
        ViewModel?.Dispose();
        _sensors.ForEach(sensor => sensor.Unpair());
        _vrChat.Dispose();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previousDataHome);
        try
        {
            Directory.Delete(DataHome, recursive: true);
        }
        catch (IOException)
        {
            // A late log write may still hold a file; the temporary folder is left behind then.
        }
    }

    private sealed class InlineDispatcher : IUiDispatcher
    {
        public bool CheckAccess() => true;

        public Task InvokeAsync(Action action)
        {
            action();
            return Task.CompletedTask;
        }
    }
}

internal sealed class RecordingThemeService : IThemeService
{
    public List<AppThemeMode> Applied { get; } = [];

    public void ApplyTheme(AppThemeMode themeMode) => Applied.Add(themeMode);
}

internal sealed class RecordingFolderLauncher : IFolderLauncher
{
    public List<string> Opened { get; } = [];

    public void OpenFolder(string path) => Opened.Add(path);
}
