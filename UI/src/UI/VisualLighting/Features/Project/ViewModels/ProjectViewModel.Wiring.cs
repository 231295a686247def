using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Helpers;
using Autodesk.Revit.DB;
using Nice3point.Revit.Toolkit;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>What the constructor (Construction.cs) wires: bounds events, command availability, host document tracking, the schedule report.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The host application whose DocumentChanged event the fixture schedule tracks (DocumentTracking.cs).</summary>
    private static Autodesk.Revit.ApplicationServices.Application _revitEvents => Context.Application;

    /// <summary>Bumped whenever the fixture document tracking is dropped, so work of an older registration can tell.</summary>
    private int _lightingFixtureInstanceSyncGeneration;

    /// <summary>The slabs and rooms the rooms' elevation candidates came from (ViewBounds.cs tracks them); a change to one refreshes them.</summary>
    private HashSet<long>? _lightingFixtureRoomCandidateSlabElementIds => Volatile.Read(ref _roomCandidateSlabElementIds);

    private HashSet<long>? _lightingFixtureTrackedRoomElementIds => Volatile.Read(ref _roomCandidateRoomElementIds);

    /// <summary>
    /// A slab, room or level changed: with <paramref name="RefreshRoomCandidates" /> the rooms' elevation candidates
    /// become stale (the next bounds update fetches them again); the fixtures' view-bounds state is recomputed on the
    /// UI thread.
    /// </summary>
    private Task EnsureLightingFixtureRoomContextForViewBoundsAsync(bool RefreshRoomCandidates)
    {
        if (RefreshRoomCandidates)
            Interlocked.Increment(ref _roomCandidateInvalidationVersion);
        return UIThread.GetDispatcher().InvokeAsync(() => RecomputeOutOfViewBoundsAsync()).Task.Unwrap();
    }

    private static LightingFixtureLiveSnapshot CaptureLiveLightingFixtureSnapshot(Document doc) => LightingFixtureLiveSnapshot.Capture(doc);

    /// <summary>A requested scene-preference write stores the working view's room/level selection.</summary>
    private void WireBoundsEvents(IProjectBoundsCoordinator boundsCoordinator) =>
        boundsCoordinator.ScenePreferenceWriteRequested += () => PersistSceneStateForDocumentAsync(_viewService.SessionWorkingViewId);

    /// <summary>The commands whose availability follows the page's state are re-queried when that state changes.</summary>
    private void WireAllCommands() => PropertyChanged += OnCommandStateChanged;

    private void OnCommandStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(LightingFixtureItems))
        {
            HideGenericsWithoutIesCommand.NotifyCanExecuteChanged();
            ShowGenericsWithoutIesCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>Re-queries the availability of the page's commands that have a can-execute rule (after a section box change).</summary>
    private void UpdateDependentCommands()
    {
        ResetIsolationCommand.NotifyCanExecuteChanged();
        HideGenericsWithoutIesCommand.NotifyCanExecuteChanged();
        ShowGenericsWithoutIesCommand.NotifyCanExecuteChanged();
        CreateScheduleCommand.NotifyCanExecuteChanged();
    }

    /// <summary>The fixture schedule follows the host's document changes.</summary>
    private void WireLightingFixtureListeners() => RegisterLightingFixtureDocumentTracking();

    /// <summary>The luminaire schedule as text: one line per fixture type, family, type and instance count.</summary>
    private string BuildSchedulingReport()
    {
        var report = new StringBuilder();
        foreach (var item in _allLightingFixtureItems.OrderBy(i => i.FamilyName).ThenBy(i => i.TypeName))
            report.AppendLine($"{item.FamilyName}\t{item.TypeName}\t{item.InstanceCount}");
        return report.ToString();
    }
}
