using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using Warp.Import;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// What LoadAsync (ProjectViewModel.Load) reads that no file declared: the scene restore sources, the displayed
/// analysis zone of a view, the placement types of the active view, and the state of features the add-in does not
/// write (serialized views, checkpoints, distribution versions, additional views): their reads find none.
/// </summary>
public sealed partial class ProjectViewModel
{
    // ---- Scene restore -------------------------------------------------------------------------------------------

    private SceneRestoreSources? _sceneRestoreSources;

    /// <summary>Where the scene selection of a load comes from (workflow, the view's applied scenes, the preference).</summary>
    private SceneRestoreSources _sceneRestore => _sceneRestoreSources ??= new SceneRestoreSources();

    /// <summary>A scene selection to restore: the Revit scene on/off and the document scenes by name.</summary>
    private sealed record SceneRestoreResult(bool IncludeRevit, string[] DocumentSceneNames, string Policy);

    private sealed class SceneRestoreSources
    {
        private (HashSet<string> Scenes, bool IncludeRevit)? _pending;

        /// <summary>A captured selection waits to be applied.</summary>
        public bool HasPending => _pending.HasValue;

        /// <summary>The captured selection, once; null when none was captured.</summary>
        public (HashSet<string>, bool)? Take()
        {
            var pending = _pending;
            _pending = null;
            return pending;
        }

        /// <summary>The workflow keeps no scene selection of its own: none.</summary>
        public SceneRestoreResult? TryResolveWorkflowState(bool isGuidedWorkflowActive, bool isDocumentWorkflowActive) => null;

        /// <summary>The scenes last applied to the view by the importer (names of the selected scene definitions).</summary>
        public SceneRestoreResult? TryResolveWorkspace(long viewId)
        {
            var state = SceneViewStateCache.GetState(Context.ActiveDocument, viewId);
            if (state == null)
                return null;
            var names = state.DesignerDoc?.SceneDefinitions?
                .Where(s => state.SelectedSceneIds?.Contains(s.Id) == true)
                .Select(s => s.Name)
                .ToArray() ?? Array.Empty<string>();
            return new SceneRestoreResult(state.IsRevitVisible, names, "Workspace");
        }

        /// <summary>The general preference: the Revit scene as the user set it, no document scene named.</summary>
        public SceneRestoreResult? TryResolveGeneral(bool useRevitScene) =>
            new(useRevitScene, Array.Empty<string>(), "General");
    }

    // ---- Displayed analysis zone -----------------------------------------------------------------------------------

    /// <summary>The analysis zone shown in a view: the view, the tree view it belongs to, whether the user saved bounds.</summary>
    private sealed record DisplayedAnalysisZone(long ViewId, long? TreeViewId, bool HasUserSavedBounds);

    private DisplayedAnalysisZone? _displayedAnalysisZone;
    private DisplayedAnalysisZone? _displayedAnalysisDataZone;
    private DisplayedAnalysisZone? _analysisZone;

    private SectionDisplay? _sectionDisplay;

    private SectionDisplay _sectionDisplayService => _sectionDisplay ??= new SectionDisplay(this);

    /// <summary>
    /// The analysis zone of a view: a view that shows calculation results (a results view, or the document's saved
    /// analysis view) has one; the user saved bounds when its stored scene state has a section box.
    /// </summary>
    private sealed class SectionDisplay
    {
        private readonly ProjectViewModel _owner;

        public SectionDisplay(ProjectViewModel owner) => _owner = owner;

        public bool HasDisplayedAnalysisZone() => _owner._displayedAnalysisZone != null;

        public DisplayedAnalysisZone? ResolveAndLoadDisplayedAnalysisZone(long viewId) => ResolveAndLoadAnalysisZone(viewId);

        public DisplayedAnalysisZone? ResolveAndLoadAnalysisZone(long viewId)
        {
            var doc = Context.ActiveDocument;
            if (doc?.GetElement(RevitIdHelper.FromLong(viewId)) is not View view || !ShowsCalculationResults(view, doc))
                return null;
            var state = DocumentStorage.RetrieveWorkingViewSceneState(view);
            long? tree = state != null && state.SourceViewId >= 0 ? state.SourceViewId : null;
            bool savedBounds = view is View3D { IsSectionBoxActive: true } && state != null;
            return new DisplayedAnalysisZone(viewId, tree, savedBounds);
        }

        /// <summary>Outside the fixture schedule, a view with calculation results opens on the results section.</summary>
        public bool TryRedirectFixtureSectionToCalculationResults(long viewId)
        {
            if (_owner.IsLightingFixtureMode)
                return false;
            var doc = Context.ActiveDocument;
            return doc?.GetElement(RevitIdHelper.FromLong(viewId)) is View view && ShowsCalculationResults(view, doc);
        }

        public bool TryRedirectFixtureSectionToCalculationResults(ElementId viewId) =>
            viewId != null && TryRedirectFixtureSectionToCalculationResults(viewId.Value);

        private static bool ShowsCalculationResults(View view, Document doc) =>
            VisualLightingViewHelper.ClassifyView(view) == VisualLightingViewKind.AnalysisResultView
            || DocumentStorage.RetrieveAnalysisViewId(doc) == view.Id.Value;
    }

    // ---- Placement types --------------------------------------------------------------------------------------------

    /// <summary>The lighting-fixture types placed in the active view.</summary>
    private List<ElementId>? PlacementTypes { get; set; }

    private readonly PlacementTypeCoordinator _propagationCoordinator = new();
    private readonly object? _propagationService = null;

    /// <summary>The fixtures placed in a view and the fixture types of the document (host thread).</summary>
    private sealed record PlacementActive(IReadOnlyList<ElementId> Fixtures);

    private sealed record PlacementPropagation(PlacementActive Active, IReadOnlyList<ElementId> Candidates, List<ElementId> PlacementTypes);

    private sealed class PlacementTypeCoordinator
    {
        /// <summary>
        /// The lighting fixtures placed in the active view (all of the document without one), the fixture types of
        /// the document as candidates, and the types of the placed fixtures; the current types when nothing is placed.
        /// </summary>
        public PlacementPropagation PropagateOnLoad(object? service, long? activeViewId, List<ElementId>? current)
        {
            var doc = Context.ActiveDocument;
            if (doc == null)
                return new PlacementPropagation(new PlacementActive(Array.Empty<ElementId>()), Array.Empty<ElementId>(), current ?? new List<ElementId>());
            var collector = activeViewId is { } viewId && doc.GetElement(RevitIdHelper.FromLong(viewId)) is View
                ? new FilteredElementCollector(doc, RevitIdHelper.FromLong(viewId))
                : new FilteredElementCollector(doc);
            var fixtures = collector.OfCategory(BuiltInCategory.OST_LightingFixtures).WhereElementIsNotElementType()
                .OfType<FamilyInstance>().ToList();
            var candidates = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_LightingFixtures)
                .WhereElementIsElementType().Select(e => e.Id).ToList();
            var types = fixtures.Select(f => f.GetTypeId()).Where(id => id != null).Distinct().ToList();
            return new PlacementPropagation(new PlacementActive(fixtures.Select(f => f.Id).ToList()), candidates,
                types.Count > 0 ? types : current ?? new List<ElementId>());
        }
    }

    // ---- Project settings the add-in keeps no record of ---------------------------------------------------------------

    private readonly ProjectArtifactPaths _innerVm = new();

    /// <summary>Where the project's artifacts (settings folder) are.</summary>
    private sealed class ProjectArtifactPaths
    {
        public string? ArtifactDirectory { get; private set; }

        public void UpdateArtifactPaths(string? directory) => ArtifactDirectory = directory;
    }

    /// <summary>The project file's version in the shared compute folder; none is recorded.</summary>
    private string? ProjectFileVersion { get; set; }

    private string? CoordinationInstallBehavior { get; set; }

    /// <summary>The shell layout read from the settings folder; the add-in writes none.</summary>
    private object? Layout { get; set; }

    private readonly DistributionVersions _distributionService = new();

    private sealed record ProjectFileVersions(string? ProjectVersion, string? CoordinationInstallBehavior);

    /// <summary>The versions a shared compute folder records; without a folder (the add-in sets up none), none.</summary>
    private sealed class DistributionVersions
    {
        public Task<ProjectFileVersions> GetFileVersionsAsync(string? folder) =>
            Task.FromResult(new ProjectFileVersions(null, null));
    }

    // ---- Serialized views (no file of them is written by the add-in) ---------------------------------------------------

    private string? raw_serialized_views;

    /// <summary>Who last saved the serialized views; none.</summary>
    private string? LastSavedBy { get; set; }

    private IReadOnlyList<ElementId> _loadedSerializedViewData = Array.Empty<ElementId>();

    private void SetFixtureModeState(IReadOnlyList<ElementId> loadedSerializedViewData) =>
        _loadedSerializedViewData = loadedSerializedViewData ?? Array.Empty<ElementId>();

    private enum requestPropertyType
    {
        GetTwo,
        GetThree,
    }

    private sealed record SerializedViewsLoad(IReadOnlyList<ElementId> Views, string? LastSavedBy, bool Success);

    private enum NoSerializedFilter
    {
        NoFilter,
        OnlyShowActive,
    }

    private NoSerializedFilter no_serializedFilter = NoSerializedFilter.NoFilter;
    private bool inside_calculationSerialized;
    private SerializedReference _selectedSerializeReference = SerializedReference.None;
    private readonly List<SerializedReference> _availableSerializedReferences = new();
    private object? _selectedSerializedRow;
    private readonly SerializeSelection _serializeSelection = new();

    /// <summary>A serialized view reference chosen in the results; none chosen by default.</summary>
    private sealed record SerializedReference(long ViewId)
    {
        public static SerializedReference None { get; } = new(-1);

        public bool HasSelection => ViewId >= 0;
    }

    /// <summary>The serialize filter's choice; nothing saves one, so nothing is restored.</summary>
    private sealed class SerializeSelection
    {
        public NoSerializedFilter Filter { get; private set; } = NoSerializedFilter.NoFilter;

        public List<long> ActiveSerializedNumbers { get; } = new();

        public bool Restore(NoSerializedFilter current, bool restore_buildAnalysisArtifactPaths) => false;

        public void SyncLegacySerializeFilter(NoSerializedFilter filter) => Filter = filter;

        public SerializedReference ResolveActiveSerializedReference(IReadOnlyList<SerializedReference> available, object? selectedRow) =>
            available.FirstOrDefault(r => r.HasSelection) ?? SerializedReference.None;

        public Task ResolveActiveAsync(IReadOnlyList<SerializedReference> available)
        {
            ActiveSerializedNumbers.Clear();
            ActiveSerializedNumbers.AddRange(available.Where(r => r.HasSelection).Select(r => r.ViewId));
            return Task.CompletedTask;
        }
    }

    /// <summary>The active view's name.</summary>
    public string? ViewName => SelectedView?.Name;

    public string? SerializeViewName => _selectedSerializeReference.HasSelection ? ViewName : null;

    public string? SerializeTotalFlux => null;

    public bool IsSerializeEnabled => _availableSerializedReferences.Count > 0;

    public bool SerializeCanDelete => _selectedSerializeReference.HasSelection;

    public bool SerializeIsVisible => IsSerializeEnabled;

    public string BuildAnalysisSerializeCounts => _availableSerializedReferences.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private Task<bool> HasValidatedSerializedArtifactAsync(long viewId) => Task.FromResult(false);

    private void LoadSerializedFilterFromStatusText() => no_serializedFilter = _serializeSelection.Filter;

    /// <summary>Serialized views carry no scene selection: the page's scenes stay as they are.</summary>
    private void ApplySerializedSceneSelection() => _logger?.LogDebug("[Serialize] No serialized scene selection to apply.");

    private readonly PhaseFilterState _phaseService = new();

    private sealed class PhaseFilterState
    {
        public bool ShouldApplyLightingPhaseFilter() => false;
    }

    // ---- Checkpoints (none are written by the add-in) ---------------------------------------------------------------

    private readonly CheckpointRecords _checkpointFixtures = new();

    private sealed class CheckpointRecords
    {
        private readonly HashSet<long> _loadedViews = new();

        public bool HasLoaded(long viewId) => _loadedViews.Contains(viewId);

        public void ClearLoadedCheckpointRecords(bool deleteLegacyFileOnVersionMismatch = true) => _loadedViews.Clear();
    }

    private bool HasLoadedCheckpointRecordsForView(long viewId) => _checkpointFixtures.HasLoaded(viewId);

    private Task<bool> RestoreCheckpointsFromFileAsync(long viewId) => Task.FromResult(false);

    private Task LoadSuperCalcCheckpointFromDataAsync() => Task.CompletedTask;

    private Task RestoreCheckpointCalculationZoneAsync(long viewId) => Task.CompletedTask;

    // ---- Views ----------------------------------------------------------------------------------------------------

    private List<long> additional_views = new();
    private List<long> linked_views = new();

    /// <summary>The active view id the shell holds is no view of the document (any more).</summary>
    private bool HasMissingActiveView() =>
        _viewService.ActiveViewId >= 0 && _viewService.Get(_viewService.ActiveViewId) == null;

    /// <summary>Additional and linked views are tracked by no file of the add-in: none.</summary>
    private Task<(List<long>, List<long>)> LoadAdditionalViewsAsync() =>
        Task.FromResult((new List<long>(), new List<long>()));

    private void LogTrackerMessage(string message) => _logger?.LogInformation("[Tracker] {Message}", message);

    /// <summary>The view's stored scene state becomes the session's (the active view when none is given).</summary>
    private void LoadActiveViewMetadataSnapshot(ElementId? viewId = null)
    {
        var doc = Context.ActiveDocument;
        var id = viewId ?? (_viewService.ActiveViewId >= 0 ? RevitIdHelper.FromLong(_viewService.ActiveViewId) : null);
        if (doc?.GetElement(id) is View view)
            _viewService.CurrentSceneState = DocumentStorage.RetrieveWorkingViewSceneState(view);
    }

    // ---- Fast path / type rotation -------------------------------------------------------------------------------

    /// <summary>Takes hydrated document data; the session hydrates none (see DocumentSessionHydration).</summary>
    private void HydrateAcquiredDocumentData(object data) => _availableViewsDirty = true;

    private void UpdateExportButtonLabel() => OnPropertyChanged(nameof(ViewName));

    private void InvalidateEditLevelCache() => _availableViewsDirty = true;

    /// <summary>The fixture type filter is rebuilt from the loaded rows.</summary>
    private Task RefreshFixtureTypeFilterItemsAsync()
    {
        FilterLightingFixtures();
        return Task.CompletedTask;
    }

    private Task UpdateTypeRotationArrowStateAsync() => Task.CompletedTask;

    // ---- Listeners ----------------------------------------------------------------------------------------------

    /// <summary>The fixture page's loading state, as the load's failure path sets it.</summary>
    private sealed class FixtureLoadNotifications
    {
        private readonly ProjectViewModel _owner;

        public FixtureLoadNotifications(ProjectViewModel owner) => _owner = owner;

        public void StopLightingFixtureLoadingTimer() { }

        public void SetLightingFixturePageLoading(bool loading) => _owner.IsLoadingFixtures = loading;
    }

    private void NotifyFixtures(Action<FixtureLoadNotifications> notify) => notify(new FixtureLoadNotifications(this));

    private readonly ImportUiNotifications _importUiNotifications = new();

    /// <summary>Tells the import panel the scene selector's text changed.</summary>
    private sealed class ImportUiNotifications
    {
        public event Action<string>? SceneTextChanged;

        public void NotifySceneTextChanged(string text) => SceneTextChanged?.Invoke(text);
    }

    /// <summary>After a load, the transient scene state is restored for the active view once, while the load is current.</summary>
    private async Task DeferTransientSceneRestoreAsync(int version)
    {
        if (!_loadCoordinator.IsCurrent(version) || !_forceTransientStateRestore)
            return;
        _forceTransientStateRestore = false;
        await RestoreSceneForActiveViewAsync();
    }

    // ---- Dollhouse camera -------------------------------------------------------------------------------------------

    private DollhouseCameraSnapshot? _cameraOrientation;

    /// <summary>The dollhouse camera: no distance/scale/perspective setting exists, so the defaults.</summary>
    private double DollhouseDistance => 0d;

    private bool DollhouseScaleEnabled => false;

    private bool DollhousePerspective => (Context.ActiveView as View3D)?.IsPerspective == true;

    private sealed record DollhouseCameraSnapshot(double Distance, bool ScaleEnabled, bool Perspective);

    private DollhouseCameraCoordinator? _dollhouseCamera;

    private DollhouseCameraCoordinator _dollhouseCoordinator => _dollhouseCamera ??= new DollhouseCameraCoordinator(this);

    private sealed class DollhouseCameraCoordinator
    {
        private readonly ProjectViewModel _owner;

        public DollhouseCameraCoordinator(ProjectViewModel owner) => _owner = owner;

        public DollhouseCameraSnapshot CreateCameraSnapshot(double distance, bool scaleEnabled, bool perspective) =>
            new(distance, scaleEnabled, perspective);

        /// <summary>With the dollhouse on, the dollhouse mode is applied again to the active view.</summary>
        public Task ApplyIfApplicableAsync(DollhouseCameraSnapshot cameraSnapshot, Func<long> activeViewIdProvider)
        {
            var viewId = activeViewIdProvider();
            if (!_owner._isDollhouseEnabled || viewId < 0)
                return Task.CompletedTask;
            return _owner.ApplyCurrentDollhouseModeToViewAsync(RevitIdHelper.FromLong(viewId));
        }
    }
}
