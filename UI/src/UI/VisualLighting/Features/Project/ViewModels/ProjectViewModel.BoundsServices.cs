using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What the levels/rooms bounds update (UserViewSwitch.cs) reads: the bounds computation, section-box reads and writes,
/// the isolated-elevation display and the room candidates query.</summary>
public sealed partial class ProjectViewModel
{
    private ProjectBoundsOrchestrator? _boundsOrchestratorInstance;
    private LevelsUpdateCoordinator? _levelsUpdateCoordinatorInstance;
    private RoomBoundsStaging? _stagingServiceInstance;
    private SectionBoxBridge? _sectionBoxBridgeInstance;
    private SectionBoundsApplier? _applySectionBoundsInstance;
    private IsolatedBoundsPolicy? _isolatedBoundsPolicyInstance;
    private RoomCandidatesQuery? _tagLocationQueryBridgeInstance;
    private ExternalEventRequests? _externalEventRequestsInstance;
    private readonly ViewSectionBoxElevationService _viewSectionBoxElevationService = new();
    private readonly ViewSectionBoxElevationMapper _viewSectionBoxElevationMapper = new();

    private ProjectBoundsOrchestrator _boundsOrchestrator => _boundsOrchestratorInstance ??= new ProjectBoundsOrchestrator(_revit, _projectDataCache);
    private LevelsUpdateCoordinator _levelsUpdateCoordinator => _levelsUpdateCoordinatorInstance ??= new LevelsUpdateCoordinator(this);
    private RoomBoundsStaging _stagingService => _stagingServiceInstance ??= new RoomBoundsStaging();
    private SectionBoxBridge _sectionBoxBridge => _sectionBoxBridgeInstance ??= new SectionBoxBridge(this);
    private SectionBoundsApplier _applySectionBounds => _applySectionBoundsInstance ??= new SectionBoundsApplier(this);
    private IsolatedBoundsPolicy _applyIsolatedBoundsInWorkingViewWhenOpenPolicy => _isolatedBoundsPolicyInstance ??= new IsolatedBoundsPolicy(this);
    private RoomCandidatesQuery _tagLocationQueryBridge => _tagLocationQueryBridgeInstance ??= new RoomCandidatesQuery(this);
    private ExternalEventRequests _externalEventRequests => _externalEventRequestsInstance ??= new ExternalEventRequests();

    /// <summary>Whether elements are isolated in the view (the isolate command's state).</summary>
    private bool IsolationStatus => isolateActive;

    /// <summary>The levels inside the isolated section box, with the box's bottom and top measured from each.</summary>
    [ObservableProperty] private IReadOnlyList<string> isolatedElevLevels = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<string> isolatedElevMinLabels = Array.Empty<string>();
    [ObservableProperty] private IReadOnlyList<string> isolatedElevMaxLabels = Array.Empty<string>();

    /// <summary>Host work that reports whether it did its job.</summary>
    private Task RunOnRevitExecutorAsync(Func<bool> action) => _revit.RunAsync(_ => action());

    /// <summary>With nothing selected: the working view gets back the section box it had first; false when none is kept.</summary>
    private bool ApplyWorkingView3DSectionBoxStrategy()
    {
        if (_viewService.OriginalSectionBox == null) return false;
        _viewService.RestoreOriginalSectionBox();
        return true;
    }

    /// <summary>Floor and ceiling choices back to Auto.</summary>
    private void ResetCeilingFloorToAuto()
    {
        _userCeilingChoiceIsAuto = true;
        _userCeilingChoiceValue = null;
        _userFloorChoiceIsAuto = true;
        _userFloorChoiceValue = null;
        _changedDropdownAxes = UI.VisualLighting.Services.ViewManagement.RoomAxes.None;
        RebuildElevOptions();
    }

    /// <summary>Floor/ceiling candidates for the selected rooms that have none yet.</summary>
    private Task FetchCandidatesAsync(int version) =>
        LoadDeferredElevationCandidatesAsync(
            GetRoomsNeedingCandidates(_allLevels.SelectMany(l => l.Rooms).Where(r => r.IsSelected)),
            version);

    /// <summary>Rooms without a plan box use the view's section box: it is kept as the staged room box and its
    /// bottom/top become the live floor/ceiling.</summary>
    private void UseProjectData(SectionCandidateData? data)
    {
        _projectDataCache.SetActiveViewSectionBox3d(data == null ? null : new SectionBox3d(data.SectionBox.Min, data.SectionBox.Max));
        _stagingService.StagedRoomBox = data?.SectionBox;
        if (data == null) return;
        _liveSyncedFloorZ = data.SectionBox.Min.Z;
        _liveSyncedCeilingZ = data.SectionBox.Max.Z;
    }

    /// <summary>Selected rooms without their own heights take the section box's bottom and top as floor/ceiling.</summary>
    private Task ApplyRoomMinElevationFallbackAsync(SectionBoxUpdateResult updateResult, int version)
    {
        if (!updateResult.Succeeded || updateResult.Bounds == null || !_boundsCoordinator.IsCurrent(version))
            return Task.CompletedTask;
        foreach (var room in _allLevels.SelectMany(l => l.Rooms).Where(r => r.IsSelected))
        {
            room.FloorElevFt ??= updateResult.Bounds.Min.Z;
            room.CeilingElevFt ??= updateResult.Bounds.Max.Z;
        }
        RebuildElevOptions();
        return Task.CompletedTask;
    }

    private void ClearIsolatedElevationDisplay()
    {
        IsolatedElevLevels = Array.Empty<string>();
        IsolatedElevMinLabels = Array.Empty<string>();
        IsolatedElevMaxLabels = Array.Empty<string>();
    }

    /// <summary>The named level's elevation with the box's bottom and top; null when the level is outside the box.</summary>
    private (double Elevation, double Bottom, double Top)? MeasureLevelElevation(string levelName, BoundingBoxXYZ bounds)
    {
        var level = _allLevels.FirstOrDefault(l => l.Name == levelName);
        if (level == null || level.ProjectElevation < bounds.Min.Z || level.ProjectElevation > bounds.Max.Z) return null;
        return (level.ProjectElevation, bounds.Min.Z, bounds.Max.Z);
    }

    private sealed class LevelsUpdateCoordinator
    {
        private readonly ProjectViewModel _owner;
        public LevelsUpdateCoordinator(ProjectViewModel owner) => _owner = owner;

        /// <summary>Shows the warning in the page's status line; null clears a warning shown before.</summary>
        public void SetWarning(string? warning)
        {
            if (warning == null && !_owner.IsStatusError) return;
            _owner.StatusText = warning;
            _owner.IsStatusError = warning != null;
        }
    }

    /// <summary>The section box used as the selected rooms' plan box while they have none.</summary>
    private sealed class RoomBoundsStaging
    {
        public BoundingBoxXYZ? StagedRoomBox { get; set; }

        public void ClearRoomBBox() => StagedRoomBox = null;
    }

    private sealed record SectionBoxUpdateResult(bool Succeeded, BoundingBoxXYZ? Bounds);

    /// <summary>Reads the active 3D view's section box into the page's cache.</summary>
    private sealed class SectionBoxBridge
    {
        private readonly ProjectViewModel _owner;
        public SectionBoxBridge(ProjectViewModel owner) => _owner = owner;

        public async Task<SectionBoxUpdateResult> UpdateSectionBoxFromCurrentViewAsync()
        {
            BoundingBoxXYZ? bounds = null;
            await _owner._revit.RunAsync(app =>
            {
                if (app.ActiveUIDocument?.Document?.ActiveView is View3D { IsSectionBoxActive: true } view)
                    bounds = view.GetSectionBox();
            });
            _owner._projectDataCache.SetActiveViewSectionBox3d(bounds == null ? null : new SectionBox3d(bounds.Min, bounds.Max));
            return new SectionBoxUpdateResult(bounds != null, bounds);
        }
    }

    /// <summary>Sets a box as the active 3D view's section box (host thread).</summary>
    private sealed class SectionBoundsApplier
    {
        private readonly ProjectViewModel _owner;
        public SectionBoundsApplier(ProjectViewModel owner) => _owner = owner;

        public bool Execute(BoundingBoxXYZ bounds) => _owner._viewService.ApplySectionBoxToActiveView(Context.UiApplication, bounds);

        public bool Execute(SectionBox3d bounds) => Execute(bounds.ToBoundingBox());
    }

    /// <summary>
    /// While elements are isolated and the working view is open but not active, the bounds go to the working
    /// view (the isolation lives there); otherwise the policy declines.
    /// </summary>
    private sealed class IsolatedBoundsPolicy
    {
        private readonly ProjectViewModel _owner;
        public IsolatedBoundsPolicy(ProjectViewModel owner) => _owner = owner;

        public bool Apply(BoundingBoxXYZ bounds, bool isolated)
        {
            var workingViewId = _owner._viewService.SessionWorkingViewId;
            var doc = Context.ActiveDocument;
            if (!isolated || workingViewId <= 0 || doc == null || !_owner._viewService.WorkingViewExists) return false;
            if (doc.ActiveView?.Id.GetRevitIdValue() == workingViewId) return false;
            return _owner._viewService.ApplySectionBox(Context.UiApplication, doc, workingViewId.ToElementId(), bounds);
        }
    }

    private sealed record RoomCandidatesResponse(
        IReadOnlyDictionary<long, (IReadOnlyList<double> Floors, IReadOnlyList<double> Ceilings)> Candidates);

    /// <summary>Floor/ceiling candidates of rooms by id: the slabs around each room (LoadRoomElevationCandidatesAsync).</summary>
    private sealed class RoomCandidatesQuery
    {
        private readonly ProjectViewModel _owner;
        public RoomCandidatesQuery(ProjectViewModel owner) => _owner = owner;

        public async Task<RoomCandidatesResponse?> GetCandidatesAsync(long viewId, long[] roomIds)
        {
            var ids = roomIds.ToHashSet();
            var rooms = _owner._allLevels.SelectMany(l => l.Rooms)
                .Where(r => r.RoomId != null && ids.Contains(r.RoomId.GetRevitIdValue()))
                .ToList();
            if (!await _owner.LoadRoomElevationCandidatesAsync(_owner.GetRoomsNeedingCandidates(rooms), () => true))
                return null;
            var candidates = new Dictionary<long, (IReadOnlyList<double> Floors, IReadOnlyList<double> Ceilings)>();
            foreach (var id in ids)
                if (_owner._cachedRoomCandidates.TryGetValue(id, out var cached))
                    candidates[id] = (cached.Item1, cached.Item2);
            return new RoomCandidatesResponse(candidates);
        }
    }

    /// <summary>The host requests the page makes through the external event: switching the active view.</summary>
    private sealed class ExternalEventRequests
    {
        public SwitchActiveViewRequest SwitchActiveViewHandler { get; } = new();
    }

    /// <summary>Makes a view of the active document the active view (host thread).</summary>
    private sealed class SwitchActiveViewRequest
    {
        public void Run(ElementId viewId)
        {
            var uiDocument = Context.ActiveUiDocument;
            if (uiDocument?.Document?.GetElement(viewId) is View view)
                uiDocument.ActiveView = view;
        }
    }

    /// <summary>Names of the requests (log texts).</summary>
    private static class ExternalEventRequestExecutorExtensions
    {
        public static SwitchActiveViewRequest SwitchActiveViewHandler(ExternalEventRequests requests) => requests.SwitchActiveViewHandler;
    }

    /// <summary>Runs a host request; a failure is logged with <c>busyMessage</c> and reported as false.</summary>
    private static class ActiveViewRequestExecutor
    {
        public static bool TryControlExecutor(Action<ElementId> run, ElementId viewId, ILogger logger, string requestName, string busyMessage)
        {
            try
            {
                run(viewId);
                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "{Request}: {Message}", requestName, busyMessage);
                return false;
            }
        }
    }
}
