using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The luminaire schedule's own members that the partial files call and no file declared: the load entry
/// point around <c>LoadLightingFixturesIterationAsync</c>, the scene filter of the schedule, the filter
/// button label and the joins of the item event handlers to the handlers that exist.
/// </summary>
public sealed partial class ProjectViewModel
{
    private readonly FixtureLoadCoordinator _fixtureLoadCoordinator = new();
    private readonly LightingFixtureChangeTracker _fixtureChangeTracker = new();
    private IReadOnlyList<LightingFixtureItem> _lightingFixtureItems = Array.Empty<LightingFixtureItem>();
    private IReadOnlyList<LightingFixtureGroup> _lightingFixtureGroups = Array.Empty<LightingFixtureGroup>();
    private IReadOnlyList<LightingFixtureGroup> _pendingLightingFixtureGroups;

    /// <summary>The schedule rows are read as FixtureItems by the visibility code.</summary>
    private IReadOnlyList<LightingFixtureItem> FixtureItems => _allLightingFixtureItems;

    /// <summary>Shows the schedule's loading state at once (before any host query starts).</summary>
    private void EnterFixtureLoadingState()
    {
        IsLoadingFixtures = true;
    }

    /// <summary>
    /// Loads the schedule from the host: one iteration per request; a newer request makes this one stale.
    /// Groups held back while loading are published when the load ends.
    /// </summary>
    private async Task LoadLightingFixturesAsync(bool showScanWhenNoFixtures)
    {
        EnterFixtureLoadingState();
        var loadVersion = _fixtureLoadCoordinator.BeginLoad();
        var outcome = FixtureLoadIterationOutcome.Aborted;
        try
        {
            outcome = await LoadLightingFixturesIterationAsync(loadVersion);
        }
        finally
        {
            if (!_fixtureLoadCoordinator.IsStale(loadVersion))
            {
                IsLoadingFixtures = false;
                if (_pendingLightingFixtureGroups != null)
                {
                    LightingFixtureGroups = _pendingLightingFixtureGroups;
                    _pendingLightingFixtureGroups = null;
                }
            }
        }

        if (outcome == FixtureLoadIterationOutcome.Committed && showScanWhenNoFixtures && _allLightingFixtureItems.Count == 0)
            _logger?.LogInformation("[Fixtures] No lighting fixtures found in the project");
    }

    /// <summary>
    /// The names of the selected scenes (compared ignoring case); the calculation results ask for them
    /// <paramref name="lowercase" />, as their scene keys are stored.
    /// </summary>
    private HashSet<string> GetSelectedFixtureSceneNames(bool lowercase)
    {
        return new HashSet<string>(
            _sceneItems.Where(s => s.IsSelected).Select(s => lowercase ? s.Name.ToLowerInvariant() : s.Name),
            StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A scene filter is active when some of the scenes are not selected.</summary>
    private bool HasFixtureSceneFilter(bool lowercase) =>
        _sceneItems.Count > 0 && _sceneItems.Any(s => !s.IsSelected);

    /// <summary>The filter button's text: all scenes, the one scene selected, or how many are.</summary>
    private void UpdateFixtureFilterLabel()
    {
        var selected = _sceneItems.Where(s => s.IsSelected).ToList();
        FixtureFilterLabel = selected.Count == _sceneItems.Count
            ? GeneratedLabels.ButtonAllScenes
            : selected.Count switch
            {
                0 => GeneratedLabels.ButtonNoScenes,
                1 => selected[0].Name,
                _ => $"{selected.Count} Scenes"
            };
        HasActiveFixtureFilters = HasFixtureSceneFilter(false) || HideDemolished || HideGenericPhotometry || _hideOutsideViewBounds;
    }

    /// <summary>Shows or hides the fixture's type in the active view.</summary>
    private Task ToggleFixtureVisibilityAsync(LightingFixtureItem item, bool visible)
    {
        if (item?.FamilyTypeId is not long typeId)
            return Task.CompletedTask;

        _hasFixtureVisibilityChanges = true;
        SetFixtureFamilyInstanceVisibility(typeId, visible);
        NotifyGuidedLightingFixtureSummaryChanged();
        return Task.CompletedTask;
    }

    // The items' events are wired to these names; the handlers are OnFixtureItemPropertyChanged and
    // ToggleFixtureDemolishedAsync (ProjectViewModel.Demolition), the commands' targets DemolishFixtureFamilyAsync /
    // UndemolishFixtureFamilyAsync.
    private void OnFixtureItemVisibilityChanged(object sender, PropertyChangedEventArgs e) => OnFixtureItemPropertyChanged(sender, e);

    private void OnFixtureDemolishToggleRequested(LightingFixtureItem item, bool shouldDemolish) =>
        ToggleFixtureDemolishedAsync(item, shouldDemolish).FireAndForget(_logger, nameof(ToggleFixtureDemolishedAsync));

    private Task MarkFixtureDemolished(LightingFixtureItem item) => DemolishFixtureFamilyAsync(item);

    private Task MarkFixtureUndemolished(LightingFixtureItem item) => UndemolishFixtureFamilyAsync(item);

    /// <summary>
    /// A live snapshot from the host (types and their instance counts) updates the rows it knows at once;
    /// the full reload that follows replaces the list.
    /// </summary>
    private void ApplyLiveLightingFixtureSnapshot(LightingFixtureLiveSnapshot snapshot)
    {
        var byType = snapshot.Types.ToDictionary(t => t.TypeId);
        foreach (var item in _allLightingFixtureItems)
        {
            if (item.FamilyTypeId is long typeId && byType.TryGetValue(typeId, out var type))
                item.InstanceCount = type.InstanceCount;
        }
        NotifyGuidedLightingFixtureSummaryChanged();
    }
}
