/*
 * Exposes the shared game filter service's options to the page and passes each toggle switch
 * change to that service, using the switch's string Tag as the key.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DortaTor.Models;
using DortaTor.Services;

namespace DortaTor.Pages
{
    public sealed partial class GamesPage : Page
    {
        public IReadOnlyList<GameFilterOption> Options
        {
            get => _filterService.Options;
        }

        private readonly GameFilterService _filterService = GameFilterService.Instance;

        public GamesPage()
        {
            this.InitializeComponent();
        }

        private void GameToggle_Changed(object sender, RoutedEventArgs e)
        {
            // Events from senders that are not a ToggleSwitch, or whose Tag is not a string, are
            // ignored.
            if (sender is ToggleSwitch toggle && toggle.Tag is string key)
            {
                _filterService.SetEnabled(key, toggle.IsOn);
            }
        }
    }
}
