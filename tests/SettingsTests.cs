/*
 * The settings jobs through MainViewModel: field validation and previews, saving and loading
 * settings.json, the settings folder, the theme, and the close confirmation with its in-app dialog.
 */
using HR_OSC_VRChat.Models;
using HR_OSC_VRChat.ViewModels;
using Xunit;

namespace HR_OSC_VRChat.Tests;

public sealed class SettingsTests
{
    /// <summary>
    /// Each invalid value lies just past a bound or is blank, and the valid one is back inside.
    /// Values are boxed as int or string and must match the property's type, since
    /// PropertyInfo.SetValue does not convert them.
    /// </summary>
    [Theory]
    [InlineData(nameof(AppSettings.VrChatPort), 0, 65535)]
    [InlineData(nameof(AppSettings.AutomaticRecoveryErrorThreshold), 21, 20)]
    [InlineData(nameof(AppSettings.AutomaticRecoveryWindowMinutes), 31, 30)]
    [InlineData(nameof(AppSettings.AutomaticRecoveryCooldownMinutes), 0, 1)]
    [InlineData(nameof(AppSettings.AutomaticRecoveryReconnectDelaySeconds), 31, 30)]
    [InlineData(nameof(AppSettings.HrIntAddress), " ", "Pulse")]
    [InlineData(nameof(AppSettings.HrFloatAddress), "", "PulsePercent")]
    public void AFieldOutOfBoundsIsFlaggedUntilItIsValidAgain(string propertyName, object invalid, object valid)
    {
        using var app = new AppHarness();
        var viewModel = app.Start();
        // The property is looked up on MainViewModel under the AppSettings name, so each row needs
        // a same-named property there.
        var property = typeof(MainViewModel).GetProperty(propertyName)!;

        property.SetValue(viewModel, invalid);
        Assert.NotEmpty(viewModel.GetErrors(propertyName).Cast<string>());
        Assert.True(viewModel.HasErrors);

        property.SetValue(viewModel, valid);
        Assert.Empty(viewModel.GetErrors(propertyName).Cast<string>());
        // HasErrors turns false again, so no other field carried an error from the start.
        Assert.False(viewModel.HasErrors);
    }

    [Fact]
    public void EditsUpdateRangeErrorsPreviewsScaleAndTheUnsavedFlag()
    {
        using var app = new AppHarness(settings => settings.VrChatPort = 9001);
        var viewModel = app.Start();

        // The default maximum is 160, as the scale text below shows. A minimum equal to it is
        // flagged on both fields, not only on the edited one.
        viewModel.AppearanceRecovery.HeartRateRangeMin = 160;
        Assert.NotEmpty(viewModel.AppearanceRecovery.GetErrors("HeartRateRangeMin").Cast<string>());
        Assert.NotEmpty(viewModel.AppearanceRecovery.GetErrors("HeartRateRangeMax").Cast<string>());
        viewModel.AppearanceRecovery.HeartRateRangeMin = 60;
        Assert.False(viewModel.HasErrors);
        // The float sent is scaled so that the minimum maps to 0.00 and the maximum to 1.00.
        Assert.Equal("60 BPM -> 0.00, 160 BPM -> 1.00", viewModel.AppearanceRecovery.OscFloatScaleText);

        viewModel.OscConfiguration.HrIntAddress = "Pulse";
        // The preview joins the avatar parameter prefix, the address, the type and the port from
        // settings.
        Assert.Equal("/avatar/parameters/Pulse  ->  int @ 9001", viewModel.OscPreviewFooter.IntOscPreview);
        Assert.True(viewModel.HasUnsavedSettingsChanges);

        // Addresses are compared trimmed, so surrounding spaces alone are no change.
        viewModel.AppearanceRecovery.HeartRateRangeMin = 80;
        viewModel.OscConfiguration.HrIntAddress = " HR ";
        // 80 is the saved minimum and HR the saved address, so the flag compares against saved
        // settings rather than recording that an edit happened.
        Assert.False(viewModel.HasUnsavedSettingsChanges);
    }

    [Fact]
    public async Task SaveIsRefusedWithADialogWhileAFieldIsInvalidAndWritesEnumNamesWhenValid()
    {
        using var app = new AppHarness();
        var viewModel = app.Start();
        viewModel.AppearanceRecovery.SelectedTheme = AppThemeMode.Dark;
        viewModel.OscConfiguration.VrChatPort = 0;

        viewModel.AppearanceRecovery.SaveSettingsCommand.Execute(null);
        // The refusal dialog is open as soon as Execute returns, since the harness dispatcher runs
        // UI work inline.
        Assert.True(app.DialogHost.IsOpen);
        Assert.Equal("Unable to save settings", app.DialogHost.Title);
        Assert.Equal("Fix the highlighted settings before saving.", app.DialogHost.Message);
        // A lone OK button is the default, the cancel and the focused one.
        Assert.True(app.DialogHost.PrimaryButton.IsDefaultAction);
        Assert.True(app.DialogHost.PrimaryButton.IsCancelAction);
        Assert.True(app.DialogHost.PrimaryButton.ShouldReceiveFocus);
        // A refused save writes nothing, so the chosen Dark theme is not yet in the file.
        Assert.DoesNotContain("Dark", File.ReadAllText(app.Store.SettingsPath));

        app.DialogHost.PrimaryButton.Command.Execute(null);
        Assert.False(app.DialogHost.IsOpen);
        viewModel.OscConfiguration.VrChatPort = 9002;
        // The command stays busy until the refused run has seen its dialog close.
        await AppHarness.WaitUntil(() => viewModel.SaveSettingsCommand.CanExecute(null));
        viewModel.AppearanceRecovery.SaveSettingsCommand.Execute(null);
        // Saving finishes asynchronously, and the cleared unsaved flag marks that it is done.
        await AppHarness.WaitUntil(() => !viewModel.HasUnsavedSettingsChanges);
        // Enums are written as their names, not their numbers.
        Assert.Contains("\"ThemeMode\": \"Dark\"", File.ReadAllText(app.Store.SettingsPath));
        Assert.Equal(9002, app.Store.Load().VrChatPort);
    }

    [Fact]
    public void CorruptSettingsLoadAsDefaultsAndRecoveryValuesUnderTheirMinimumAsTheirDefaults()
    {
        using var app = new AppHarness(settings =>
        {
            settings.AutomaticRecoveryErrorThreshold = 0;
            settings.AutomaticRecoveryWindowMinutes = 0;
            settings.AutomaticRecoveryCooldownMinutes = -1;
            settings.AutomaticRecoveryReconnectDelaySeconds = 0;
        });
        var viewModel = app.Start();
        // Each value below its minimum loads as its default (5, 3, 3 and 2) rather than being
        // clamped to the minimum, and raises no field error.
        Assert.Equal(
            [5, 3, 3, 2],
            [viewModel.AutomaticRecoveryErrorThreshold, viewModel.AutomaticRecoveryWindowMinutes,
             viewModel.AutomaticRecoveryCooldownMinutes, viewModel.AutomaticRecoveryReconnectDelaySeconds]);
        Assert.False(viewModel.HasErrors);

        File.WriteAllText(app.Store.SettingsPath, "{ not json");
        // The harness wrote its listener's port, so getting 9000 shows Load fell back to defaults.
        Assert.Equal(9000, app.Store.Load().VrChatPort);
    }

    [Fact]
    public void OpenSettingsFolderHandsTheSettingsDirectoryToTheShell()
    {
        using var app = new AppHarness();
        var viewModel = app.Start();

        viewModel.AppearanceRecovery.OpenSettingsFolderCommand.Execute(null);

        Assert.Equal([app.Store.SettingsDirectory], app.Folders.Opened);
    }

    [Fact]
    public void AChosenThemeIsAppliedAtOnceAndMarksUnsavedChanges()
    {
        using var app = new AppHarness(settings => settings.ThemeMode = AppThemeMode.Dark);
        var viewModel = app.Start();
        // The saved theme is applied once at start.
        Assert.Equal([AppThemeMode.Dark], app.Themes.Applied);

        viewModel.AppearanceRecovery.SelectedTheme = AppThemeMode.Light;

        // The new theme is applied on selection, before any save.
        Assert.Equal([AppThemeMode.Dark, AppThemeMode.Light], app.Themes.Applied);
        Assert.True(viewModel.HasUnsavedSettingsChanges);
    }

    [Fact]
    public async Task ClosingWithUnsavedChangesAsksToSaveDiscardOrCancel()
    {
        using var app = new AppHarness();
        var viewModel = app.Start();
        // With nothing unsaved, closing is allowed at once with no dialog.
        Assert.True(await viewModel.ConfirmCloseAsync());
        viewModel.OscConfiguration.HrIntAddress = "Pulse";

        // This is not awaited, because the task stays pending until a dialog button is pressed.
        var cancel = viewModel.ConfirmCloseAsync();
        Assert.Equal("Unsaved settings", app.DialogHost.Title);
        Assert.True(app.DialogHost.PrimaryButton.IsDefaultAction && app.DialogHost.PrimaryButton.ShouldReceiveFocus);
        Assert.True(app.DialogHost.TertiaryButton.IsCancelAction);
        // A second confirmation while the dialog is open throws, so only one can be pending.
        await Assert.ThrowsAsync<InvalidOperationException>(viewModel.ConfirmCloseAsync);
        app.DialogHost.TertiaryButton.Command.Execute(null);
        Assert.False(await cancel);

        var discard = viewModel.ConfirmCloseAsync();
        app.DialogHost.SecondaryButton.Command.Execute(null);
        Assert.True(await discard);
        // Discarding allows the close and leaves the file with the default address.
        Assert.Equal("HR", app.Store.Load().HrIntAddress);

        var save = viewModel.ConfirmCloseAsync();
        app.DialogHost.PrimaryButton.Command.Execute(null);
        Assert.True(await save);
        // The primary button saves before allowing the close.
        Assert.Equal("Pulse", app.Store.Load().HrIntAddress);

        viewModel.SaveWindowBounds(1024, 700);
        // SaveWindowBounds writes to settings.json at once, as Load reads the new size straight
        // after.
        Assert.Equal((1024d, 700d), (app.Store.Load().WindowWidth, app.Store.Load().WindowHeight));
    }
}
