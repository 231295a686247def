using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using UI.VisualLighting.Helpers;
using ProjectLightingFixtureFilter = UI.VisualLighting.Features.Project.Application.LightingFixtureFilter;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>Matching counts of the last filter pass (the empty state explains itself with them).</summary>
    private ProjectLightingFixtureFilter.FilterCounts _fixtureFilterCounts = ProjectLightingFixtureFilter.FilterCounts.Empty;

    /// <summary>The Revit luminaires the designer document replaced (by definition guid, type id, catalog text).</summary>
    private ProjectLightingFixtureFilter.ReplacedRevitLuminaireIdentity _replacedRevitLuminaireIdentity;

    /// <summary>
    /// Filters the schedule rows by the selected scenes, the demolished / without-IES / outside-view-bounds
    /// options and the search text, publishes the rows and their groups, and keeps the counts the empty
    /// state explains itself with.
    /// </summary>
    private void FilterLightingFixtures()
    {
        var (rows, counts) = ProjectLightingFixtureFilter.Apply(
            _allLightingFixtureItems,
            new ProjectLightingFixtureFilter.Options(
                SelectedScenes: GetSelectedFixtureSceneNames(false),
                HasSceneFilter: HasFixtureSceneFilter(false),
                HideDemolished: HideDemolished,
                HideGenericPhotometry: HideGenericPhotometry,
                HideOutsideViewBounds: _hideOutsideViewBounds,
                ViewBounds: _outOfViewBoundsData,
                VisualViewBounds: _visualOutOfViewBoundsData,
                SearchText: _searchText));

        _fixtureFilterCounts = counts;
        LightingFixtureItems = rows.Select(r => r.Item).ToList();
        RebuildLightingFixtureGroups(rows);
        HasActiveFixtureFilters = HasFixtureSceneFilter(false) || HideDemolished || HideGenericPhotometry
            || _hideOutsideViewBounds || !string.IsNullOrWhiteSpace(_searchText);
        OnPropertyChanged(nameof(FixtureEmptyStateText));
        OnPropertyChanged(nameof(HasActiveFilter));
        NotifyGuidedLightingFixtureSummaryChanged();
    }

    /// <summary>Refilters the schedule once the dispatcher is idle (after a burst of changes).</summary>
    private Task QueueLightingFixturesFilterRefreshAsync() =>
        UIThread.GetDispatcher().InvokeAsync(FilterLightingFixtures, DispatcherPriority.ContextIdle).Task;
}
