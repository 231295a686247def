using System;
using System.Collections.Generic;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Navigation requests from the import page (<see cref="Interfaces.IProjectImportNavigation" />): they are
/// stored in <see cref="_nav" /> (or as a pending room) and applied by the next project load.
/// </summary>
public sealed partial class ProjectViewModel
{
    private readonly ProjectNavigationContext _nav = new();

    private ProjectLoadCoordinator _loadCoordinator_;

    /// <summary>Orders the page's loads; made on first use because it reads the shell snapshot of this model.</summary>
    private ProjectLoadCoordinator _loadCoordinator => _loadCoordinator_ ??= new ProjectLoadCoordinator(CurrentShellSnapshot);

    /// <summary>Drops a load that a newer one has superseded.</summary>
    private bool CancelIfStale(int loadVersion) => !_loadCoordinator.IsCurrent(loadVersion);

    /// <summary>Rooms with calculation results, (host room id, name), rebuilt with the analysis combo items.</summary>
    public IReadOnlyList<(long, string)> AllAnalysisRoomNames { get; private set; } = Array.Empty<(long, string)>();

    /// <summary>Opens the calculation results filter on the next load.</summary>
    public void SelectCalculationResultsFilter()
    {
        _nav.AnalysisFilter = true;
    }

    /// <summary>Selects the room in the calculation results once the analysis combo items are (re)built.</summary>
    public void SelectAnalysisRoom(long roomId)
    {
        _nav.AnalysisFilter = true;
        _pendingAnalysisRoomId = roomId;
    }
}
