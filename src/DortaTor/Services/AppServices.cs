namespace DortaTor.Services;

/// <summary>
/// The services the whole app shares: one config store, one launcher (its dev-batch lock needs a
/// single instance), one tray icon and one live monitor.
/// </summary>
public static class AppServices
{
    public static LauncherConfigService Config { get; } = new();

    public static LaunchService Launch { get; } = new();

    public static NotificationService Notifications { get; } = new();

    public static LiveServerMonitor LiveMonitor { get; } = new(Config, new LiveServerService(), Notifications);
}
