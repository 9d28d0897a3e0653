using DortaTor.Models;

namespace DortaTor.Services;

/// <summary>
/// Keeps the latest live servers for the whole app. It refreshes on a timer while started, on
/// request in between, and after each load hands the notices the settings ask for to the tray.
/// </summary>
public sealed class LiveServerMonitor
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);

    private readonly LauncherConfigService _configService;
    private readonly LiveServerService _serverService;
    private readonly NotificationService _notificationService;
    private readonly LiveNoticeTracker _noticeTracker = new();

    /// <summary>
    /// One refresh at a time, so a timer refresh and a requested one never compare against the
    /// same earlier state and announce the same notice twice.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private Timer? _timer;
    private DateTimeOffset? _lastUpdated;

    public LiveServerMonitor(LauncherConfigService configService, LiveServerService serverService, NotificationService notificationService)
    {
        _configService = configService;
        _serverService = serverService;
        _notificationService = notificationService;
    }

    public IReadOnlyList<LiveServer> CurrentServers { get; private set; } = Array.Empty<LiveServer>();

    /// <summary>
    /// Raised after every refresh, from whatever thread ran it.
    /// </summary>
    public event EventHandler<LiveServersUpdatedEventArgs>? ServersUpdated;

    /// <summary>
    /// Refreshes at once and then every minute until Stop; a second call while started does
    /// nothing.
    /// </summary>
    public void Start()
    {
        _timer ??= new Timer(_ => _ = RefreshAsync(automatic: true), null, TimeSpan.Zero, RefreshInterval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public Task RefreshNowAsync() => RefreshAsync(automatic: false);

    private async Task RefreshAsync(bool automatic)
    {
        await _refreshLock.WaitAsync();
        try
        {
            LiveServersUpdatedEventArgs args;
            try
            {
                var result = await _serverService.LoadAsync();
                CurrentServers = result.Servers;
                _lastUpdated = DateTimeOffset.Now;
                // Settings are read at each refresh, so a change on the settings page counts at once.
                foreach (var notice in _noticeTracker.Update(_configService.Load(), CurrentServers))
                {
                    _notificationService.ShowInfo(notice.Title, notice.Text);
                }

                args = new LiveServersUpdatedEventArgs(CurrentServers, _lastUpdated, automatic, null!);
            }
            catch (Exception ex)
            {
                // A failed load keeps the last servers and their time, and carries the error.
                args = new LiveServersUpdatedEventArgs(CurrentServers, _lastUpdated, automatic, ex);
            }

            ServersUpdated?.Invoke(this, args);
        }
        finally
        {
            _refreshLock.Release();
        }
    }
}
