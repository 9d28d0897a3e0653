/*
 * Builds a detail page for one live server entirely in code: a header with back, join and save
 * buttons, a hidden status line, a monospaced detail block and one card per player. The
 * constructor builds the whole tree once from the LiveServer it receives, and nothing in the page
 * rebuilds it afterwards, so it shows a snapshot. Join and save first check that the server has an
 * IP and a port, then call the launcher config service and report the outcome through SetStatus.
 * Every brush is fetched by key from the application resources, so those keys must be defined
 * before the page is constructed.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using DortaTor.Models;
using DortaTor.Services;

namespace DortaTor.Pages;

public sealed class ServerInfoPage : Page
{
    /// <summary>
    /// The server snapshot that every Build method and click handler reads; nothing on the page
    /// reassigns it.
    /// </summary>
    private readonly LiveServer _server;
    /// <summary>
    /// Readonly, so it has to be created inside the constructor, and that happens before any click
    /// handler can call SetStatus on it.
    /// </summary>
    private readonly TextBlock _statusTextBlock;
    /// <summary>
    /// Each page gets its own service instance, used for loading the launch config and for saving
    /// servers.
    /// </summary>
    private readonly LauncherConfigService _configService = new();

    public ServerInfoPage(LiveServer server)
    {
        // This must run before the Build calls below, because they read _server.
        _server = server;
        Background = GetBrush("AppPageBackgroundBrush");

        var root = new Grid { Background = GetBrush("AppPageBackgroundBrush") };
        var shell = new Border
        {
            Padding = new Thickness(8),
            Background = GetBrush("AppPanelBackgroundBrush"),
            BorderBrush = GetBrush("AppBorderBrush"),
            BorderThickness = new Thickness(1)
        };

        var scrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        // The right margin of 8 keeps the content off the right edge, where the vertical scroll
        // bar appears.
        var content = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 0, 8, 0)
        };

        // The order of the children sets the vertical order: header, then status line, then server
        // info, then players.
        content.Children.Add(BuildHeaderRow());
        // The status line starts collapsed so it takes no space until SetStatus gives it non-blank
        // text.
        _statusTextBlock = new TextBlock
        {
            Foreground = GetBrush("AppMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed
        };
        content.Children.Add(_statusTextBlock);
        content.Children.Add(BuildServerInfoPanel());
        content.Children.Add(BuildPlayersSection());

        scrollViewer.Content = content;
        shell.Child = scrollViewer;
        root.Children.Add(shell);
        Content = root;
    }

    private UIElement BuildHeaderRow()
    {
        // There are four columns: the back button, the title (star-sized, so it fills the
        // remaining width), then join and save at their natural width.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // No column is set on the back button, so it stays in column 0 by default.
        var backButton = CreateIconButton(new FontIcon { FontFamily = new FontFamily("Segoe MDL2 Assets"), Glyph = "\uE72B" }, "Back to live servers");
        backButton.Click += BackButton_Click;
        grid.Children.Add(backButton);

        var titleStack = new StackPanel { Spacing = 2 };
        Grid.SetColumn(titleStack, 1);
        titleStack.Children.Add(new TextBlock
        {
            Text = _server.Hostname,
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrush("AppPrimaryTextBrush")
        });
        titleStack.Children.Add(new TextBlock
        {
            Text = _server.MapSummaryText,
            Foreground = GetBrush("AppSecondaryTextBrush")
        });
        grid.Children.Add(titleStack);

        var joinButton = CreateIconButton(new SymbolIcon(Symbol.Play), "Join server");
        joinButton.Click += JoinButton_Click;
        Grid.SetColumn(joinButton, 2);
        grid.Children.Add(joinButton);

        var saveButton = CreateIconButton(new SymbolIcon(Symbol.Save), "Save server");
        saveButton.Click += SaveButton_Click;
        Grid.SetColumn(saveButton, 3);
        grid.Children.Add(saveButton);

        return grid;
    }

    private UIElement BuildServerInfoPanel()
    {
        var border = new Border
        {
            Background = GetBrush("AppSurfaceBackgroundBrush"),
            BorderBrush = GetBrush("AppBorderSoftBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(10)
        };

        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(new TextBlock
        {
            Text = "Server info",
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrush("AppPrimaryTextBrush")
        });
        panel.Children.Add(new TextBlock
        {
            Text = _server.DetailText,
            FontFamily = new FontFamily("Consolas"),
            Foreground = GetBrush("AppSecondaryTextBrush"),
            TextWrapping = TextWrapping.Wrap
        });
        border.Child = panel;
        return border;
    }

    private UIElement BuildPlayersSection()
    {
        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(new TextBlock
        {
            Text = "Players",
            FontWeight = FontWeights.SemiBold,
            Foreground = GetBrush("AppPrimaryTextBrush")
        });

        // An empty roster shows a single placeholder line and returns early, so no player cards
        // are built.
        if (_server.Players.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "No W3D player roster available for this server.",
                Foreground = GetBrush("AppMutedTextBrush")
            });
            return panel;
        }

        foreach (var player in _server.Players)
        {
            panel.Children.Add(BuildPlayerRow(player));
        }

        return panel;
    }

    private UIElement BuildPlayerRow(LivePlayer player)
    {
        // The raw player fields and the shared server fields are wrapped in an OnlinePlayerEntry.
        // The row can then reuse that entry's formatted text (score, kills, deaths, K/D, ping,
        // time) and its ping brush instead of formatting them here.
        var entry = new OnlinePlayerEntry
        {
            Name = player.Name,
            ServerName = _server.Hostname,
            Map = _server.Map,
            Team = player.Team,
            Score = player.Score,
            Kills = player.Kills,
            Deaths = player.Deaths,
            Ping = player.Ping,
            Time = player.Time,
            Source = _server.Source,
            FeedFlags = _server.FeedFlagsText
        };

        var border = new Border
        {
            Background = GetBrush("AppSurfaceBackgroundBrush"),
            BorderBrush = GetBrush("AppBorderSoftBrush"),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 0, 0, 6)
        };

        var stack = new StackPanel { Spacing = 6 };
        var identityGrid = new Grid { ColumnSpacing = 8 };
        identityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        identityGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        identityGrid.Children.Add(BuildTeamDot(entry));

        var nameBlock = new TextBlock
        {
            Text = entry.Name,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = GetBrush("AppPrimaryTextBrush"),
            FontWeight = FontWeights.SemiBold
        };
        Grid.SetColumn(nameBlock, 1);
        identityGrid.Children.Add(nameBlock);
        stack.Children.Add(identityGrid);

        // There are six auto-width columns: score, kills, deaths, K/D, ping and time. The column
        // indices passed below must stay within 0 to 5.
        var statsGrid = new Grid { ColumnSpacing = 10 };
        for (var index = 0; index < 6; index++)
        {
            statsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        }

        statsGrid.Children.Add(CreateStatText(entry.ScoreText, 0));
        statsGrid.Children.Add(CreateStatText(entry.KillsText, 1));
        statsGrid.Children.Add(CreateStatText(entry.DeathsText, 2));
        statsGrid.Children.Add(CreateStatText(entry.KdLabelText, 3));

        var pingPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            VerticalAlignment = VerticalAlignment.Center
        };
        pingPanel.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = entry.PingIndicatorBrush
        });
        pingPanel.Children.Add(new TextBlock
        {
            Text = entry.PingLabelText,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = GetBrush("AppSecondaryTextBrush")
        });
        // The ping cell is a small panel holding a coloured dot and a label, so it is placed in
        // column 4 by hand instead of through CreateStatText.
        Grid.SetColumn(pingPanel, 4);
        statsGrid.Children.Add(pingPanel);
        statsGrid.Children.Add(CreateStatText(entry.TimeLabelText, 5));

        stack.Children.Add(statsGrid);
        border.Child = stack;
        return border;
    }

    private UIElement BuildTeamDot(OnlinePlayerEntry entry)
    {
        // Team 0 gets a red fill, team 1 a gold one, and any other team value falls through to
        // grey.
        var dot = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new SolidColorBrush(entry.Team switch
            {
                0 => Microsoft.UI.ColorHelper.FromArgb(255, 214, 87, 87),
                1 => Microsoft.UI.ColorHelper.FromArgb(255, 214, 180, 63),
                _ => Microsoft.UI.ColorHelper.FromArgb(255, 130, 138, 148)
            })
        };
        // Visibility comes from the entry, so the dot can be hidden even after a colour has been
        // picked.
        dot.Visibility = entry.TeamIconVisibility;
        return dot;
    }

    /// <summary>
    /// When no column is given it defaults to 0, which places the text in the first grid column.
    /// </summary>
    private TextBlock CreateStatText(string text, int column = 0)
    {
        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = GetBrush("AppSecondaryTextBrush")
        };
        Grid.SetColumn(textBlock, column);
        return textBlock;
    }

    /// <summary>
    /// The button is a fixed 28 by 28 square with no padding, so the icon fills it. The tooltip is
    /// the button's only text label.
    /// </summary>
    private Button CreateIconButton(IconElement icon, string tooltip)
    {
        var button = new Button
        {
            Width = 28,
            Height = 28,
            Padding = new Thickness(0),
            Content = icon
        };
        ToolTipService.SetToolTip(button, tooltip);
        return button;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // If the main window is missing or is not a MainWindow, the pattern match fails and the
        // click does nothing.
        if (App.MainWindowInstance is MainWindow mainWindow)
        {
            mainWindow.ShowServersPageFromServerInfo();
        }
    }

    private void JoinButton_Click(object sender, RoutedEventArgs e)
    {
        // Both values are required, and a null, empty or whitespace-only string counts as missing,
        // so the launcher is never called without them.
        if (string.IsNullOrWhiteSpace(_server.Ip) || string.IsNullOrWhiteSpace(_server.Port))
        {
            SetStatus("This server does not expose a joinable IP and port right now.");
            return;
        }

        // The config is loaded again on every click, so the launch uses whatever settings are
        // currently stored.
        var config = _configService.Load();
        var result = AppServices.Launch.Launch(config, _server.Ip, _server.Port);
        // On success a fixed joining message is shown. On failure the launcher's own message is
        // shown, and if that message is blank SetStatus collapses the status line instead.
        SetStatus(result.Success ? $"Joining {_server.Hostname}..." : result.Message);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // This is the same IP and port check as join, so a server that cannot be joined cannot be
        // saved either.
        if (string.IsNullOrWhiteSpace(_server.Ip) || string.IsNullOrWhiteSpace(_server.Port))
        {
            SetStatus("This server does not expose a joinable IP and port right now.");
            return;
        }

        // The saved entry uses the hostname as its name, together with the current IP and port.
        _configService.SaveServer(_server.Hostname, _server.Ip, _server.Port);
        SetStatus($"{_server.Hostname} saved.");
    }

    private void SetStatus(string text)
    {
        _statusTextBlock.Text = text;
        // Blank or whitespace-only text collapses the line again, so SetStatus with an empty
        // string clears it.
        _statusTextBlock.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The direct cast fails at run time if the resource stored under this key is not a Brush.
    /// </summary>
    private static Brush GetBrush(string key)
        => (Brush)Application.Current.Resources[key];
}
