/*
 * Starts the app: composes the services and MainViewModel, with the command-line args passed on
 * so that --test works, opens the main window at the saved size with the view model as its
 * DataContext, and then initializes the view model. A failed initialization is shown in the
 * window's activity feed rather than ending the app.
 */
using System.Windows;
using HR_OSC_VRChat.Infrastructure;
using HR_OSC_VRChat.Services;
using HR_OSC_VRChat.Services.Dialogs;
using HR_OSC_VRChat.ViewModels;
using HR_OSC_VRChat.ViewModels.Dialogs;

namespace HR_OSC_VRChat;

public partial class App : Application
{
    /// <summary>
    /// The window is shown before InitializeAsync runs, because initialization waits until a
    /// sensor connects and the window must stay usable meanwhile.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var settingsStore = new SettingsStore();
        var dialogHost = new DialogHostViewModel();
        var uiDispatcher = new WpfUiDispatcher(Dispatcher);
        var viewModel = new MainViewModel(
            e.Args,
            settingsStore,
            new OscClient(),
            new ActivityLogFileWriter(settingsStore.SettingsDirectory),
            new OverlayDialogService(uiDispatcher, dialogHost),
            dialogHost,
            uiDispatcher,
            new AppThemeService(),
            new ShellFolderLauncher());

        var window = new MainWindow
        {
            DataContext = viewModel,
            Width = viewModel.WindowWidth,
            Height = viewModel.WindowHeight
        };
        // The controller keeps itself alive through its Closing subscription on the window.
        _ = new WindowLifecycleController(window, viewModel);
        MainWindow = window;
        window.Show();

        try
        {
            await viewModel.InitializeAsync();
        }
        catch (Exception exception)
        {
            // InitializeAsync has already written the exception to the log file.
            viewModel.LogActivityMessage("Initialization failed: " + exception.Message);
        }
    }
}
