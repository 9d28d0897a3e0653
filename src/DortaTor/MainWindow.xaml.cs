/*
 * Builds the app shell around one content frame: navigation tags are looked up in a fixed table of
 * page types, the refresh button asks the shown page to reload itself, and the title bar colors
 * follow the theme palette. The constructor subclasses the native window, so each window message
 * is offered to the notification service before default handling. The tray events that service
 * raises bring the window forward, show dialogs, check for updates, launch a saved server or close
 * the window. The live monitor starts in the constructor, and OnClosed stops it along with the
 * theme handler, the tray service and the subclass.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Contracts;
using DortaTor.Models;
using DortaTor.Pages;
using DortaTor.Services;

namespace DortaTor;

/// <summary>
/// The shell: navigation to every page, the refresh of the shown page, the theme and title bar,
/// the tray icon and the live monitor, which runs while the window is open.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Identifies this subclass to comctl32; RemoveWindowSubclass must be given the same id when
    /// the window closes.
    /// </summary>
    private const uint WindowSubclassId = 1;

    /// <summary>
    /// Keys are the Tag strings of the navigation items, and a tag missing here makes Navigate do
    /// nothing; the server info page is not listed because it is set as content directly.
    /// </summary>
    private static readonly Dictionary<string, Type> PageTypes = new()
    {
        ["LiveServers"] = typeof(LiveServersPage),
        ["OnlinePlayers"] = typeof(OnlinePlayersPage),
        ["Search"] = typeof(SearchPage),
        ["Friends"] = typeof(FriendsPage),
        ["Games"] = typeof(GamesPage),
        ["Notifications"] = typeof(NotificationSettingsPage),
        ["Dev"] = typeof(DevPage),
        ["Settings"] = typeof(SettingsPage)
    };

    /// <summary>
    /// The app-wide instance from AppServices, so the tray icon and the live monitor share it with
    /// this window.
    /// </summary>
    private readonly NotificationService _notifications = AppServices.Notifications;
    /// <summary>
    /// Used both for the version in the About dialog and for the update check.
    /// </summary>
    private readonly UpdateService _updateService = new();
    /// <summary>
    /// Taken once in the constructor and needed again in OnClosed to remove the subclass.
    /// </summary>
    private readonly IntPtr _windowHandle;

    /// <summary>
    /// Held in a field so the delegate handed to the window lives as long as the window.
    /// </summary>
    private readonly SubclassProc _subclassProc;

    /// <summary>
    /// The server list that opened the info page, shown again when the info page goes back.
    /// </summary>
    private object? _serversPageBeforeInfo;
    /// <summary>
    /// True only while ShowDialogAsync awaits a dialog.
    /// </summary>
    private bool _dialogOpen;

    /// <summary>
    /// Matches the comctl32 subclass callback signature; the native side calls it for each message
    /// sent to the window.
    /// </summary>
    private delegate IntPtr SubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam, nuint subclassId, nuint refData);

    [DllImport("comctl32.dll")]
    private static extern bool SetWindowSubclass(IntPtr hWnd, SubclassProc subclassProc, nuint subclassId, nuint refData);

    [DllImport("comctl32.dll")]
    private static extern bool RemoveWindowSubclass(IntPtr hWnd, SubclassProc subclassProc, nuint subclassId);

    /// <summary>
    /// Passes a message on to the next handler in the window's subclass chain.
    /// </summary>
    [DllImport("comctl32.dll")]
    private static extern IntPtr DefSubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam);

    public MainWindow()
    {
        InitializeComponent();

        // Title bar colors are set once here and again on every ThemeChanged, because
        // ApplyTitleBarColors reads the current palette only when it is called.
        ThemeService.ApplyFromConfig(RootGrid);
        ApplyTitleBarColors();
        ThemeService.ThemeChanged += OnThemeChanged;

        // The tray icon sends its mouse messages to this window, so the window's messages pass
        // through the notification service first.
        _windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
        _subclassProc = WindowSubclassProc;
        // From here on, window messages reach WindowSubclassProc; the handle and delegate kept in
        // fields are needed again to remove it.
        SetWindowSubclass(_windowHandle, _subclassProc, WindowSubclassId, 0);
        // Each call loads the config file again, so the callback returns the saved servers as
        // currently stored, not a list taken at startup.
        _notifications.GetSavedServers = () => AppServices.Config.Load().SavedServers;
        _notifications.TrayIconActivated += OnTrayIconActivated;
        _notifications.TrayMenuAbout += OnTrayMenuAbout;
        _notifications.TrayMenuCheckUpdates += OnTrayMenuCheckUpdates;
        _notifications.TrayMenuLaunchServer += OnTrayMenuLaunchServer;
        _notifications.TrayMenuExit += OnTrayMenuExit;
        // The service gets the same handle the subclass was installed on, so the messages it
        // receives for this window arrive through WindowSubclassProc.
        _notifications.Initialize(_windowHandle);

        Closed += OnClosed;
        // Runs until OnClosed stops it.
        AppServices.LiveMonitor.Start();

        // Setting SelectedItem only marks the first item in the view; the Navigate call that
        // follows loads the page.
        NavView.SelectedItem = NavView.MenuItems[0];
        Navigate("LiveServers");
    }

    public void ShowServerInfoPage(LiveServer server)
    {
        // Keeps the current page instance, with its state, so ShowServersPageFromServerInfo can
        // put that same instance back.
        _serversPageBeforeInfo = ContentFrame.Content;
        ContentFrame.Content = new ServerInfoPage(server);
    }

    public void ShowServersPageFromServerInfo()
    {
        // If the remembered content was anything else, or Navigate cleared it, a new server list
        // page is created.
        if (_serversPageBeforeInfo is LiveServersPage serversPage)
        {
            ContentFrame.Content = serversPage;
        }
        else
        {
            ContentFrame.Navigate(typeof(LiveServersPage));
        }

        // Cleared so the old page is not held once the info page is left.
        _serversPageBeforeInfo = null;
    }

    private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
    {
        // An item whose container has no string Tag is ignored.
        if (args.InvokedItemContainer?.Tag is string tag)
        {
            Navigate(tag);
        }
    }

    private void Navigate(string tag)
    {
        // The page already shown is kept, so choosing it again does not reload it.
        if (!PageTypes.TryGetValue(tag, out var pageType) || ContentFrame.Content?.GetType() == pageType)
            return;

        // Leaving through the menu forgets the page remembered for the info page, so a later
        // return from it builds a new server list.
        _serversPageBeforeInfo = null;
        ContentFrame.Navigate(pageType);
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Pages that do not implement IRefreshablePage leave the button without effect.
        if (ContentFrame.Content is not IRefreshablePage page)
            return;

        // Disabled for the whole refresh so a second click cannot start an overlapping one; the
        // finally block enables it again even when the refresh throws.
        RefreshButton.IsEnabled = false;
        try
        {
            await page.RefreshPageAsync();
        }
        finally
        {
            RefreshButton.IsEnabled = true;
        }
    }

    private void OnThemeChanged(object? sender, EventArgs e) => ApplyTitleBarColors();

    private void ApplyTitleBarColors()
    {
        // Active and inactive states share the panel background; when inactive, only the text dims
        // to MutedText.
        var palette = ThemeService.CurrentPalette;
        var titleBar = AppWindow.TitleBar;
        titleBar.BackgroundColor = palette.PanelBackground;
        titleBar.InactiveBackgroundColor = palette.PanelBackground;
        titleBar.ForegroundColor = palette.PrimaryText;
        titleBar.InactiveForegroundColor = palette.MutedText;
        titleBar.ButtonBackgroundColor = palette.PanelBackground;
        titleBar.ButtonInactiveBackgroundColor = palette.PanelBackground;
        titleBar.ButtonForegroundColor = palette.PrimaryText;
        titleBar.ButtonInactiveForegroundColor = palette.MutedText;
        titleBar.ButtonHoverBackgroundColor = palette.TitleBarHoverBackground;
        titleBar.ButtonHoverForegroundColor = palette.PrimaryText;
        titleBar.ButtonPressedBackgroundColor = palette.TitleBarPressedBackground;
        titleBar.ButtonPressedForegroundColor = palette.PrimaryText;
    }

    /// <summary>
    /// Returns zero for a message the notification service reports as handled; any other message
    /// goes to the default subclass procedure.
    /// </summary>
    private IntPtr WindowSubclassProc(IntPtr hWnd, uint message, IntPtr wParam, IntPtr lParam, nuint subclassId, nuint refData)
    {
        if (_notifications.HandleWindowMessage(message, lParam))
            return IntPtr.Zero;

        return DefSubclassProc(hWnd, message, wParam, lParam);
    }

    private void OnTrayIconActivated(object? sender, EventArgs e) => ShowWindow();

    private async void OnTrayMenuAbout(object? sender, EventArgs e)
    {
        // The window is shown first, because the dialog is hosted in the window's XamlRoot.
        ShowWindow();
        await ShowDialogAsync(new ContentDialog
        {
            Title = "About",
            Content = $"Launcher version {_updateService.CurrentVersion}",
            CloseButtonText = "OK"
        });
    }

    private async void OnTrayMenuCheckUpdates(object? sender, EventArgs e)
    {
        ShowWindow();
        // The window is already shown while this check runs; the dialog is built only from its
        // result.
        var result = await _updateService.CheckForUpdateAsync();
        var dialog = new ContentDialog { Title = "Updates", CloseButtonText = "Close" };
        if (result.IsUpdateAvailable)
        {
            dialog.Content = $"Version {result.LatestVersion} is available; this is {result.CurrentVersion}.{Environment.NewLine}{result.Notes}";
            dialog.PrimaryButtonText = "Download";
        }
        else
        {
            // Here the result is either up to date or a failed check, and a failed check shows its
            // error message.
            dialog.Content = result.IsUpToDate
                ? $"Version {result.CurrentVersion} is the latest."
                : result.ErrorMessage;
        }

        // The installer opens only when Download was chosen; a dialog dropped because another is
        // open returns None, so nothing launches.
        if (await ShowDialogAsync(dialog) == ContentDialogResult.Primary && result.InstallerUrl is not null)
        {
            await Windows.System.Launcher.LaunchUriAsync(new Uri(result.InstallerUrl));
        }
    }

    private void OnTrayMenuLaunchServer(object? sender, SavedServer server)
    {
        // The config is loaded at click time, so the launch uses the settings currently stored.
        var result = AppServices.Launch.Launch(AppServices.Config.Load(), server.Ip, server.Port);
        // The outcome picks both the title and the message: a success names the server, a failure
        // shows the launch service's own message.
        _notifications.ShowInfo(result.Success ? "Joining server" : "Launch failed", result.Success ? $"Joining {server.Name}..." : result.Message);
    }

    /// <summary>
    /// Closing raises Closed, so OnClosed runs the teardown.
    /// </summary>
    private void OnTrayMenuExit(object? sender, EventArgs e) => Close();

    private void ShowWindow()
    {
        // Restore is called only for a minimized window; Show and Activate then bring the window
        // forward.
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
        {
            presenter.Restore();
        }

        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Only one dialog can be open in a window, so a second request while one is open is dropped.
    /// </summary>
    private async Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog)
    {
        if (_dialogOpen)
            return ContentDialogResult.None;

        _dialogOpen = true;
        try
        {
            // ShowAsync needs the dialog to know the window's XamlRoot.
            dialog.XamlRoot = Content.XamlRoot;
            return await dialog.ShowAsync();
        }
        finally
        {
            // Reset in finally, so a ShowAsync that throws does not block every later dialog.
            _dialogOpen = false;
        }
    }

    private void OnClosed(object sender, WindowEventArgs args)
    {
        // Undoes the constructor's setup; ThemeChanged is a static event and would otherwise keep
        // this window referenced.
        AppServices.LiveMonitor.Stop();
        ThemeService.ThemeChanged -= OnThemeChanged;
        _notifications.Dispose();
        // Removed with the same delegate and id that were registered.
        RemoveWindowSubclass(_windowHandle, _subclassProc, WindowSubclassId);
    }
}
