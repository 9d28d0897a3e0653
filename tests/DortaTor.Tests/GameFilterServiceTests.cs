/*
 * Checks that switching one game off in the shared GameFilterService stops only that game from
 * matching, that an unknown game still matches, and that FiltersChanged fires once for the change.
 * The finally block restores the shared state.
 */
using DortaTor.Services;
using Xunit;

namespace DortaTor.Tests;

public sealed class GameFilterServiceTests
{
    [Fact]
    public void AGameSwitchedOff_NoLongerMatches_AndFiltersChangedIsRaised()
    {
        var filters = GameFilterService.Instance;
        var raised = 0;
        EventHandler handler = (_, _) => raised++;
        filters.FiltersChanged += handler;
        try
        {
            filters.SetEnabled("apb", false);

            Assert.False(filters.Matches("apb"));
            Assert.True(filters.Matches("telvelix"));
            Assert.True(filters.Matches("some new game"));
            Assert.Equal(1, raised);
        }
        finally
        {
            filters.SetEnabled("apb", true);
            filters.FiltersChanged -= handler;
        }
    }
}
