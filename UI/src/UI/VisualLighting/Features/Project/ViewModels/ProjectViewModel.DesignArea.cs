using System.Collections.Generic;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The applied design area's facts that ProjectViewModel.Persistence stores with the working view.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>A design area was applied to the working view (a mode, rooms or levels).</summary>
    private bool HasAppliedDesignArea => _appliedDesignAreaMode != null || _appliedRoomIds.Count > 0 || _appliedLevelIds.Count > 0;

    /// <summary>What the stored selection holds: "Rooms", "Levels" or "" when empty (rooms win over levels).</summary>
    private static string SelectionKindFor(IReadOnlyCollection<long> roomIds, IReadOnlyCollection<long> levelIds) =>
        roomIds?.Count > 0 ? "Rooms" : levelIds?.Count > 0 ? "Levels" : string.Empty;

    /// <summary>The host id of the view the working view was made from; -1 when none.</summary>
    private long GetWorkingViewSourceId() => _sourceViewId == null ? -1L : RevitIdHelper.GetRevitIdValue(_sourceViewId);
}
