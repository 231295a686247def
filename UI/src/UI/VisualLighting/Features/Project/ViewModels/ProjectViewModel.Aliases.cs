using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Names some partial files read for members that stand under another name.
/// </summary>
public sealed partial class ProjectViewModel
{
    // The elevation options are [ObservableProperty] fields named floorOptions / ceilingOptions (Options.cs);
    // ProjectViewModel.UserViewSwitch reads them as _floorOptions / _ceilingOptions.
    private ObservableCollection<CeilingElevOption> _floorOptions => FloorOptions;
    private ObservableCollection<CeilingElevOption> _ceilingOptions => CeilingOptions;

    /// <summary>Runs host work on the host's API thread (the same pump as RunRevitAsync).</summary>
    private Task RunOnRevitExecutorAsync(Action action) => _revit.RunAsync(_ => action());

    /// <summary>
    /// The bounds updates fetch room floor/ceiling candidates under this name; the fetch is
    /// LoadRoomElevationCandidatesAsync (ProjectViewModel.ViewBounds), false when the result must be dropped.
    /// </summary>
    private Task<bool> FetchCandidatesForRoomsAsync(List<ComposerRoomNode> rooms, Func<bool> canApply) =>
        LoadRoomElevationCandidatesAsync(rooms, canApply);

    /// <summary>The same fetch for rooms given by host id (the tree's nodes of those rooms).</summary>
    private Task<bool> FetchCandidatesForRoomsAsync(IReadOnlyList<Autodesk.Revit.DB.ElementId> roomIds, Func<bool> canApply)
    {
        var ids = roomIds.Select(Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue).ToHashSet();
        var rooms = _allLevels.SelectMany(l => l.Rooms)
            .Where(r => r.RoomId != null && ids.Contains(Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(r.RoomId)))
            .ToList();
        return LoadRoomElevationCandidatesAsync(GetRoomsNeedingCandidates(rooms), canApply);
    }

    /// <summary>Marks the fixture type demolished in the active view's phase; true when a type was queued.</summary>
    private Task<bool> SetFixtureFamilyDemolishedAsync(LightingFixtureItem item)
    {
        if (item?.FamilyTypeId is not long typeId)
            return Task.FromResult(false);
        DemolishFixtureFamily(typeId);
        return Task.FromResult(true);
    }

    /// <summary>Restores the fixture type; true when a type was queued.</summary>
    private Task<bool> SetFixtureFamilyUndemolishedAsync(LightingFixtureItem item)
    {
        if (item?.FamilyTypeId is not long typeId)
            return Task.FromResult(false);
        UndemolishFixtureFamily(typeId);
        return Task.FromResult(true);
    }
}
