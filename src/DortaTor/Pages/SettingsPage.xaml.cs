/*
 * Shows the stored settings in the page's controls and writes them back once edits pause. Reload
 * fills the controls from a fresh Load when the page loads and on refresh. Each change handler
 * then bumps a version counter and starts a 350 ms delayed save, and only the save whose number is
 * still current writes. As a result, a burst of keystrokes ends in one save. Fields that have no
 * control here are written back as they were at the last Reload.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Services;
using System.Threading.Tasks;

namespace DortaTor.Pages;

public sealed partial class SettingsPage : Page, IRefreshablePage
{
    private bool _isReloading;
    private LauncherConfig _config = new();
    /// <summary>
    /// Incremented by each change; a pending save compares its own number with it.
    /// </summary>
    private int _saveRequestVersion;

    public SettingsPage()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Reload();
    }

    public Task RefreshPageAsync()
    {
        Reload();
        return Task.CompletedTask;
    }

    private void Reload()
    {
        // Setting the controls below fires their change events; this flag stops those
        // programmatic changes from scheduling a save.
        _isReloading = true;
        // The loaded object is kept because SaveSettings writes into it and saves it whole.
        _config = AppServices.Config.Load();
        GamePathBox.Text = _config.GamePath;
        NickBox.Text = _config.NetPlayerName;
        GdiThemeToggle.IsOn = _config.UseGdiTheme;
        WolModeToggle.IsOn = _config.WolModeEnabled;
        WolNickBox.Text = _config.WolNick;
        WolPasswordBox.Password = _config.WolPassword;
        WolSerialBox.Text = _config.WolSerial;
        StatusTextBlock.Text = string.Empty;
        _isReloading = false;
    }

    private void OnThemeToggled(object sender, RoutedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        // The theme changes at once; only the saving waits.
        ThemeService.Apply(GdiThemeToggle.IsOn);
        RequestAutoSave();
    }

    private void OnSettingChanged(object sender, RoutedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        RequestAutoSave();
    }

    private void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isReloading)
        {
            return;
        }

        RequestAutoSave();
    }

    private void RequestAutoSave()
    {
        // The pre-increment gives this request the new number, and the task is discarded because
        // the save finishes on its own.
        _ = SaveAfterDelayAsync(++_saveRequestVersion);
    }

    private async Task SaveAfterDelayAsync(int requestVersion)
    {
        // For example, edits at 0 ms and 200 ms take numbers 1 and 2; the first wakes at 350 ms,
        // finds 2 and returns, so only the second saves, at 550 ms.
        await Task.Delay(350);

        if (requestVersion != _saveRequestVersion || _isReloading)
        {
            return;
        }

        SaveSettings();
    }

    private void SaveSettings()
    {
        _config.GamePath = GamePathBox.Text.Trim();
        _config.NetPlayerName = NickBox.Text.Trim();
        _config.UseGdiTheme = GdiThemeToggle.IsOn;
        _config.WolModeEnabled = WolModeToggle.IsOn;
        _config.WolNick = WolNickBox.Text.Trim();
        // The password is stored exactly as typed, without the trimming the text boxes get.
        _config.WolPassword = WolPasswordBox.Password;
        _config.WolSerial = WolSerialBox.Text.Trim();

        AppServices.Config.Save(_config);
        StatusTextBlock.Text = string.Empty;
    }
}
