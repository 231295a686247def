/*
 * Builds the lighting fixture catalog in one load pass. It seeds a FixtureLoadState with the
 * designer document and a map from luminaire GUID to scene names, then runs the query on the Revit
 * thread through that state. Unless a newer load has started meanwhile, it swaps in the sorted
 * fixture list, rewires item events and refreshes the dependent properties, bounds and filters.
 * The state object carries inputs into the query and brings back items, element ids, view bounds,
 * counts and timings. The pass returns Aborted on a query exception or a stale version, and
 * Committed otherwise.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Autodesk.Revit.UI;
using Turbolift.WarpClasses;
using ProjectLightingFixtureFilter = UI.VisualLighting.Features.Project.Application.LightingFixtureFilter;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// loadVersion is checked against the load coordinator after the Revit query returns, so a pass
    /// that a newer load has overtaken discards its results instead of committing them.
    /// </summary>
    private async Task<FixtureLoadIterationOutcome> LoadLightingFixturesIterationAsync(long loadVersion)
    {
        var state = new FixtureLoadState(this);
        var totalStopwatch = Stopwatch.StartNew();
        long revitQueryElapsedMs = 0;
        state.DocumentSource = "designer";
        state.TrackedFixtureElementIds = new HashSet<long>();
        // The designer document is read only when the view page's lazy value already exists, so a
        // load never forces that page to be created; in that case DesignerDoc stays null.
        state.DesignerDoc = _viewPageVm.IsValueCreated ? _viewPageVm.Value.Export.DesignerDocument : null;
        _replacedRevitLuminaireIdentity = ProjectLightingFixtureFilter.BuildReplacedRevitLuminaireIdentity(state.DesignerDoc);
        _logger.LogDebug("[Fixtures] Replacement identity: guids={GuidCount}, typeIds={TypeIdCount}, catalogKeys={CatalogKeyCount}",
            _replacedRevitLuminaireIdentity.DefinitionGuidLabels.Count,
            _replacedRevitLuminaireIdentity.DefinitionIdLabels.Count,
            _replacedRevitLuminaireIdentity.CatalogDescriptionLabels.Count);
        // True exactly when no in-memory designer document was found above, so the query can tell
        // the two cases apart.
        state.NeedsStoredDocumentLookup = state.DesignerDoc == null;
        state.LumGuidToScenes = new Dictionary<Guid, List<string>>();
        state.PersistedDesignerDoc = null;

        if (state.DesignerDoc?.SceneDefinitions != null && state.DesignerDoc.LuminaireDefinitions != null)
        {
            foreach (WarpSceneDefinition scene in state.DesignerDoc.SceneDefinitions)
            {
                if (scene.IncludedLuminaireDefinitionSettings == null)
                    continue;

                // Prefers the display name of the scene item with the same Id and falls back to
                // the definition's own name.
                string sceneName = _sceneItems.FirstOrDefault(s => s.Id == scene.Id)?.Name ?? scene.Name;
                foreach (Guid luminaireGuid in scene.IncludedLuminaireDefinitionSettings.Keys)
                {
                    // A luminaire gets one entry per scene that includes it: a GUID in scenes "A"
                    // and "B" maps to ["A", "B"]. Within one scene a GUID appears once, because it
                    // comes from dictionary keys.
                    if (!state.LumGuidToScenes.TryGetValue(luminaireGuid, out var scenes))
                        state.LumGuidToScenes[luminaireGuid] = scenes = new List<string>();
                    scenes.Add(sceneName);
                }
            }
        }

        _logger.LogDebug("[Fixtures] Loading: sceneItems={SceneCount}, sceneMemberships={SceneMembershipCount}",
            _sceneItems.Count,
            state.LumGuidToScenes.Sum(pair => pair.Value.Count));

        // The debug-level check is captured once into the state so later work can test it cheaply.
        state.FixtureDebugLoggingEnabled = _logger.IsEnabled(LogLevel.Debug);
        if (state.FixtureDebugLoggingEnabled && state.DesignerDoc?.SceneDefinitions != null)
        {
            int sceneCount = state.DesignerDoc.SceneDefinitions.Count;
            int sceneDefinitionLinkCount = state.DesignerDoc.SceneDefinitions.Sum(scene => scene.IncludedLuminaireDefinitionSettings?.Count ?? 0);
            int definitionCount = state.DesignerDoc.LuminaireDefinitions?.Count ?? 0;
            _logger.LogDebug("[Fixtures] DesignerDoc diagnostics: scenes={SceneCount}, definitions={DefinitionCount}, sceneDefinitionLinks={SceneDefinitionLinkCount}",
                sceneCount, definitionCount, sceneDefinitionLinkCount);
        }

        state.Items = new List<LightingFixtureItem>();
        // True only when the preferences turn off the Revit scene and at least one scene item is a
        // Revit scene.
        state.IsRevitFakeScene = !_appearanceService.Preferences.UseRevitScene && _sceneItems.Any(s => s.IsRevitScene);

        try
        {
            // Warnings are suppressed only for the length of the query; the finally block clears
            // the flag even when the query throws.
            _suppressFixtureLoadWarnings = true;
            var revitQueryStopwatch = Stopwatch.StartNew();
            await _revit.RunAsync(state.QueryRevit);
            revitQueryElapsedMs = revitQueryStopwatch.ElapsedMilliseconds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Fixtures] Exception during Revit fixture query");
            // On failure the existing fixture list, subscriptions and tracker snapshot are left
            // untouched.
            return FixtureLoadIterationOutcome.Aborted;
        }
        finally
        {
            _suppressFixtureLoadWarnings = false;
        }

        // This check comes after the await, so results from a superseded load never replace newer
        // data.
        if (_fixtureLoadCoordinator.IsStale(loadVersion))
            return FixtureLoadIterationOutcome.Aborted;

        // The change tracker receives the element ids collected during this query, replacing its
        // earlier set.
        _fixtureChangeTracker.ReplaceSnapshot(state.TrackedFixtureElementIds);
        // Sorts case-insensitively by display label, then by type name for equal labels.
        var sortedItems = state.Items
            .OrderBy(i => i.DisplayLabel, StringComparer.OrdinalIgnoreCase)
            .ThenBy(i => i.TypeName, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Handlers are detached from the old items before the list is replaced, so discarded items
        // stop calling back and no item is subscribed twice.
        foreach (var item in _allLightingFixtureItems)
        {
            item.PropertyChanged -= OnFixtureItemVisibilityChanged;
            item.DemolishToggleRequested -= OnFixtureDemolishToggleRequested;
        }
        _allLightingFixtureItems = sortedItems;
        foreach (var item in _allLightingFixtureItems)
        {
            item.PropertyChanged += OnFixtureItemVisibilityChanged;
            item.DemolishToggleRequested += OnFixtureDemolishToggleRequested;
        }

        // Records the project data cache version that this catalog matches.
        _fixtureLoadCoordinator.MarkCatalogLoaded(_projectDataCache.Version);
        _logger.LogDebug("[Fixtures] Loaded {Count} total fixtures", _allLightingFixtureItems.Count);
        _logger.LogInformation("[Fixtures.Performance] Catalog load completed in {ElapsedMs} ms: loadVersion={LoadVersion}, revitQueryMs={RevitQueryMs}, source={DocumentSource} sourceMs={DocumentSourceMs}, collectionMs={CollectionMs}, instances={InstanceCount}, symbols={SymbolCount}, families={FamilyCount}, previews={PreviewCount} previewMs={PreviewMs}, photometryChecks={PhotometryCheckCount} photometryCheckMs={PhotometryCheckMs}, rows={RowCount}, externalEvents=1",
            totalStopwatch.ElapsedMilliseconds,
            loadVersion,
            revitQueryElapsedMs,
            state.DocumentSource,
            state.DocumentSourceElapsedMs,
            state.FixtureCollectionElapsedMs,
            state.FixtureInstanceCount,
            state.SymbolCount,
            state.FamilyCount,
            state.PreviewCount,
            state.PreviewElapsedMs,
            state.PhotometryCheckCount,
            state.PhotometryCheckElapsedMs,
            _allLightingFixtureItems.Count);

        OnPropertyChanged(nameof(FixtureAvailableScenes));
        OnPropertyChanged(nameof(FixtureFilterMenuItems));
        OnPropertyChanged(nameof(AnalysisFilterMenuItems));
        OnPropertyChanged(nameof(HideDemolishedLabel));
        OnPropertyChanged(nameof(HideDemolishedDescription));
        // Falls back to empty maps when the query left the bounds data unset, so later readers
        // never see null.
        _outOfViewBoundsData = state.LoadViewBounds ?? new Dictionary<long, LightingFixtureViewBoundsCount>();
        _visualOutOfViewBoundsData = state.LoadVisualViewBounds ?? new Dictionary<Guid, LightingFixtureViewBoundsCount>();
        OnPropertyChanged(nameof(FixtureEmptyStateText));
        // Bounds state is recomputed before filtering and before the bounds-sensitive summaries
        // are notified.
        RecomputeGuidedCalcZoneBoundsState();
        FilterLightingFixtures();
        NotifyGuidedBoundsSensitiveSummaryChanged();
        // The view update is started without being awaited; the helper is given the logger and
        // method name, and this pass returns Committed straight away.
        UI.VisualLighting.Helpers.TaskExtensions.FireAndForget(ApplyLightingFixtureFiltersToActiveViewAsync(), _logger, nameof(ApplyLightingFixtureFiltersToActiveViewAsync));
        return FixtureLoadIterationOutcome.Committed;
    }

    /// <summary>
    /// State shared between a fixture load and its query on the Revit thread.
    /// </summary>
    private sealed partial class FixtureLoadState
    {
        public FixtureLoadState(ProjectViewModel owner)
        {
            Owner = owner;
        }

        public ProjectViewModel Owner { get; }

        /// <summary>
        /// Timings and counts are filled in during the query and read here only for the performance
        /// log line.
        /// </summary>
        public long DocumentSourceElapsedMs;
        public long FixtureCollectionElapsedMs;
        public long PreviewElapsedMs;
        public long PhotometryCheckElapsedMs;
        public int FixtureInstanceCount;
        public int SymbolCount;
        public int FamilyCount;
        public int PreviewCount;
        public int PhotometryCheckCount;
        public string DocumentSource = "designer";
        /// <summary>
        /// Left null when the query produces no bounds data; the commit step swaps in empty maps.
        /// </summary>
        public Dictionary<long, LightingFixtureViewBoundsCount>? LoadViewBounds;
        public Dictionary<Guid, LightingFixtureViewBoundsCount>? LoadVisualViewBounds;
        public HashSet<long> TrackedFixtureElementIds = new HashSet<long>();
        public WarpDesignerDocument? DesignerDoc;
        public bool NeedsStoredDocumentLookup;
        public Dictionary<Guid, List<string>> LumGuidToScenes = new Dictionary<Guid, List<string>>();
        public WarpDesignerDocument? PersistedDesignerDoc;
        public bool FixtureDebugLoggingEnabled;
        public List<LightingFixtureItem> Items = new List<LightingFixtureItem>();
        public bool IsRevitFakeScene;
    }
}
