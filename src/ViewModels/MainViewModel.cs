/*
 * Runs the main window of the heart rate bridge. The constructor loads settings, raises any
 * recovery value below its minimum to its default, copies the values into editable properties and
 * records them as the saved baseline. InitializeAsync must run next: it lists paired devices and
 * then starts a heart rate service. Each reading goes from the service event to two OSC messages
 * and then, on the UI dispatcher, into the display state. Sensor errors go into a time window that
 * can schedule an automatic disconnect and reconnect, serialized with mode and device changes by
 * one semaphore. Editable settings are validated per property and compared with the saved baseline
 * to raise HasUnsavedSettingsChanges.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using HR_OSC_VRChat.Infrastructure;
using HR_OSC_VRChat.Models;
using HR_OSC_VRChat.Services;
using HR_OSC_VRChat.Services.Dialogs;
using HR_OSC_VRChat.ViewModels.Dialogs;
using HR_OSC_VRChat.ViewModels.MainWindowSections;

namespace HR_OSC_VRChat.ViewModels;

public sealed class MainViewModel : ObservableObject, IDisposable, INotifyDataErrorInfo, IRuntimeDiagnosticsSink
{
    /// <summary>
    /// The constructor uses these defaults when a loaded recovery value is below its minimum. For
    /// example, a stored error threshold of 0 becomes 5. A value above the maximum is kept, and the
    /// validation at the end of the constructor flags it.
    /// </summary>
    private const int DefaultAutomaticRecoveryErrorThreshold = 5;
    private const int DefaultAutomaticRecoveryWindowMinutes = 3;
    private const int DefaultAutomaticRecoveryCooldownMinutes = 3;
    private const int DefaultAutomaticRecoveryReconnectDelaySeconds = 2;
    /// <summary>
    /// These inclusive bounds are used twice: by the per-field validation that feeds
    /// INotifyDataErrorInfo, and by ValidateSettings at save time. The Min values also floor the
    /// derived durations further down.
    /// </summary>
    private const int MinVrChatPort = 1;
    private const int MaxVrChatPort = 65535;
    private const int MinHeartRateRangeValue = 1;
    private const int MinAutomaticRecoveryErrorThreshold = 1;
    private const int MaxAutomaticRecoveryErrorThreshold = 20;
    private const int MinAutomaticRecoveryWindowMinutes = 1;
    private const int MaxAutomaticRecoveryWindowMinutes = 30;
    private const int MinAutomaticRecoveryCooldownMinutes = 1;
    private const int MaxAutomaticRecoveryCooldownMinutes = 30;
    private const int MinAutomaticRecoveryReconnectDelaySeconds = 1;
    private const int MaxAutomaticRecoveryReconnectDelaySeconds = 30;
    /// <summary>
    /// Dispose cancels this source. Device discovery, service start, reconnects, the recovery delay
    /// and gate waits all take its token. The runtime-change and recovery paths swallow an
    /// OperationCanceledException only when this source was the one cancelled.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    /// <summary>
    /// This gate has a single slot. It serializes service replacement after a mode or device change
    /// with the automatic recovery cycle, so only one of them tears down or rebuilds the service at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim _runtimeChangeGate = new(1, 1);
    private readonly IDialogService _dialogService;
    private readonly SettingsStore _settingsStore;
    private readonly OscClient _oscClient;
    private readonly ActivityLogFileWriter _activityLogWriter;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IThemeService _themeService;
    private readonly IFolderLauncher _folderLauncher;
    private readonly bool _forceTestMode;
    private readonly AsyncCommand _saveSettingsCommand;
    private readonly RelayCommand _openSettingsFolderCommand;
    private readonly AsyncCommand _refreshDevicesCommand;
    private readonly AsyncCommand _reconnectCommand;
    private readonly RelayCommand _disconnectCommand;
    /// <summary>
    /// UTC times of the sensor errors that count toward automatic recovery, oldest at the head.
    /// Entries are always enqueued in time order, so trimming stale ones only ever has to look at
    /// the head.
    /// </summary>
    private readonly Queue<DateTime> _sensorErrorTimestampsUtc = [];
    private AppSettings _settings;
    /// <summary>
    /// The current heart rate source. ReplaceServiceAsync swaps the whole instance, and the event
    /// handlers drop any event whose sender is not this exact object.
    /// </summary>
    private IHeartRateService? _service;
    private HeartRateWatchdog? _watchdog;
    private bool _isInitialized;
    private bool _isDisposed;
    /// <summary>
    /// The Id the current service was built for, or null in test mode. When it equals
    /// SelectedDevice.Id, picking that device again does not rebuild the service.
    /// </summary>
    private string? _activeBluetoothDeviceId;
    /// <summary>
    /// The last battery value written to the log, so that repeated reports of the same value are
    /// not logged again. Setting it back to null makes the next report log.
    /// </summary>
    private int? _lastLoggedBatteryLevel;
    /// <summary>
    /// Errors are counted only after at least one live reading since the last reset. A sensor that
    /// never streams therefore never triggers automatic recovery.
    /// </summary>
    private bool _hasSeenLiveSensorDataSinceReconnect;
    /// <summary>
    /// While a recovery cycle runs, TrackSensorErrorForAutomaticRecovery ignores new errors. The
    /// finally block of RunAutomaticRecoveryAsync clears this flag.
    /// </summary>
    private bool _isAutomaticRecoveryInProgress;
    /// <summary>
    /// DateTime.MinValue means no recovery has run yet, and in that case the cooldown check is
    /// skipped.
    /// </summary>
    private DateTime _lastAutomaticRecoveryAtUtc = DateTime.MinValue;
    /// <summary>
    /// Makes sure the "in cooldown" diagnostic is written only once per cooldown period, not once
    /// for every error that is ignored.
    /// </summary>
    private bool _hasLoggedAutomaticRecoveryCooldownSkip;

    private double _normalizedPercent;
    private int _vrChatPort;
    private int _heartRateRangeMin;
    private int _heartRateRangeMax;
    private bool _enableAutomaticRecovery;
    private int _automaticRecoveryErrorThreshold;
    private int _automaticRecoveryWindowMinutes;
    private int _automaticRecoveryCooldownMinutes;
    private int _automaticRecoveryReconnectDelaySeconds;
    private bool _enableVerboseBluetoothDiagnostics;
    private bool _useTestMode;
    private HeartRateDeviceInfo? _selectedDevice;
    private AppThemeMode _selectedTheme;
    private string _heartRateText = "Starting...";
    private string _connectionState = "Initializing";
    private string _statusDetail = "Preparing Bluetooth and OSC services";
    private string _sensorDataStatusText = "Waiting for BPM";
    private string _lastUpdateText = "No BPM yet";
    private string _runtimeModeText = "Bluetooth sensor";
    private string _batteryLevelText = "Detecting...";
    private string _lastMessage = "Preparing Bluetooth and OSC services.";
    private string _normalizedText = "0.00";
    private string _hrIntAddress = "HR";
    private string _hrFloatAddress = "HRPercent";
    private string _availableDevicesStatus = "Checking paired Bluetooth heart rate devices.";
    private bool _hasConnectionIssue;
    private bool _isConnectionPaused;
    private bool _canReconnect;
    private bool _canDisconnect;
    private bool _hasUnsavedSettingsChanges;
    /// <summary>
    /// Set only while RefreshDevicesAsync assigns SelectedDevice. The setter then skips the dirty
    /// check and any device switch, so a programmatic selection is not treated as a user choice.
    /// </summary>
    private bool _isRefreshingDevices;
    /// <summary>
    /// True when the user has picked a device that differs from the saved baseline Id or name.
    /// </summary>
    private bool _isDeviceSelectionDirty;
    /// <summary>
    /// The saved baseline: the last persisted or loaded values. UpdateUnsavedSettingsState compares
    /// the live properties against these fields. The addresses are stored trimmed, so an edit that
    /// only adds surrounding spaces does not count as a change.
    /// </summary>
    private AppThemeMode _savedThemeMode;
    private int _savedVrChatPort;
    private string _savedHrIntAddress = string.Empty;
    private string _savedHrFloatAddress = string.Empty;
    private int _savedHeartRateRangeMin;
    private int _savedHeartRateRangeMax;
    private bool _savedEnableAutomaticRecovery;
    private int _savedAutomaticRecoveryErrorThreshold;
    private int _savedAutomaticRecoveryWindowMinutes;
    private int _savedAutomaticRecoveryCooldownMinutes;
    private int _savedAutomaticRecoveryReconnectDelaySeconds;
    private bool _savedEnableVerboseBluetoothDiagnostics;
    private bool _savedUseTestMode;
    private string? _savedSelectedDeviceId;
    private string? _savedSelectedDeviceName;
    /// <summary>
    /// Errors keyed by property name. A key is present only while its list is non-empty, because
    /// SetErrors removes keys that have no errors. That is why HasErrors is just a count check.
    /// </summary>
    private readonly Dictionary<string, List<string>> _errors = new();

    /// <summary>
    /// Lists every AppThemeMode value, in enum declaration order, for the theme picker.
    /// </summary>
    public IReadOnlyList<AppThemeMode> AvailableThemes { get; } = Enum.GetValues<AppThemeMode>();

    /// <summary>
    /// Construction order matters here. Settings are loaded and normalized before they are copied
    /// into the backing fields. The baseline is taken before anything is validated. The section
    /// view models receive this instance only after the commands exist. No device work happens in
    /// the constructor; that waits for InitializeAsync.
    /// </summary>
    public MainViewModel(
        string[] commandLineArgs,
        SettingsStore settingsStore,
        OscClient oscClient,
        ActivityLogFileWriter activityLogWriter,
        IDialogService dialogService,
        DialogHostViewModel dialogHost,
        IUiDispatcher uiDispatcher,
        IThemeService themeService,
        IFolderLauncher folderLauncher)
    {
        ArgumentNullException.ThrowIfNull(commandLineArgs);

        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _oscClient = oscClient ?? throw new ArgumentNullException(nameof(oscClient));
        _activityLogWriter = activityLogWriter ?? throw new ArgumentNullException(nameof(activityLogWriter));
        _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
        DialogHost = dialogHost ?? throw new ArgumentNullException(nameof(dialogHost));
        _uiDispatcher = uiDispatcher ?? throw new ArgumentNullException(nameof(uiDispatcher));
        _themeService = themeService ?? throw new ArgumentNullException(nameof(themeService));
        _folderLauncher = folderLauncher ?? throw new ArgumentNullException(nameof(folderLauncher));
        // Loaded recovery values below their minimum are replaced with defaults. For example, a
        // window of 0 minutes becomes 3. A window of 45 minutes is kept as loaded and shows a
        // validation error once ValidateEditableProperties runs.
        _settings = _settingsStore.Load();
        _settings.AutomaticRecoveryErrorThreshold =
            _settings.AutomaticRecoveryErrorThreshold < MinAutomaticRecoveryErrorThreshold
                ? DefaultAutomaticRecoveryErrorThreshold
                : _settings.AutomaticRecoveryErrorThreshold;
        _settings.AutomaticRecoveryWindowMinutes =
            _settings.AutomaticRecoveryWindowMinutes < MinAutomaticRecoveryWindowMinutes
                ? DefaultAutomaticRecoveryWindowMinutes
                : _settings.AutomaticRecoveryWindowMinutes;
        _settings.AutomaticRecoveryCooldownMinutes =
            _settings.AutomaticRecoveryCooldownMinutes < MinAutomaticRecoveryCooldownMinutes
                ? DefaultAutomaticRecoveryCooldownMinutes
                : _settings.AutomaticRecoveryCooldownMinutes;
        _settings.AutomaticRecoveryReconnectDelaySeconds =
            _settings.AutomaticRecoveryReconnectDelaySeconds < MinAutomaticRecoveryReconnectDelaySeconds
                ? DefaultAutomaticRecoveryReconnectDelaySeconds
                : _settings.AutomaticRecoveryReconnectDelaySeconds;
        // A --test argument, matched case-insensitively, forces test mode for this process. The
        // UseTestMode setter then ignores changes, and SaveSettingsAsync leaves the stored
        // UseTestMode value untouched.
        _forceTestMode = commandLineArgs.Any(arg =>
            string.Equals(arg, "--test", StringComparison.OrdinalIgnoreCase));

        // The backing fields are assigned directly instead of through the setters. This keeps the
        // setters from validating, resetting error tracking or computing unsaved state before the
        // baseline exists.
        _vrChatPort = _settings.VrChatPort;
        _hrIntAddress = _settings.HrIntAddress;
        _hrFloatAddress = _settings.HrFloatAddress;
        _heartRateRangeMin = _settings.HeartRateRangeMin;
        _heartRateRangeMax = _settings.HeartRateRangeMax;
        _enableAutomaticRecovery = _settings.EnableAutomaticRecovery;
        _automaticRecoveryErrorThreshold = _settings.AutomaticRecoveryErrorThreshold;
        _automaticRecoveryWindowMinutes = _settings.AutomaticRecoveryWindowMinutes;
        _automaticRecoveryCooldownMinutes = _settings.AutomaticRecoveryCooldownMinutes;
        _automaticRecoveryReconnectDelaySeconds = _settings.AutomaticRecoveryReconnectDelaySeconds;
        _enableVerboseBluetoothDiagnostics = _settings.EnableVerboseBluetoothDiagnostics;
        _useTestMode = _forceTestMode || _settings.UseTestMode;
        _batteryLevelText = _useTestMode ? "N/A" : "Detecting...";
        _selectedTheme = _settings.ThemeMode;
        // The baseline is taken after the fields are filled, so HasUnsavedSettingsChanges starts
        // out false.
        LoadSavedSettingsSnapshot();
        // The startup log reads the properties set above. SelectedDevice is still null at this
        // point, so the device is described from the saved settings.
        LogApplicationStarted(commandLineArgs);
        // The port setter was bypassed above, so the OSC client is given the loaded port here.
        _oscClient.UpdatePort(_vrChatPort);
        RuntimeModeText = _useTestMode ? "Built-in test generator" : "Bluetooth sensor";
        _themeService.ApplyTheme(_selectedTheme);
        // Both collections must exist before the commands and SetLastMessage, which insert into
        // ActivityLog.
        ActivityLog = [];
        AvailableDevices = [];
        // The CanExecute delegates are re-evaluated only when NotifyCanExecuteChanged is called,
        // which NotifyCommandStatesChanged and UpdateConnectionActionAvailability do.
        _saveSettingsCommand = new AsyncCommand(ExecuteSaveSettingsCommandAsync, () => !_isDisposed);
        _openSettingsFolderCommand = new RelayCommand(ExecuteOpenSettingsFolderCommand, () => !_isDisposed);
        _refreshDevicesCommand = new AsyncCommand(ExecuteRefreshDevicesCommandAsync, CanExecuteRefreshDevices);
        _reconnectCommand = new AsyncCommand(ExecuteReconnectCommandAsync, CanExecuteReconnect);
        _disconnectCommand = new RelayCommand(ExecuteDisconnectCommand, CanExecuteDisconnect);
        ConnectionHeader = new ConnectionHeaderViewModel(this);
        CurrentBpmPanel = new CurrentBpmPanelViewModel(this);
        OscConfiguration = new OscConfigurationViewModel(this);
        AppearanceRecovery = new AppearanceRecoveryViewModel(this);
        OscPreviewFooter = new OscPreviewFooterViewModel(this);

        // The initial status text is written into the activity list and the log file, so the
        // session log starts with it.
        SetLastMessage(_lastMessage, logActivity: true);
        // Validating every editable field here makes out-of-range values loaded from disk show as
        // errors straight away.
        ValidateEditableProperties();
    }

    public ObservableCollection<ActivityLogEntry> ActivityLog { get; }
    public ObservableCollection<HeartRateDeviceInfo> AvailableDevices { get; }
    public DialogHostViewModel DialogHost { get; }
    public ConnectionHeaderViewModel ConnectionHeader { get; }
    public CurrentBpmPanelViewModel CurrentBpmPanel { get; }
    public OscConfigurationViewModel OscConfiguration { get; }
    public AppearanceRecoveryViewModel AppearanceRecovery { get; }
    public OscPreviewFooterViewModel OscPreviewFooter { get; }
    public ICommand SaveSettingsCommand => _saveSettingsCommand;
    public ICommand OpenSettingsFolderCommand => _openSettingsFolderCommand;
    public ICommand RefreshDevicesCommand => _refreshDevicesCommand;
    public ICommand ReconnectCommand => _reconnectCommand;
    public ICommand DisconnectCommand => _disconnectCommand;
    /// <summary>
    /// The window size comes from _settings, so it reflects the last saved bounds, not the current
    /// window size.
    /// </summary>
    public double WindowWidth => _settings.WindowWidth;
    public double WindowHeight => _settings.WindowHeight;
    public string SettingsPath => _settingsStore.SettingsPath;
    /// <summary>
    /// True if the user picked test mode or the command line forced it. Every runtime branch checks
    /// this rather than UseTestMode alone.
    /// </summary>
    private bool IsTestModeActive => UseTestMode || _forceTestMode;
    /// <summary>
    /// The derived values are floored so that a transient invalid edit cannot produce a zero window
    /// or delay. For example, a window of 0 minutes while typing is treated as 1 minute, and a
    /// threshold of 0 as 1.
    /// </summary>
    private int EffectiveAutomaticRecoveryErrorThreshold => Math.Max(MinAutomaticRecoveryErrorThreshold, AutomaticRecoveryErrorThreshold);
    private TimeSpan AutomaticRecoveryErrorWindowDuration =>
        TimeSpan.FromMinutes(Math.Max(MinAutomaticRecoveryWindowMinutes, AutomaticRecoveryWindowMinutes));
    private TimeSpan AutomaticRecoveryCooldownDuration =>
        TimeSpan.FromMinutes(Math.Max(MinAutomaticRecoveryCooldownMinutes, AutomaticRecoveryCooldownMinutes));
    private TimeSpan AutomaticRecoveryReconnectDelayDuration =>
        TimeSpan.FromSeconds(Math.Max(MinAutomaticRecoveryReconnectDelaySeconds, AutomaticRecoveryReconnectDelaySeconds));
    /// <summary>
    /// Part of INotifyDataErrorInfo. SetErrors raises a change notification for this property
    /// whenever the error set changes.
    /// </summary>
    public bool HasErrors => _errors.Count > 0;

    public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

    /// <summary>
    /// Returns true when the window may close. With no unsaved changes it closes at once. Otherwise
    /// a dialog offers three buttons. Saving and then failing shows the error and keeps the window
    /// open.
    /// </summary>
    public async Task<bool> ConfirmCloseAsync()
    {
        if (!HasUnsavedSettingsChanges)
        {
            return true;
        }

        var result = await _dialogService.ShowAsync(new DialogRequest(
            "Unsaved settings",
            "You have settings changes that have not been saved yet. Save them before closing the app?",
            DialogTone.Accent,
            new DialogButton("Save and Close", DialogButtonRole.Primary),
            new DialogButton("Discard", DialogButtonRole.Danger),
            new DialogButton("Cancel", DialogButtonRole.Secondary)));

        // Tertiary is the result for the third button, Cancel, so the window stays open.
        if (result is DialogResult.Tertiary)
        {
            return false;
        }

        // Any other non-primary result, including Discard, closes the window without saving.
        if (result is not DialogResult.Primary)
        {
            return true;
        }

        try
        {
            await SaveSettingsAsync();
            return true;
        }
        catch (Exception exception)
        {
            await ShowSaveErrorDialogAsync(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The command wrappers catch everything so that no exception leaves the async command. A save
    /// failure is shown as a dialog. Refresh and reconnect failures only become the status message,
    /// after the inner methods have logged them.
    /// </summary>
    private async Task ExecuteSaveSettingsCommandAsync()
    {
        try
        {
            await SaveSettingsAsync();
        }
        catch (Exception exception)
        {
            await ShowSaveErrorDialogAsync(exception.Message);
        }
    }

    private async Task ExecuteRefreshDevicesCommandAsync()
    {
        try
        {
            await RefreshDevicesAsync("manual-button");
        }
        catch (Exception exception)
        {
            LogActivityMessage("Device refresh failed: " + exception.Message);
        }
    }

    private async Task ExecuteReconnectCommandAsync()
    {
        try
        {
            await ReconnectAsync();
        }
        catch (Exception exception)
        {
            LogActivityMessage("Reconnect failed: " + exception.Message);
        }
    }

    private void ExecuteDisconnectCommand()
    {
        Disconnect();
    }

    /// <summary>
    /// Failures from creating or opening the folder are logged with the full exception and shown to
    /// the user as the last message.
    /// </summary>
    private void ExecuteOpenSettingsFolderCommand()
    {
        try
        {
            OpenSettingsFolder();
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Open settings folder failed", exception);
            SetLastMessage("Unable to open settings folder: " + exception.Message);
        }
    }

    private Task ShowSaveErrorDialogAsync(string message)
    {
        return _dialogService.ShowAsync(new DialogRequest(
            "Unable to save settings",
            message,
            DialogTone.Attention,
            new DialogButton("OK", DialogButtonRole.Primary)));
    }

    /// <summary>
    /// Refreshing is allowed only when Bluetooth selection is enabled, which means neither the
    /// UseTestMode setting nor the forced flag is on.
    /// </summary>
    private bool CanExecuteRefreshDevices()
    {
        return !_isDisposed && IsBluetoothDeviceSelectionEnabled;
    }

    /// <summary>
    /// Reconnect and Disconnect both need a live service and outside test mode. Past that, each
    /// depends on a flag that the UI state methods set: _canReconnect here and _canDisconnect in
    /// the next method.
    /// </summary>
    private bool CanExecuteReconnect()
    {
        return !_isDisposed && !IsTestModeActive && _service is not null && _canReconnect;
    }

    private bool CanExecuteDisconnect()
    {
        return !_isDisposed && !IsTestModeActive && _service is not null && _canDisconnect;
    }

    /// <summary>
    /// Raises CanExecuteChanged on all five commands. This is needed after disposal or a mode
    /// switch, because those change inputs that the commands do not observe by themselves.
    /// </summary>
    private void NotifyCommandStatesChanged()
    {
        _saveSettingsCommand.NotifyCanExecuteChanged();
        _openSettingsFolderCommand.NotifyCanExecuteChanged();
        _refreshDevicesCommand.NotifyCanExecuteChanged();
        _reconnectCommand.NotifyCanExecuteChanged();
        _disconnectCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Safe to call more than once. The disposed flag is set and the token cancelled first, so
    /// in-flight async paths see the shutdown. Events are unsubscribed before the service is
    /// disposed, so late readings cannot reach this object. The log writer is disposed only after
    /// its final line.
    /// </summary>
    public void Dispose()
    {
        if (_isDisposed)
        {
            return;
        }

        _activityLogWriter.WriteDiagnostic("APP", "Application shutdown started.");
        _isDisposed = true;
        _disposeCts.Cancel();
        // Detaches the handlers first, so that readings or battery reports raised while the
        // service shuts down are not handled.
        UnsubscribeFromServiceEvents(_service);
        NotifyCommandStatesChanged();
        ConnectionHeader.Dispose();
        CurrentBpmPanel.Dispose();
        OscConfiguration.Dispose();
        AppearanceRecovery.Dispose();
        OscPreviewFooter.Dispose();
        _watchdog?.Dispose();
        _service?.Dispose();
        _activityLogWriter.WriteDiagnostic("APP", "Application shutdown completed.");
        _activityLogWriter.Dispose();
        _oscClient.Dispose();
        _runtimeChangeGate.Dispose();
        _disposeCts.Dispose();
    }

    /// <summary>
    /// Null is allowed, because no service exists before InitializeAsync.
    /// </summary>
    private void UnsubscribeFromServiceEvents(IHeartRateService? service)
    {
        if (service is null)
        {
            return;
        }

        service.HeartRateUpdated -= Service_HeartRateUpdated;
        service.BatteryLevelUpdated -= Service_BatteryLevelUpdated;
    }

    /// <summary>
    /// The directory is created first, because it may not exist yet if settings have never been
    /// saved.
    /// </summary>
    public void OpenSettingsFolder()
    {
        Directory.CreateDirectory(_settingsStore.SettingsDirectory);
        _activityLogWriter.WriteDiagnostic("APP", "Opening settings directory. Path=" + _settingsStore.SettingsDirectory);
        _folderLauncher.OpenFolder(_settingsStore.SettingsDirectory);
    }

    /// <summary>
    /// Public entry point used by the section view models. The message goes through the same
    /// deduplication and trimming as every other status message.
    /// </summary>
    public void LogActivityMessage(string message)
    {
        SetLastMessage(message);
    }

    public void LogException(string context, Exception ex)
    {
        _activityLogWriter.WriteException(context, ex);
    }

    /// <summary>
    /// Returns the live property value, so the diagnostics sink always reflects the current
    /// checkbox state, even before it is saved.
    /// </summary>
    bool IRuntimeDiagnosticsSink.IsVerboseBluetoothDiagnosticsEnabled
    {
        get { return EnableVerboseBluetoothDiagnostics; }
    }

    void IRuntimeDiagnosticsSink.WriteDiagnostic(string category, string message)
    {
        _activityLogWriter.WriteDiagnostic(category, message);
    }

    void IRuntimeDiagnosticsSink.WriteException(string context, Exception exception)
    {
        _activityLogWriter.WriteException(context, exception);
    }

    /// <summary>
    /// Always updates LastMessage. When logActivity is true, it also records the message unless it
    /// matches the newest list entry, which keeps repeated identical messages from stacking up. A
    /// new message is inserted at the top and written to the file, and the list is cut back to the
    /// 20 newest entries. For example, the 21st distinct message pushes out the oldest one.
    /// </summary>
    private void SetLastMessage(string message, bool logActivity = true)
    {
        LastMessage = message;
        if (!logActivity)
        {
            return;
        }

        var latestEntry = ActivityLog.FirstOrDefault();
        if (latestEntry?.Message == message)
        {
            return;
        }

        var timestamp = DateTime.Now;
        ActivityLog.Insert(0, new ActivityLogEntry(timestamp, message));
        _activityLogWriter.WriteActivity(timestamp, message);

        // Trims from the end, because the newest entries are at index 0.
        while (ActivityLog.Count > 20)
        {
            ActivityLog.RemoveAt(ActivityLog.Count - 1);
        }
    }

    private void LogApplicationStarted(string[] commandLineArgs)
    {
        // Uses the entry assembly's version first, then this assembly's version, then the literal
        // "unknown", so the startup line always has a value.
        var version = Assembly.GetEntryAssembly()?.GetName().Version?.ToString()
            ?? Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            ?? "unknown";
        // Joins the arguments with spaces and quotes any argument that contains a space, so it
        // stays readable as one token. An empty argument list is logged as "(none)".
        var commandLine = commandLineArgs.Length == 0
            ? "(none)"
            : string.Join(" ", commandLineArgs.Select(FormatCommandLineArgument));

        _activityLogWriter.WriteDiagnostic(
            "APP",
            $"Application started. Version={version}; ProcessId={Environment.ProcessId}; " +
            $"Framework={Environment.Version}; OS={Environment.OSVersion.VersionString}");
        _activityLogWriter.WriteDiagnostic(
            "APP",
            $"SettingsPath={SettingsPath}; LogsDirectory={_activityLogWriter.LogsDirectory}; " +
            $"CurrentLog={_activityLogWriter.CurrentLogPath ?? "(unavailable)"}");
        _activityLogWriter.WriteDiagnostic(
            "APP",
            $"CommandLine={commandLine}; ForceTestMode={_forceTestMode}");
        LogSettingsSnapshot("Settings loaded");
    }

    /// <summary>
    /// Writes the current editable values, not the saved ones. The device comes from the current
    /// selection, or from the saved settings when nothing is selected. The OSC configuration line
    /// follows with the same reason text.
    /// </summary>
    private void LogSettingsSnapshot(string reason)
    {
        var device = SelectedDevice is null
            ? FormatSavedDeviceLabel()
            : FormatDeviceLabel(SelectedDevice);

        _activityLogWriter.WriteDiagnostic(
            "SETTINGS",
            $"{reason}. Theme={SelectedTheme}; UseTestMode={UseTestMode}; ForceTestMode={_forceTestMode}; " +
            $"SelectedDevice={device}; BPMRange={HeartRateRangeMin}-{HeartRateRangeMax}; " +
            $"AutoRecovery={EnableAutomaticRecovery}; ErrorThreshold={AutomaticRecoveryErrorThreshold}; " +
            $"ErrorWindowMin={AutomaticRecoveryWindowMinutes}; CooldownMin={AutomaticRecoveryCooldownMinutes}; " +
            $"ReconnectDelaySec={AutomaticRecoveryReconnectDelaySeconds}; " +
            $"VerboseBluetoothDiagnostics={EnableVerboseBluetoothDiagnostics}; " +
            $"Window={_settings.WindowWidth:0}x{_settings.WindowHeight:0}");
        LogOscConfiguration(reason);
    }

    /// <summary>
    /// The addresses are logged trimmed, exactly as HandleReadingAsync sends them. The endpoint is
    /// always localhost on the current port.
    /// </summary>
    private void LogOscConfiguration(string reason)
    {
        _activityLogWriter.WriteDiagnostic(
            "OSC",
            $"{reason}. Endpoint=127.0.0.1:{VrChatPort}; " +
            $"Int=/avatar/parameters/{HrIntAddress.Trim()}; " +
            $"Float=/avatar/parameters/{HrFloatAddress.Trim()}; " +
            $"NormalizationRange={HeartRateRangeMin}-{HeartRateRangeMax}");
    }

    /// <summary>
    /// Writes a summary line, then one line per device numbered from 1. When the list is empty it
    /// writes a single explicit note instead.
    /// </summary>
    private void LogDetectedDevices(string reason, IReadOnlyList<HeartRateDeviceInfo> devices)
    {
        _activityLogWriter.WriteDiagnostic(
            "DEVICE",
            $"Device refresh completed. Reason={reason}; Count={devices.Count}; " +
            $"Selected={FormatDeviceLabel(SelectedDevice)}");

        if (devices.Count == 0)
        {
            _activityLogWriter.WriteDiagnostic("DEVICE", "No paired Bluetooth heart rate devices were found.");
            return;
        }

        for (var index = 0; index < devices.Count; index++)
        {
            var device = devices[index];
            _activityLogWriter.WriteDiagnostic(
                "DEVICE",
                $"[{index + 1}] Name=\"{device.Name}\"; Display=\"{device.DisplayName}\"; Id={device.Id}");
        }
    }

    /// <summary>
    /// Builds the label from the saved settings. Both fields blank gives "(none)". A blank name
    /// with an Id gives "(unnamed)" plus the Id. A name without an Id shows Id=(none).
    /// </summary>
    private string FormatSavedDeviceLabel()
    {
        if (string.IsNullOrWhiteSpace(_settings.SelectedBluetoothDeviceId) &&
            string.IsNullOrWhiteSpace(_settings.SelectedBluetoothDeviceName))
        {
            return "(none)";
        }

        var name = string.IsNullOrWhiteSpace(_settings.SelectedBluetoothDeviceName)
            ? "(unnamed)"
            : _settings.SelectedBluetoothDeviceName.Trim();
        var id = string.IsNullOrWhiteSpace(_settings.SelectedBluetoothDeviceId)
            ? "(none)"
            : _settings.SelectedBluetoothDeviceId;
        return $"\"{name}\" (Id={id})";
    }

    private static string FormatDeviceLabel(HeartRateDeviceInfo? device)
    {
        return device is null
            ? "(none)"
            : $"\"{device.Name}\" (Id={device.Id})";
    }

    /// <summary>
    /// Wraps an argument in quotes only if it contains a space. Other characters are left as they
    /// are.
    /// </summary>
    private static string FormatCommandLineArgument(string argument)
    {
        return argument.Contains(' ', StringComparison.Ordinal)
            ? "\"" + argument + "\""
            : argument;
    }

    /// <summary>
    /// Clears the error window and requires a new live reading before errors count again. It runs
    /// on reconnect, disconnect, service replacement and any change to the recovery settings, so
    /// errors recorded under older conditions never trigger a recovery.
    /// </summary>
    private void ResetSensorErrorTracking()
    {
        _sensorErrorTimestampsUtc.Clear();
        _hasSeenLiveSensorDataSinceReconnect = false;
        _hasLoggedAutomaticRecoveryCooldownSkip = false;
    }

    /// <summary>
    /// Only the first live reading after a reset does any work: it clears the queue and arms error
    /// counting. Later readings return early. Errors that fall between good readings therefore keep
    /// adding up until they age out of the window.
    /// </summary>
    private void MarkLiveSensorDataAvailable()
    {
        if (_hasSeenLiveSensorDataSinceReconnect)
        {
            return;
        }

        _sensorErrorTimestampsUtc.Clear();
        _hasSeenLiveSensorDataSinceReconnect = true;
        if (EnableAutomaticRecovery)
        {
            _activityLogWriter.WriteDiagnostic(
                "RECOVERY",
                "Live BPM data resumed. Automatic recovery error counter reset.");
        }
    }

    /// <summary>
    /// Counts one sensor error toward automatic recovery. It does nothing when there is no service,
    /// recovery is off, test mode is on, the connection is paused, the object is disposed, a
    /// recovery is already running, or no live data has arrived since the last reset. It then
    /// checks the cooldown, trims the window, and schedules a recovery once the count reaches the
    /// threshold.
    /// </summary>
    private void TrackSensorErrorForAutomaticRecovery(string message)
    {
        if (_service is null ||
            !EnableAutomaticRecovery ||
            IsTestModeActive ||
            IsConnectionPaused ||
            _isDisposed ||
            _isAutomaticRecoveryInProgress ||
            !_hasSeenLiveSensorDataSinceReconnect)
        {
            return;
        }

        var nowUtc = DateTime.UtcNow;
        // Example: the last recovery was at t=0 and the cooldown is 3 minutes. An error at t=90s
        // leaves 1:30 of cooldown, so the error is ignored and the skip is logged once.
        var remainingCooldown = _lastAutomaticRecoveryAtUtc + AutomaticRecoveryCooldownDuration - nowUtc;
        if (_lastAutomaticRecoveryAtUtc != DateTime.MinValue && remainingCooldown > TimeSpan.Zero)
        {
            if (!_hasLoggedAutomaticRecoveryCooldownSkip)
            {
                _activityLogWriter.WriteDiagnostic(
                    "RECOVERY",
                    "Automatic recovery is in cooldown. Ignoring sensor errors for " +
                    remainingCooldown.ToString("mm\\:ss", CultureInfo.InvariantCulture) + ".");
                _hasLoggedAutomaticRecoveryCooldownSkip = true;
            }

            return;
        }
        // The cooldown has passed, so the flag is cleared and the next cooldown can log its skip
        // message again.
        _hasLoggedAutomaticRecoveryCooldownSkip = false;

        // Trims before adding. Example with a threshold of 5 and a 3-minute window: errors at
        // 0:00, 0:40, 1:20, 2:00 and 2:40 reach 5/5 and trigger a recovery. If the fifth came at
        // 3:10 instead, the 0:00 entry (3:10 old) would be removed first, leaving 4/5.
        TrimSensorErrorWindow(nowUtc);
        _sensorErrorTimestampsUtc.Enqueue(nowUtc);
        _activityLogWriter.WriteDiagnostic(
            "RECOVERY",
            $"Sensor read errors in the last {AutomaticRecoveryErrorWindowDuration.TotalMinutes:0} minutes: " +
            $"{_sensorErrorTimestampsUtc.Count}/{EffectiveAutomaticRecoveryErrorThreshold}.");

        if (_sensorErrorTimestampsUtc.Count < EffectiveAutomaticRecoveryErrorThreshold)
        {
            return;
        }

        // State is settled before the async recovery starts. The queue is emptied, a fresh live
        // reading is required, new errors are blocked, and the cooldown clock starts at this
        // moment.
        _sensorErrorTimestampsUtc.Clear();
        _hasSeenLiveSensorDataSinceReconnect = false;
        _isAutomaticRecoveryInProgress = true;
        _lastAutomaticRecoveryAtUtc = nowUtc;
        _hasLoggedAutomaticRecoveryCooldownSkip = false;
        _activityLogWriter.WriteDiagnostic(
            "RECOVERY",
            $"Automatic recovery scheduled after {EffectiveAutomaticRecoveryErrorThreshold} sensor read errors " +
            $"within {AutomaticRecoveryErrorWindowDuration.ToString("mm\\:ss", CultureInfo.InvariantCulture)}. " +
            $"Device={FormatDeviceLabel(SelectedDevice)}; LastError={message}");
        SetLastMessage("Repeated sensor read errors detected. Restarting the connection automatically.");
        // Deliberately not awaited, because this runs inside the UI-side reading handler.
        // RunAutomaticRecoveryAsync catches its own exceptions.
        _ = RunAutomaticRecoveryAsync(message);
    }

    /// <summary>
    /// Waits for the runtime gate. It then checks the conditions again, shows a recovering state,
    /// removes the watchdog, calls Cleanup, waits the reconnect delay, checks once more, recreates
    /// the watchdog and asks the same service to reconnect. The device and mode stay as they are;
    /// only the connection is restarted.
    /// </summary>
    private async Task RunAutomaticRecoveryAsync(string lastError)
    {
        // Records whether the gate was actually taken, so the finally block releases it only then.
        // A cancelled WaitAsync throws before this flag is set.
        var hasRuntimeChangeGate = false;
        try
        {
            await _runtimeChangeGate.WaitAsync(_disposeCts.Token);
            hasRuntimeChangeGate = true;

            // State may have changed while waiting for the gate, for example the user paused,
            // switched to test mode or turned recovery off. In that case nothing is torn down.
            if (_service is null ||
                !EnableAutomaticRecovery ||
                IsTestModeActive ||
                IsConnectionPaused ||
                _isDisposed)
            {
                _activityLogWriter.WriteDiagnostic(
                    "RECOVERY",
                    "Automatic recovery was canceled before reconnect because the runtime state changed.");
                return;
            }

            // Arguments: connection issue shown, not paused, and both Reconnect and Disconnect
            // disabled while recovery owns the connection.
            ApplyConnectionUiState("Reconnecting", true, false, false, false);
            StatusDetail = "Restarting sensor after repeated read errors";
            SensorDataStatusText = "Recovering";
            LastUpdateText = "Recovery in progress";
            HeartRateText = "Starting...";
            BatteryLevelText = "Detecting...";
            _lastLoggedBatteryLevel = null;
            NormalizedPercent = 0;
            NormalizedText = "0.00";
            // The watchdog is dropped before Cleanup. Setting it to null lets EnsureWatchdog build
            // a new one after the delay.
            _watchdog?.Dispose();
            _watchdog = null;
            _service.Cleanup();
            _activityLogWriter.WriteDiagnostic(
                "RECOVERY",
                $"Automatic disconnect completed. Waiting {AutomaticRecoveryReconnectDelayDuration.TotalSeconds:0} seconds before reconnect.");

            // The delay ends early only on disposal. The conditions are checked again afterwards,
            // because the user may have paused or changed mode during the wait.
            await Task.Delay(AutomaticRecoveryReconnectDelayDuration, _disposeCts.Token);
            if (_service is null ||
                !EnableAutomaticRecovery ||
                IsTestModeActive ||
                IsConnectionPaused ||
                _isDisposed)
            {
                _activityLogWriter.WriteDiagnostic(
                    "RECOVERY",
                    "Automatic recovery stopped before reconnect because the runtime state changed.");
                // The sensor is already cleaned up, so Reconnect is offered to start it again.
                ApplyConnectionUiState("Connection issue", true, false, true, false);
                return;
            }

            EnsureWatchdog();
            _activityLogWriter.WriteDiagnostic(
                "RECOVERY",
                "Automatic reconnect started. Device=" + FormatDeviceLabel(SelectedDevice) +
                "; LastError=" + lastError);
            await _service.ReconnectAsync(_disposeCts.Token);
            _activityLogWriter.WriteDiagnostic(
                "RECOVERY",
                "Automatic reconnect command completed. Device=" + FormatDeviceLabel(SelectedDevice));
        }
        catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Automatic recovery failed", exception);
            SetLastMessage("Automatic recovery failed: " + exception.Message);
            ApplyConnectionUiState("Connection issue", true, false, true, false);
        }
        finally
        {
            // Releases the gate and clears the in-progress flag on every path, except that a gate
            // already disposed by Dispose is left alone. Error counting starts again only once live
            // data returns and the cooldown has passed.
            if (hasRuntimeChangeGate && !_isDisposed)
            {
                _runtimeChangeGate.Release();
            }

            _isAutomaticRecoveryInProgress = false;
        }
    }

    /// <summary>
    /// Removes entries strictly older than the window, so an entry exactly one window old is kept.
    /// The loop stops at the first entry still inside the window.
    /// </summary>
    private void TrimSensorErrorWindow(DateTime nowUtc)
    {
        while (_sensorErrorTimestampsUtc.Count > 0 &&
               nowUtc - _sensorErrorTimestampsUtc.Peek() > AutomaticRecoveryErrorWindowDuration)
        {
            _sensorErrorTimestampsUtc.Dequeue();
        }
    }

    /// <summary>
    /// The display properties have private setters, so only this view model changes them. Bindings
    /// read them through change notifications.
    /// </summary>
    public string HeartRateText
    {
        get => _heartRateText;
        private set => SetProperty(ref _heartRateText, value);
    }

    public string ConnectionState
    {
        get => _connectionState;
        private set => SetProperty(ref _connectionState, value);
    }

    public string StatusDetail
    {
        get => _statusDetail;
        private set => SetProperty(ref _statusDetail, value);
    }

    public string SensorDataStatusText
    {
        get => _sensorDataStatusText;
        private set => SetProperty(ref _sensorDataStatusText, value);
    }

    public string LastUpdateText
    {
        get => _lastUpdateText;
        private set => SetProperty(ref _lastUpdateText, value);
    }

    public string RuntimeModeText
    {
        get => _runtimeModeText;
        private set => SetProperty(ref _runtimeModeText, value);
    }

    public string BatteryLevelText
    {
        get => _batteryLevelText;
        private set => SetProperty(ref _batteryLevelText, value);
    }

    public string LastMessage
    {
        get => _lastMessage;
        private set => SetProperty(ref _lastMessage, value);
    }

    public double NormalizedPercent
    {
        get => _normalizedPercent;
        private set => SetProperty(ref _normalizedPercent, value);
    }

    public string NormalizedText
    {
        get => _normalizedText;
        private set => SetProperty(ref _normalizedText, value);
    }

    public string AvailableDevicesStatus
    {
        get => _availableDevicesStatus;
        private set => SetProperty(ref _availableDevicesStatus, value);
    }

    /// <summary>
    /// Computed rather than stored. The UseTestMode setter raises its change notification by hand.
    /// </summary>
    public bool IsBluetoothDeviceSelectionEnabled => !UseTestMode && !_forceTestMode;

    public bool HasConnectionIssue
    {
        get => _hasConnectionIssue;
        private set => SetProperty(ref _hasConnectionIssue, value);
    }

    public bool IsConnectionPaused
    {
        get => _isConnectionPaused;
        private set => SetProperty(ref _isConnectionPaused, value);
    }

    /// <summary>
    /// The setter is bound to the device picker. Before initialization, in test mode, or during a
    /// refresh it only stores the value. Otherwise it recomputes the dirty state and, if the new
    /// device is not the active one, starts a service switch.
    /// </summary>
    public HeartRateDeviceInfo? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            if (!SetProperty(ref _selectedDevice, value))
            {
                return;
            }

            if (!_isInitialized || IsTestModeActive || _isRefreshingDevices)
            {
                return;
            }

            UpdateDeviceSelectionDirtyState();

            if (value is null)
            {
                StatusDetail = "Choose a paired Bluetooth sensor";
                return;
            }

            // Picking the device that is already active only updates the detail text and does not
            // reconnect.
            if (string.Equals(_activeBluetoothDeviceId, value.Id, StringComparison.Ordinal))
            {
                StatusDetail = "Using " + value.Name;
                return;
            }

            StatusDetail = "Switching to " + value.Name;
            SetLastMessage("Switching sensor connection to " + value.DisplayName + ".");
            // Not awaited. ApplySelectedDeviceChangeAsync checks the selection again, and failures
            // end up in the error handler of ExecuteRuntimeChangeAsync.
            _ = ApplySelectedDeviceChangeAsync();
        }
    }

    /// <summary>
    /// Runs once; later calls return immediately. The order is: refresh the list (which selects the
    /// remembered device or the first one), take that selection as the saved baseline, then start
    /// the service for it. Failures are logged and rethrown to the caller.
    /// </summary>
    public async Task InitializeAsync()
    {
        try
        {
            if (_isInitialized)
            {
                return;
            }

            // Set before the awaits, so a second call made during startup returns at once instead
            // of starting a second service.
            _isInitialized = true;
            _activityLogWriter.WriteDiagnostic("APP", "Initialization started.");
            await RefreshDevicesAsync("startup");
            CaptureCurrentDeviceSelectionAsSaved();
            await ReplaceServiceAsync();
            _activityLogWriter.WriteDiagnostic("APP", "Initialization completed.");
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Application initialization failed", exception);
            throw;
        }
    }

    /// <summary>
    /// Restarts the connection when the user asks. It returns with only a log line when there is no
    /// service or test mode is on. If the selected device differs from the one the service was
    /// built for, the service is replaced instead of reconnected. Failures are logged and rethrown.
    /// </summary>
    public async Task ReconnectAsync()
    {
        try
        {
            if (_service is null)
            {
                _activityLogWriter.WriteDiagnostic(
                    "CONNECTION",
                    "Reconnect requested, but no heart rate service is active yet.");
                return;
            }

            if (IsTestModeActive)
            {
                _activityLogWriter.WriteDiagnostic(
                    "CONNECTION",
                    "Reconnect requested, but test mode is active.");
                return;
            }

            _activityLogWriter.WriteDiagnostic(
                "CONNECTION",
                "Reconnect requested. ActiveDevice=" + FormatDeviceLabel(SelectedDevice));
            SetLastMessage("Reconnecting to the heart rate source.");
            // Arguments: no issue shown, not paused, and both actions disabled until a reading or
            // an error sets them again.
            ApplyConnectionUiState("Reconnecting", false, false, false, false);
            ResetRuntimeDisplayForReconnect();
            // Disconnect removed the watchdog, so it is rebuilt here before the connection
            // restarts.
            EnsureWatchdog();

            if (!IsTestModeActive &&
                !string.Equals(_activeBluetoothDeviceId, SelectedDevice?.Id, StringComparison.Ordinal))
            {
                await ReplaceServiceAsync();
                return;
            }

            await _service.ReconnectAsync(_disposeCts.Token);
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Reconnect failed", exception);
            throw;
        }
    }

    /// <summary>
    /// Pauses streaming without disposing the service. It drops the watchdog, calls Cleanup and
    /// shows the paused state. Reconnect stays available; Disconnect does not. While paused,
    /// battery reports and error counting are both suppressed.
    /// </summary>
    public void Disconnect()
    {
        if (_service is null)
        {
            _activityLogWriter.WriteDiagnostic(
                "CONNECTION",
                "Disconnect requested, but no heart rate service is active.");
            return;
        }

        if (IsTestModeActive)
        {
            _activityLogWriter.WriteDiagnostic(
                "CONNECTION",
                "Disconnect requested, but test mode is active.");
            return;
        }

        _watchdog?.Dispose();
        _watchdog = null;
        _service.Cleanup();
        HeartRateText = "--";
        // Arguments: no issue shown, paused, Reconnect enabled, Disconnect disabled.
        ApplyConnectionUiState("Paused", false, true, true, false);
        StatusDetail = "Streaming paused by user";
        SensorDataStatusText = "Stopped";
        LastUpdateText = "Paused";
        BatteryLevelText = "--";
        _lastLoggedBatteryLevel = null;
        ResetSensorErrorTracking();
        NormalizedPercent = 0;
        NormalizedText = "0.00";

        SetLastMessage("Sensor disconnected manually. Click Reconnect Sensor to start again.");
        _activityLogWriter.WriteDiagnostic(
            "CONNECTION",
            "Disconnect requested by user. ActiveDevice=" + FormatDeviceLabel(SelectedDevice));
    }

    /// <summary>
    /// Reloads the paired device list and reselects a device. Test mode skips discovery. The saved
    /// baseline is updated only when the user has no pending device choice, and failures are logged
    /// and rethrown.
    /// </summary>
    public async Task RefreshDevicesAsync(string reason = "manual")
    {
        try
        {
            _activityLogWriter.WriteDiagnostic(
                "DEVICE",
                "Device refresh started. Reason=" + reason + ".");

            if (IsTestModeActive)
            {
                AvailableDevicesStatus = "Bluetooth device list is disabled in test mode.";
                _activityLogWriter.WriteDiagnostic(
                    "DEVICE",
                    "Device refresh skipped because test mode is active. Reason=" + reason + ".");
                return;
            }

            // The current selection comes first, so a refresh keeps the user's unsaved pick. The
            // saved Id is used only when nothing is selected yet.
            var rememberedId = SelectedDevice?.Id ?? _settings.SelectedBluetoothDeviceId;
            var devices = await BluetoothHeartRateDeviceDiscovery.GetAvailableDevicesAsync(_disposeCts.Token);
            AvailableDevices.Clear();
            foreach (var device in devices)
            {
                AvailableDevices.Add(device);
            }

            // The flag stops the SelectedDevice setter from starting a switch while the list is
            // being rebuilt. The finally block resets it even if the setter throws.
            _isRefreshingDevices = true;
            try
            {
                // Uses the remembered device if it is present, otherwise the first device,
                // otherwise null for an empty list.
                SelectedDevice = AvailableDevices.FirstOrDefault(device =>
                    string.Equals(device.Id, rememberedId, StringComparison.Ordinal)) ?? AvailableDevices.FirstOrDefault();
            }
            finally
            {
                _isRefreshingDevices = false;
            }

            AvailableDevicesStatus = AvailableDevices.Count switch
            {
                0 => "No paired heart rate devices found.",
                1 => "1 paired heart rate device found.",
                _ => $"{AvailableDevices.Count} paired heart rate devices found."
            };

            // Before initialization, or when there is no pending user choice, the device just
            // picked becomes the baseline, so falling back to the first device does not look like
            // an unsaved change. A pending choice is instead compared again against the existing
            // baseline.
            if (!_isInitialized)
            {
                CaptureCurrentDeviceSelectionAsSaved();
            }
            else if (_isDeviceSelectionDirty)
            {
                UpdateDeviceSelectionDirtyState();
            }
            else
            {
                CaptureCurrentDeviceSelectionAsSaved();
            }

            LogDetectedDevices(reason, devices);

            // Given the fallback above, SelectedDevice is null only when the list is empty. The
            // user is told about it only if a device name had been saved.
            if (SelectedDevice is null &&
                !string.IsNullOrWhiteSpace(_settings.SelectedBluetoothDeviceName))
            {
                SetLastMessage(
                    "Previously selected device \"" + _settings.SelectedBluetoothDeviceName +
                    "\" is not currently available.");
            }
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Device refresh failed. Reason=" + reason, exception);
            throw;
        }
    }

    /// <summary>
    /// Replaces the heart rate source. It disposes the old one, builds a test or Bluetooth service,
    /// subscribes, creates a watchdog, records the active Id, resets error tracking and the
    /// display, and then starts the service. The mode and device change paths call it under the
    /// runtime gate; InitializeAsync calls it directly.
    /// </summary>
    private async Task ReplaceServiceAsync()
    {
        _activityLogWriter.WriteDiagnostic(
            "RUNTIME",
            $"Preparing heart rate service. Mode={(IsTestModeActive ? "Test" : "Bluetooth")}; " +
            $"SelectedDevice={FormatDeviceLabel(SelectedDevice)}");

        if (_service is not null)
        {
            DisposeCurrentService();
        }

        // The Bluetooth service gets the selected Id and name, both null when nothing is selected.
        // It also gets this object as its diagnostics sink.
        _service = IsTestModeActive
            ? new TestHeartRateService()
            : new BluetoothHeartRateService(
                SelectedDevice?.Id,
                SelectedDevice?.Name,
                this);

        // Handlers are attached before the service is started, so a reading raised during startup
        // is not missed.
        _service.HeartRateUpdated += Service_HeartRateUpdated;
        _service.BatteryLevelUpdated += Service_BatteryLevelUpdated;
        EnsureWatchdog();
        // In test mode the active Id is null. Selecting any device later therefore does not count
        // as the active one.
        _activeBluetoothDeviceId = IsTestModeActive ? null : SelectedDevice?.Id;
        _lastLoggedBatteryLevel = null;
        ResetSensorErrorTracking();
        HeartRateText = "Starting...";
        BatteryLevelText = IsTestModeActive ? "N/A" : "Detecting...";
        ApplyConnectionUiState("Connecting", false, false, false, false);
        StatusDetail = IsTestModeActive
            ? "Starting built-in BPM generator"
            : SelectedDevice is null
                ? "Searching for a paired Bluetooth sensor"
                : "Connecting to " + SelectedDevice.Name;
        SensorDataStatusText = "Waiting for BPM";
        LastUpdateText = "No BPM yet";
        SetLastMessage(IsTestModeActive
            ? "Test mode is generating sample BPM values."
            : SelectedDevice is null
                ? "Searching for the first paired Bluetooth heart rate service."
                : "Trying to connect to " + SelectedDevice.DisplayName + ".");
        RuntimeModeText = IsTestModeActive ? "Built-in test generator" : "Bluetooth sensor";
        LogOscConfiguration("Runtime configuration");

        await _service.InitiateDefaultAsync(_disposeCts.Token);
        _activityLogWriter.WriteDiagnostic(
            "RUNTIME",
            $"Heart rate service started. Implementation={_service.GetType().Name}; " +
            $"Mode={(IsTestModeActive ? "Test" : "Bluetooth")}; ActiveDevice={FormatDeviceLabel(SelectedDevice)}");
    }

    /// <summary>
    /// Applies a test mode toggle under the runtime gate. Going to Bluetooth refreshes the device
    /// list first, so the new service can use a real selection. Going to test mode only updates the
    /// list status. Either way the service is rebuilt.
    /// </summary>
    private async Task ApplyModeChangeAsync()
    {
        _activityLogWriter.WriteDiagnostic(
            "RUNTIME",
            $"Mode change requested. UseTestMode={IsTestModeActive}; SelectedDevice={FormatDeviceLabel(SelectedDevice)}");

        await ExecuteRuntimeChangeAsync(async () =>
        {
            if (!IsTestModeActive)
            {
                await RefreshDevicesAsync("mode-change");
            }
            else
            {
                AvailableDevicesStatus = "Bluetooth device list is disabled in test mode.";
                _activityLogWriter.WriteDiagnostic("DEVICE", "Device list hidden because test mode was enabled.");
            }
            await ReplaceServiceAsync();
        });
    }

    /// <summary>
    /// Returns without taking the gate when there is nothing to switch: no selection, test mode, or
    /// the device already active. Otherwise it rebuilds the service under the gate.
    /// </summary>
    private async Task ApplySelectedDeviceChangeAsync()
    {
        if (SelectedDevice is null ||
            IsTestModeActive ||
            string.Equals(_activeBluetoothDeviceId, SelectedDevice.Id, StringComparison.Ordinal))
        {
            return;
        }

        _activityLogWriter.WriteDiagnostic(
            "DEVICE",
            $"Device change requested. Selected={FormatDeviceLabel(SelectedDevice)}; " +
            $"PreviousActiveId={_activeBluetoothDeviceId ?? "(none)"}");

        await ExecuteRuntimeChangeAsync(ReplaceServiceAsync);
    }

    /// <summary>
    /// Runs a service-changing operation under the runtime gate and skips it after disposal. Both
    /// actions are disabled while it runs. Any failure other than disposal cancellation puts the UI
    /// into an error state, in which Reconnect is offered only if a service object still exists.
    /// </summary>
    private async Task ExecuteRuntimeChangeAsync(Func<Task> operation)
    {
        try
        {
            await _runtimeChangeGate.WaitAsync(_disposeCts.Token);
            try
            {
                if (_isDisposed)
                {
                    return;
                }

                UpdateConnectionActionAvailability(false, false);
                await operation();
            }
            finally
            {
                // Dispose may have disposed the gate while the operation ran.
                if (!_isDisposed)
                {
                    _runtimeChangeGate.Release();
                }
            }
        }
        catch (OperationCanceledException) when (_disposeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Runtime change failed", exception);
            HeartRateText = "ERR";
            StatusDetail = "Could not apply runtime settings";
            SensorDataStatusText = "Error";
            BatteryLevelText = "N/A";
            NormalizedPercent = 0;
            NormalizedText = "0.00";
            SetLastMessage(exception.Message);
            ApplyConnectionUiState("Connection issue", true, false, _service is not null, false);
        }
    }

    /// <summary>
    /// Sets the connection state, issue flag and pause flag together with the Reconnect and
    /// Disconnect availability. The argument order is connection state, issue, paused, can
    /// reconnect, can disconnect.
    /// </summary>
    private void ApplyConnectionUiState(string connectionState, bool hasConnectionIssue, bool isConnectionPaused, bool canReconnect, bool canDisconnect)
    {
        ConnectionState = connectionState;
        HasConnectionIssue = hasConnectionIssue;
        IsConnectionPaused = isConnectionPaused;
        UpdateConnectionActionAvailability(canReconnect, canDisconnect);
    }

    /// <summary>
    /// Puts the display back to its waiting state and resets the battery log value and error
    /// tracking. This prepares a manual reconnect.
    /// </summary>
    private void ResetRuntimeDisplayForReconnect()
    {
        StatusDetail = "Restarting sensor connection";
        SensorDataStatusText = "Waiting for BPM";
        LastUpdateText = "No BPM yet";
        HeartRateText = "Starting...";
        BatteryLevelText = IsTestModeActive ? "N/A" : "Detecting...";
        _lastLoggedBatteryLevel = null;
        ResetSensorErrorTracking();
        NormalizedPercent = 0;
        NormalizedText = "0.00";
    }

    /// <summary>
    /// Detaches the handlers first so the old instance can no longer deliver readings, then
    /// disposes the watchdog and the service and clears both fields.
    /// </summary>
    private void DisposeCurrentService()
    {
        UnsubscribeFromServiceEvents(_service);
        _watchdog?.Dispose();
        _watchdog = null;
        _service?.Dispose();
        _service = null;
    }

    /// <summary>
    /// Updates the two flags and raises CanExecuteChanged only when one of them actually changed,
    /// which avoids needless command requery on every reading.
    /// </summary>
    private void UpdateConnectionActionAvailability(bool canReconnect, bool canDisconnect)
    {
        var notifiedStateChange = false;
        if (_canReconnect != canReconnect)
        {
            _canReconnect = canReconnect;
            notifiedStateChange = true;
        }

        if (_canDisconnect != canDisconnect)
        {
            _canDisconnect = canDisconnect;
            notifiedStateChange = true;
        }

        if (notifiedStateChange)
        {
            _reconnectCommand.NotifyCanExecuteChanged();
            _disconnectCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Creates a watchdog only when a service exists and none is running, so calling this again is
    /// harmless. It passes a 10-second span, the service, this sink and a callback. The callback
    /// hands each message to the UI dispatcher without waiting for it.
    /// </summary>
    private void EnsureWatchdog()
    {
        if (_service is null || _watchdog is not null)
        {
            return;
        }

        _watchdog = new HeartRateWatchdog(
            TimeSpan.FromSeconds(10),
            _service,
            this,
            message =>
            {
                _ = _uiDispatcher.InvokeAsync(() => SetLastMessage(message));
            });
    }

    /// <summary>
    /// Events from a service that has already been replaced are dropped. The reading is processed
    /// without blocking whatever raised the event.
    /// </summary>
    private void Service_HeartRateUpdated(object? sender, HeartRateReading reading)
    {
        if (!ReferenceEquals(sender, _service))
        {
            return;
        }

        _ = HandleReadingAsync(reading);
    }

    /// <summary>
    /// Drops events from a service that has been replaced and applies the level on the UI
    /// dispatcher, because ApplyBatteryLevel updates bound state.
    /// </summary>
    private void Service_BatteryLevelUpdated(object? sender, int? batteryLevel)
    {
        if (!ReferenceEquals(sender, _service))
        {
            return;
        }

        _ = _uiDispatcher.InvokeAsync(() => ApplyBatteryLevel(batteryLevel));
    }

    /// <summary>
    /// Sends the int and float OSC messages first and only then updates the display on the UI
    /// dispatcher, so the screen shows a reading only after it was sent. A send failure shows an
    /// OSC error state in which Disconnect stays available.
    /// </summary>
    private async Task HandleReadingAsync(HeartRateReading reading)
    {
        try
        {
            var (bpm, normalized) = CreateOscValues(reading);
            await _oscClient.SendIntAsync("/avatar/parameters/" + HrIntAddress.Trim(), bpm);
            await _oscClient.SendFloatAsync("/avatar/parameters/" + HrFloatAddress.Trim(), normalized);

            await _uiDispatcher.InvokeAsync(() => ApplyReading(reading, normalized));
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("OSC transmission failed", exception);
            await _uiDispatcher.InvokeAsync(() =>
            {
                ApplyConnectionUiState("OSC error", true, false, false, true);
                StatusDetail = "Could not send OSC to VRChat";
                SetLastMessage(exception.Message);
            });
        }
    }

    /// <summary>
    /// Sends zeros for a zero BPM, no contact or an error. Otherwise it scales linearly within the
    /// BPM range. Example with a range of 60 to 180: 120 gives (120-60)/120 = 0.5, 50 gives 0 and
    /// 200 gives 1. The division runs only when min &lt; bpm &lt; max, which needs min &lt; max, so
    /// it never divides by zero.
    /// </summary>
    private (int Bpm, float Normalized) CreateOscValues(HeartRateReading reading)
    {
        var bpm = reading.BeatsPerMinute;
        if (bpm == 0 || reading.Status == ContactSensorStatus.NoContact || reading.IsError)
        {
            return (0, 0.0f);
        }

        var min = HeartRateRangeMin;
        var max = HeartRateRangeMax;
        var normalized = bpm <= min ? 0.0f : bpm >= max ? 1.0f : (float)(bpm - min) / (max - min);
        return (bpm, normalized);
    }

    /// <summary>
    /// Handles one reading in one of three branches: error, no live value, or streaming. Each
    /// branch compares the previous ConnectionState string, so its log line and message are written
    /// once when that state is entered, not for every reading.
    /// </summary>
    private void ApplyReading(HeartRateReading reading, float normalized)
    {
        var previousConnectionState = ConnectionState;
        if (reading.IsError)
        {
            // Only the first error of a run logs and sets the message. Later errors still update
            // the display and still count toward recovery.
            var alreadyHandlingConnectionIssue = previousConnectionState == "Connection issue";
            HeartRateText = "ERR";
            BatteryLevelText = "N/A";
            _lastLoggedBatteryLevel = null;
            ApplyConnectionUiState("Connection issue", true, false, true, false);
            StatusDetail = "Could not start heart rate sensor";
            SensorDataStatusText = "Error";
            NormalizedPercent = 0;
            NormalizedText = "0.00";
            if (!alreadyHandlingConnectionIssue)
            {
                _activityLogWriter.WriteDiagnostic(
                    "SENSOR",
                    "Sensor error. Message=" + (reading.Error ?? "Unknown error"));
                SetLastMessage(reading.Error ?? "Unknown error");
            }

            // Called for every error reading, including those whose message was held back above.
            // This is how repeated errors add up.
            TrackSensorErrorForAutomaticRecovery(reading.Error ?? "Unknown error");
            return;
        }

        var bpm = reading.BeatsPerMinute;
        // A zero BPM or a no-contact status means the sensor is connected but not delivering a
        // value. The issue flag is raised and Disconnect stays available.
        if (bpm == 0 || reading.Status == ContactSensorStatus.NoContact)
        {
            var wasWaitingForReading = previousConnectionState == "Waiting for BPM";
            HeartRateText = "--";
            ApplyConnectionUiState("Waiting for BPM", true, false, false, true);
            StatusDetail = "Sensor connected, but no live BPM reading yet";
            SensorDataStatusText = "No live BPM";
            NormalizedPercent = 0;
            NormalizedText = "0.00";
            if (!wasWaitingForReading)
            {
                _activityLogWriter.WriteDiagnostic(
                    "SENSOR",
                    $"Waiting for a live BPM reading. ContactStatus={reading.Status}; RawBpm={bpm}");
                SetLastMessage($"No contact reading detected. BPM={bpm}.");
            }
            return;
        }

        // Entering the streaming state logs the first BPM and the OSC targets once. Later readings
        // only update the numbers.
        var wasStreaming = previousConnectionState == "Streaming";
        HeartRateText = bpm.ToString(CultureInfo.InvariantCulture);
        ApplyConnectionUiState("Streaming", false, false, false, true);
        StatusDetail = $"Sending OSC to localhost:{VrChatPort}";
        SensorDataStatusText = "Receiving BPM";
        LastUpdateText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // The progress value is the float times 100. For example, 0.5 becomes 50.
        NormalizedPercent = normalized * 100;
        NormalizedText = normalized.ToString("0.00", CultureInfo.InvariantCulture);
        // The first live reading after a reset arms error counting for automatic recovery.
        MarkLiveSensorDataAvailable();

        if (!wasStreaming)
        {
            _activityLogWriter.WriteDiagnostic(
                "SENSOR",
                $"Live heart rate stream detected. BPM={bpm}; ContactStatus={reading.Status}");
            _activityLogWriter.WriteDiagnostic(
                "OSC",
                $"OSC output active. Endpoint=127.0.0.1:{VrChatPort}; " +
                $"Int=/avatar/parameters/{HrIntAddress.Trim()}={bpm}; " +
                $"Float=/avatar/parameters/{HrFloatAddress.Trim()}={normalized.ToString("0.00", CultureInfo.InvariantCulture)}");
            SetLastMessage($"Receiving heart rate data. Current BPM is {bpm}.");
        }
    }

    /// <summary>
    /// Ignored while paused, so the paused display keeps its "--". Values are clamped to 0..100;
    /// for example, 130 shows as 100%. Null shows N/A. Only a value that differs from the last one
    /// logged is written to the log.
    /// </summary>
    private void ApplyBatteryLevel(int? batteryLevel)
    {
        if (IsConnectionPaused)
        {
            return;
        }

        var normalized = batteryLevel is { } value
            ? Math.Clamp(value, 0, 100)
            : (int?)null;

        if (normalized != _lastLoggedBatteryLevel)
        {
            _activityLogWriter.WriteDiagnostic(
                "BATTERY",
                normalized is { } batteryValue
                    ? $"Battery level updated. Value={batteryValue}%"
                    : "Battery level unavailable for the active sensor.");
            _lastLoggedBatteryLevel = normalized;
        }

        BatteryLevelText = normalized is { } currentValue
            ? $"{currentValue}%"
            : "N/A";
    }

    /// <summary>
    /// Shows how the two range ends map to the float output. The range setters raise its change
    /// notification.
    /// </summary>
    public string OscFloatScaleText => $"{HeartRateRangeMin} BPM -> 0.00, {HeartRateRangeMax} BPM -> 1.00";

    /// <summary>
    /// The theme is applied as soon as it is selected, as a preview. It is written to disk only by
    /// SaveSettingsAsync.
    /// </summary>
    public AppThemeMode SelectedTheme
    {
        get => _selectedTheme;
        set
        {
            if (_selectedTheme == value)
            {
                return;
            }

            _selectedTheme = value;
            _themeService.ApplyTheme(value);
            OnPropertyChanged();
            UpdateUnsavedSettingsState();
        }
    }

    /// <summary>
    /// A port change goes to the OSC client immediately, before any save. It also updates both
    /// previews and the unsaved-changes state.
    /// </summary>
    public int VrChatPort
    {
        get => _vrChatPort;
        set
        {
            if (SetProperty(ref _vrChatPort, value))
            {
                OnPropertyChanged(nameof(IntOscPreview));
                OnPropertyChanged(nameof(FloatOscPreview));
                ValidateProperty(nameof(VrChatPort));
                _oscClient.UpdatePort(value);
                UpdateUnsavedSettingsState();
            }
        }
    }

    /// <summary>
    /// The raw text is kept while editing. Sending, saving and the unsaved comparison all use the
    /// trimmed value.
    /// </summary>
    public string HrIntAddress
    {
        get => _hrIntAddress;
        set
        {
            if (SetProperty(ref _hrIntAddress, value))
            {
                OnPropertyChanged(nameof(IntOscPreview));
                ValidateProperty(nameof(HrIntAddress));
                UpdateUnsavedSettingsState();
            }
        }
    }

    public string HrFloatAddress
    {
        get => _hrFloatAddress;
        set
        {
            if (SetProperty(ref _hrFloatAddress, value))
            {
                OnPropertyChanged(nameof(FloatOscPreview));
                ValidateProperty(nameof(HrFloatAddress));
                UpdateUnsavedSettingsState();
            }
        }
    }

    /// <summary>
    /// Both range ends are validated again, because the rule that max must exceed min involves
    /// both. Fixing one end clears the error on the other.
    /// </summary>
    public int HeartRateRangeMin
    {
        get => _heartRateRangeMin;
        set
        {
            if (SetProperty(ref _heartRateRangeMin, value))
            {
                OnPropertyChanged(nameof(OscFloatScaleText));
                ValidateProperty(nameof(HeartRateRangeMin));
                ValidateProperty(nameof(HeartRateRangeMax));
                UpdateUnsavedSettingsState();
            }
        }
    }

    public int HeartRateRangeMax
    {
        get => _heartRateRangeMax;
        set
        {
            if (SetProperty(ref _heartRateRangeMax, value))
            {
                OnPropertyChanged(nameof(OscFloatScaleText));
                ValidateProperty(nameof(HeartRateRangeMin));
                ValidateProperty(nameof(HeartRateRangeMax));
                UpdateUnsavedSettingsState();
            }
        }
    }

    /// <summary>
    /// Turning recovery on or off resets error tracking. Turning it off during a running cycle only
    /// logs the fact; the cycle checks this flag after the gate and again after its delay, and
    /// stops at whichever check comes next.
    /// </summary>
    public bool EnableAutomaticRecovery
    {
        get => _enableAutomaticRecovery;
        set
        {
            if (!SetProperty(ref _enableAutomaticRecovery, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsAutomaticRecoveryConfigurationEnabled));
            ResetSensorErrorTracking();
            UpdateUnsavedSettingsState();

            if (!value && _isAutomaticRecoveryInProgress)
            {
                _activityLogWriter.WriteDiagnostic(
                    "RECOVERY",
                    "Automatic recovery was disabled while a recovery cycle was in progress.");
            }
        }
    }

    /// <summary>
    /// Changing any recovery setting resets the tracked errors, so errors counted under the old
    /// threshold or window cannot trigger a recovery under the new one.
    /// </summary>
    public int AutomaticRecoveryErrorThreshold
    {
        get => _automaticRecoveryErrorThreshold;
        set
        {
            if (SetProperty(ref _automaticRecoveryErrorThreshold, value))
            {
                ResetSensorErrorTracking();
                ValidateProperty(nameof(AutomaticRecoveryErrorThreshold));
                UpdateUnsavedSettingsState();
            }
        }
    }

    public int AutomaticRecoveryWindowMinutes
    {
        get => _automaticRecoveryWindowMinutes;
        set
        {
            if (SetProperty(ref _automaticRecoveryWindowMinutes, value))
            {
                ResetSensorErrorTracking();
                ValidateProperty(nameof(AutomaticRecoveryWindowMinutes));
                UpdateUnsavedSettingsState();
            }
        }
    }

    public int AutomaticRecoveryCooldownMinutes
    {
        get => _automaticRecoveryCooldownMinutes;
        set
        {
            if (SetProperty(ref _automaticRecoveryCooldownMinutes, value))
            {
                ResetSensorErrorTracking();
                ValidateProperty(nameof(AutomaticRecoveryCooldownMinutes));
                UpdateUnsavedSettingsState();
            }
        }
    }

    public int AutomaticRecoveryReconnectDelaySeconds
    {
        get => _automaticRecoveryReconnectDelaySeconds;
        set
        {
            if (SetProperty(ref _automaticRecoveryReconnectDelaySeconds, value))
            {
                ResetSensorErrorTracking();
                ValidateProperty(nameof(AutomaticRecoveryReconnectDelaySeconds));
                UpdateUnsavedSettingsState();
            }
        }
    }

    public bool IsAutomaticRecoveryConfigurationEnabled => EnableAutomaticRecovery;

    public bool EnableVerboseBluetoothDiagnostics
    {
        get => _enableVerboseBluetoothDiagnostics;
        set
        {
            if (!SetProperty(ref _enableVerboseBluetoothDiagnostics, value))
            {
                return;
            }

            UpdateUnsavedSettingsState();
            _activityLogWriter.WriteDiagnostic(
                "APP",
                value
                    ? "Verbose Bluetooth diagnostics enabled."
                    : "Verbose Bluetooth diagnostics disabled.");
            if (_isInitialized)
            {
                SetLastMessage(value
                    ? "Verbose Bluetooth diagnostics enabled. Connection details will be written to the log file."
                    : "Verbose Bluetooth diagnostics disabled.");
            }
        }
    }

    /// <summary>
    /// Ignored when test mode is forced from the command line. After initialization, a change
    /// starts a mode switch that rebuilds the service; before that, InitializeAsync picks up the
    /// value.
    /// </summary>
    public bool UseTestMode
    {
        get => _useTestMode;
        set
        {
            if (_forceTestMode)
            {
                return;
            }

            if (SetProperty(ref _useTestMode, value))
            {
                RuntimeModeText = value ? "Built-in test generator" : "Bluetooth sensor";
                OnPropertyChanged(nameof(IsBluetoothDeviceSelectionEnabled));
                UpdateUnsavedSettingsState();
                NotifyCommandStatesChanged();

                if (_isInitialized)
                {
                    _ = ApplyModeChangeAsync();
                }
            }
        }
    }

    /// <summary>
    /// The previews show the address exactly as typed, without trimming.
    /// </summary>
    public string IntOscPreview => $"/avatar/parameters/{HrIntAddress}  ->  int @ {VrChatPort}";
    public string FloatOscPreview => $"/avatar/parameters/{HrFloatAddress}  ->  float @ {VrChatPort}";
    public bool HasUnsavedSettingsChanges
    {
        get => _hasUnsavedSettingsChanges;
        private set => SetProperty(ref _hasUnsavedSettingsChanges, value);
    }

    /// <summary>
    /// Checks the editable fields and refuses to save while any has an error. ValidateSettings then
    /// throws with the first rule that fails. A missing selection falls back to the saved device,
    /// so a device that is offline right now is not erased. After writing, the baseline is reloaded
    /// and the current device selection becomes the saved one.
    /// </summary>
    public async Task SaveSettingsAsync()
    {
        try
        {
            ValidateEditableProperties();
            if (HasErrors)
            {
                throw new InvalidOperationException("Fix the highlighted settings before saving.");
            }

            ValidateSettings();

            var savedDeviceId = SelectedDevice?.Id ?? _settings.SelectedBluetoothDeviceId;
            var savedDeviceName = SelectedDevice?.Name ?? _settings.SelectedBluetoothDeviceName;
            _settings.ThemeMode = SelectedTheme;
            _settings.VrChatPort = VrChatPort;
            _settings.HrIntAddress = HrIntAddress.Trim();
            _settings.HrFloatAddress = HrFloatAddress.Trim();
            _settings.SelectedBluetoothDeviceId = savedDeviceId;
            _settings.SelectedBluetoothDeviceName = savedDeviceName;
            _settings.HeartRateRangeMin = HeartRateRangeMin;
            _settings.HeartRateRangeMax = HeartRateRangeMax;
            _settings.EnableAutomaticRecovery = EnableAutomaticRecovery;
            _settings.AutomaticRecoveryErrorThreshold = AutomaticRecoveryErrorThreshold;
            _settings.AutomaticRecoveryWindowMinutes = AutomaticRecoveryWindowMinutes;
            _settings.AutomaticRecoveryCooldownMinutes = AutomaticRecoveryCooldownMinutes;
            _settings.AutomaticRecoveryReconnectDelaySeconds = AutomaticRecoveryReconnectDelaySeconds;
            _settings.EnableVerboseBluetoothDiagnostics = EnableVerboseBluetoothDiagnostics;
            // When test mode is forced, the stored choice is kept, so a --test run never changes
            // the persisted mode.
            _settings.UseTestMode = _forceTestMode ? _settings.UseTestMode : UseTestMode;
            await _settingsStore.SaveAsync(_settings);
            LoadSavedSettingsSnapshot();
            CaptureCurrentDeviceSelectionAsSaved();
            LogSettingsSnapshot("Settings saved");
            SetLastMessage("Settings saved to " + SettingsPath + ".");
        }
        catch (Exception exception)
        {
            _activityLogWriter.WriteException("Save settings failed", exception);
            throw;
        }
    }

    /// <summary>
    /// Writes _settings synchronously with new bounds. _settings holds only the last saved values,
    /// so unsaved edits in the form are not written by this call.
    /// </summary>
    public void SaveWindowBounds(double width, double height)
    {
        _settings.WindowWidth = width;
        _settings.WindowHeight = height;
        _settingsStore.Save(_settings);
        _activityLogWriter.WriteDiagnostic(
            "SETTINGS",
            $"Window bounds saved. Width={width:0}; Height={height:0}; Path={SettingsPath}");
    }

    /// <summary>
    /// A null or blank name returns every error. An unknown name returns an empty collection.
    /// </summary>
    public IEnumerable GetErrors(string? propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return _errors.SelectMany(static pair => pair.Value);
        }

        return _errors.TryGetValue(propertyName, out var errors) ? errors : [];
    }

    /// <summary>
    /// Copies the persisted values into the baseline fields and clears the device dirty flag.
    /// Afterwards, HasUnsavedSettingsChanges reflects only differences from what is on disk.
    /// </summary>
    private void LoadSavedSettingsSnapshot()
    {
        _savedThemeMode = _settings.ThemeMode;
        _savedVrChatPort = _settings.VrChatPort;
        _savedHrIntAddress = _settings.HrIntAddress.Trim();
        _savedHrFloatAddress = _settings.HrFloatAddress.Trim();
        _savedHeartRateRangeMin = _settings.HeartRateRangeMin;
        _savedHeartRateRangeMax = _settings.HeartRateRangeMax;
        _savedEnableAutomaticRecovery = _settings.EnableAutomaticRecovery;
        _savedAutomaticRecoveryErrorThreshold = _settings.AutomaticRecoveryErrorThreshold;
        _savedAutomaticRecoveryWindowMinutes = _settings.AutomaticRecoveryWindowMinutes;
        _savedAutomaticRecoveryCooldownMinutes = _settings.AutomaticRecoveryCooldownMinutes;
        _savedAutomaticRecoveryReconnectDelaySeconds = _settings.AutomaticRecoveryReconnectDelaySeconds;
        _savedEnableVerboseBluetoothDiagnostics = _settings.EnableVerboseBluetoothDiagnostics;
        // When test mode is forced, the baseline is set to the current value, so the mode never
        // shows as an unsaved change.
        _savedUseTestMode = _forceTestMode ? UseTestMode : _settings.UseTestMode;
        _savedSelectedDeviceId = _settings.SelectedBluetoothDeviceId;
        _savedSelectedDeviceName = _settings.SelectedBluetoothDeviceName;
        _isDeviceSelectionDirty = false;
        UpdateUnsavedSettingsState();
    }

    /// <summary>
    /// Takes the current selection as the device baseline. When nothing is selected, the baseline
    /// Id and name become null.
    /// </summary>
    private void CaptureCurrentDeviceSelectionAsSaved()
    {
        _savedSelectedDeviceId = SelectedDevice?.Id;
        _savedSelectedDeviceName = SelectedDevice?.Name;
        _isDeviceSelectionDirty = false;
        UpdateUnsavedSettingsState();
    }

    /// <summary>
    /// Both the Id and the name are compared, so the same Id under a new name also counts as a
    /// change.
    /// </summary>
    private void UpdateDeviceSelectionDirtyState()
    {
        _isDeviceSelectionDirty =
            !string.Equals(SelectedDevice?.Id, _savedSelectedDeviceId, StringComparison.Ordinal) ||
            !string.Equals(SelectedDevice?.Name, _savedSelectedDeviceName, StringComparison.Ordinal);
        UpdateUnsavedSettingsState();
    }

    /// <summary>
    /// Compares every editable value with the baseline, trimming the addresses. The result is
    /// combined with the device dirty flag into the single HasUnsavedSettingsChanges value that the
    /// close prompt and the UI use.
    /// </summary>
    private void UpdateUnsavedSettingsState()
    {
        var hasUnsavedEditableSettings =
            SelectedTheme != _savedThemeMode ||
            VrChatPort != _savedVrChatPort ||
            !string.Equals(HrIntAddress.Trim(), _savedHrIntAddress, StringComparison.Ordinal) ||
            !string.Equals(HrFloatAddress.Trim(), _savedHrFloatAddress, StringComparison.Ordinal) ||
            HeartRateRangeMin != _savedHeartRateRangeMin ||
            HeartRateRangeMax != _savedHeartRateRangeMax ||
            EnableAutomaticRecovery != _savedEnableAutomaticRecovery ||
            AutomaticRecoveryErrorThreshold != _savedAutomaticRecoveryErrorThreshold ||
            AutomaticRecoveryWindowMinutes != _savedAutomaticRecoveryWindowMinutes ||
            AutomaticRecoveryCooldownMinutes != _savedAutomaticRecoveryCooldownMinutes ||
            AutomaticRecoveryReconnectDelaySeconds != _savedAutomaticRecoveryReconnectDelaySeconds ||
            EnableVerboseBluetoothDiagnostics != _savedEnableVerboseBluetoothDiagnostics ||
            (!_forceTestMode && UseTestMode != _savedUseTestMode);

        HasUnsavedSettingsChanges = hasUnsavedEditableSettings || _isDeviceSelectionDirty;
    }

    /// <summary>
    /// Mirrors the per-field rules but throws on the first failure, so SaveSettingsAsync has one
    /// message to show. Whitespace-only OSC names are rejected here as well.
    /// </summary>
    private void ValidateSettings()
    {
        if (IsOutsideRange(VrChatPort, MinVrChatPort, MaxVrChatPort))
        {
            throw new InvalidOperationException(
                $"VRChat port must be between {MinVrChatPort} and {MaxVrChatPort}.");
        }

        if (string.IsNullOrWhiteSpace(HrIntAddress))
        {
            throw new InvalidOperationException("The int OSC parameter name is required.");
        }

        if (string.IsNullOrWhiteSpace(HrFloatAddress))
        {
            throw new InvalidOperationException("The float OSC parameter name is required.");
        }

        if (HeartRateRangeMax <= HeartRateRangeMin)
        {
            throw new InvalidOperationException("Maximum BPM must be greater than minimum BPM.");
        }

        if (IsOutsideRange(
                AutomaticRecoveryErrorThreshold,
                MinAutomaticRecoveryErrorThreshold,
                MaxAutomaticRecoveryErrorThreshold))
        {
            throw new InvalidOperationException(
                $"Recovery error count must be between {MinAutomaticRecoveryErrorThreshold} and {MaxAutomaticRecoveryErrorThreshold}.");
        }

        if (IsOutsideRange(
                AutomaticRecoveryWindowMinutes,
                MinAutomaticRecoveryWindowMinutes,
                MaxAutomaticRecoveryWindowMinutes))
        {
            throw new InvalidOperationException(
                $"Recovery window must be between {MinAutomaticRecoveryWindowMinutes} and {MaxAutomaticRecoveryWindowMinutes} minutes.");
        }

        if (IsOutsideRange(
                AutomaticRecoveryCooldownMinutes,
                MinAutomaticRecoveryCooldownMinutes,
                MaxAutomaticRecoveryCooldownMinutes))
        {
            throw new InvalidOperationException(
                $"Recovery cooldown must be between {MinAutomaticRecoveryCooldownMinutes} and {MaxAutomaticRecoveryCooldownMinutes} minutes.");
        }

        if (IsOutsideRange(
                AutomaticRecoveryReconnectDelaySeconds,
                MinAutomaticRecoveryReconnectDelaySeconds,
                MaxAutomaticRecoveryReconnectDelaySeconds))
        {
            throw new InvalidOperationException(
                $"Reconnect delay must be between {MinAutomaticRecoveryReconnectDelaySeconds} and {MaxAutomaticRecoveryReconnectDelaySeconds} seconds.");
        }
    }

    /// <summary>
    /// Runs every field rule, so errors appear even on fields that were never edited.
    /// </summary>
    private void ValidateEditableProperties()
    {
        ValidateProperty(nameof(VrChatPort));
        ValidateProperty(nameof(HrIntAddress));
        ValidateProperty(nameof(HrFloatAddress));
        ValidateProperty(nameof(HeartRateRangeMin));
        ValidateProperty(nameof(HeartRateRangeMax));
        ValidateProperty(nameof(AutomaticRecoveryErrorThreshold));
        ValidateProperty(nameof(AutomaticRecoveryWindowMinutes));
        ValidateProperty(nameof(AutomaticRecoveryCooldownMinutes));
        ValidateProperty(nameof(AutomaticRecoveryReconnectDelaySeconds));
    }

    /// <summary>
    /// Finds the rule for the named property. A name without a rule yields no errors, which clears
    /// any stored errors for it.
    /// </summary>
    private void ValidateProperty(string propertyName)
    {
        var errors = propertyName switch
        {
            nameof(VrChatPort) => ValidateVrChatPort(),
            nameof(HrIntAddress) => ValidateRequiredText(HrIntAddress, "The int OSC parameter name is required."),
            nameof(HrFloatAddress) => ValidateRequiredText(HrFloatAddress, "The float OSC parameter name is required."),
            nameof(HeartRateRangeMin) => ValidateHeartRateRangeMin(),
            nameof(HeartRateRangeMax) => ValidateHeartRateRangeMax(),
            nameof(AutomaticRecoveryErrorThreshold) => ValidateAutomaticRecoveryErrorThreshold(),
            nameof(AutomaticRecoveryWindowMinutes) => ValidateAutomaticRecoveryWindowMinutes(),
            nameof(AutomaticRecoveryCooldownMinutes) => ValidateAutomaticRecoveryCooldownMinutes(),
            nameof(AutomaticRecoveryReconnectDelaySeconds) => ValidateAutomaticRecoveryReconnectDelaySeconds(),
            _ => []
        };

        SetErrors(propertyName, errors);
    }

    private List<string> ValidateVrChatPort()
    {
        return ValidateRange(
            VrChatPort,
            MinVrChatPort,
            MaxVrChatPort,
            $"VRChat port must be between {MinVrChatPort} and {MaxVrChatPort}.");
    }

    private static List<string> ValidateRequiredText(string value, string message)
    {
        return string.IsNullOrWhiteSpace(value) ? [message] : [];
    }

    /// <summary>
    /// Example: min 60 and max 60 gives "lower than maximum" on Min and "greater than minimum" on
    /// Max. A min of 0 also adds the lower-bound message.
    /// </summary>
    private List<string> ValidateHeartRateRangeMin()
    {
        var errors = new List<string>();
        if (HeartRateRangeMin < MinHeartRateRangeValue)
        {
            errors.Add("Minimum BPM must be 1 or greater.");
        }

        if (HeartRateRangeMax <= HeartRateRangeMin)
        {
            errors.Add("Minimum BPM must be lower than maximum BPM.");
        }

        return errors;
    }

    private List<string> ValidateHeartRateRangeMax()
    {
        var errors = new List<string>();
        if (HeartRateRangeMax < MinHeartRateRangeValue)
        {
            errors.Add("Maximum BPM must be 1 or greater.");
        }

        if (HeartRateRangeMax <= HeartRateRangeMin)
        {
            errors.Add("Maximum BPM must be greater than minimum BPM.");
        }

        return errors;
    }

    private List<string> ValidateAutomaticRecoveryErrorThreshold()
    {
        return ValidateRange(
            AutomaticRecoveryErrorThreshold,
            MinAutomaticRecoveryErrorThreshold,
            MaxAutomaticRecoveryErrorThreshold,
            $"Recovery error count must be between {MinAutomaticRecoveryErrorThreshold} and {MaxAutomaticRecoveryErrorThreshold}.");
    }

    private List<string> ValidateAutomaticRecoveryWindowMinutes()
    {
        return ValidateRange(
            AutomaticRecoveryWindowMinutes,
            MinAutomaticRecoveryWindowMinutes,
            MaxAutomaticRecoveryWindowMinutes,
            $"Recovery window must be between {MinAutomaticRecoveryWindowMinutes} and {MaxAutomaticRecoveryWindowMinutes} minutes.");
    }

    private List<string> ValidateAutomaticRecoveryCooldownMinutes()
    {
        return ValidateRange(
            AutomaticRecoveryCooldownMinutes,
            MinAutomaticRecoveryCooldownMinutes,
            MaxAutomaticRecoveryCooldownMinutes,
            $"Recovery cooldown must be between {MinAutomaticRecoveryCooldownMinutes} and {MaxAutomaticRecoveryCooldownMinutes} minutes.");
    }

    private List<string> ValidateAutomaticRecoveryReconnectDelaySeconds()
    {
        return ValidateRange(
            AutomaticRecoveryReconnectDelaySeconds,
            MinAutomaticRecoveryReconnectDelaySeconds,
            MaxAutomaticRecoveryReconnectDelaySeconds,
            $"Reconnect delay must be between {MinAutomaticRecoveryReconnectDelaySeconds} and {MaxAutomaticRecoveryReconnectDelaySeconds} seconds.");
    }

    private static List<string> ValidateRange(int value, int min, int max, string message)
    {
        return IsOutsideRange(value, min, max) ? [message] : [];
    }

    /// <summary>
    /// Both bounds are inclusive. For the port, 1 and 65535 pass; 0 and 65536 fail.
    /// </summary>
    private static bool IsOutsideRange(int value, int min, int max)
    {
        return value < min || value > max;
    }

    /// <summary>
    /// Does nothing when the property had no errors and still has none. Otherwise it stores a copy
    /// of the list or removes the key. It then raises ErrorsChanged and the HasErrors change
    /// notification, even if the new messages are the same as the old ones.
    /// </summary>
    private void SetErrors(string propertyName, IReadOnlyCollection<string> errors)
    {
        var hadErrors = _errors.ContainsKey(propertyName);
        if (errors.Count == 0)
        {
            if (!hadErrors)
            {
                return;
            }

            _ = _errors.Remove(propertyName);
        }
        else
        {
            _errors[propertyName] = errors.ToList();
        }

        ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(propertyName));
        OnPropertyChanged(nameof(HasErrors));
    }

}
