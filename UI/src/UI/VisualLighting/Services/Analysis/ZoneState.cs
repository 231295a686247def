using System;
using System.Collections.Generic;

namespace UI.VisualLighting.Services.Analysis;

/// <summary>
/// The zone-analysis selection of a document: the selected and sorted work-plane grids, the design grid, the
/// height group and the differential profile. <see cref="WriteIfCurrent"/> writes only while the state is still at
/// the sequence a caller read.
/// </summary>
public sealed class ZoneState
{
    public long Sequence { get; private set; }

    public AnalysisGrid SelectedGrid { get; set; } = new();

    public List<AnalysisGrid> SortedGrids { get; set; } = new();

    public DesignCalculationGrid? DesignGrid { get; set; }

    public int SelectedHeightGroupSlot { get; set; } = AnalysisGrid.AllSlot;

    public DiffProfileState DiffProfileState { get; set; } = DiffProfileState.Disabled;

    public int DiffPivotSlot { get; set; } = AnalysisGrid.AllSlot;

    public List<AnalysisGrid> AnalysisGrids { get; } = new();

    public void Reset(AnalysisGrid selectedGrid, List<AnalysisGrid> sortedGrids, DesignCalculationGrid? designGrid,
        int selectedHeightGroupSlot, DiffProfileState diffProfileState, int diffPivotSlot)
    {
        SelectedGrid = selectedGrid;
        SortedGrids = sortedGrids;
        DesignGrid = designGrid;
        SelectedHeightGroupSlot = selectedHeightGroupSlot;
        DiffProfileState = diffProfileState;
        DiffPivotSlot = diffPivotSlot;
        Sequence++;
    }

    /// <summary>Runs <paramref name="write"/> when the state is still at <paramref name="sequence"/>; false otherwise.</summary>
    public bool WriteIfCurrent(long sequence, Action<ZoneState> write)
    {
        if (sequence != Sequence) return false;
        write(this);
        return true;
    }
}
