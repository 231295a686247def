/*
 * Moves one calc grid's summary tag. The command starts in selection mode. Once a grid is selected
 * it switches to point input, and the preview draws a line from the tag's current world location
 * to the snapped cursor. The first pick converts that point into the grid's local frame, stores it
 * as the summary offset, turns the summary on and commits a single change. The command then ends.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Moves the summary tag of a calc grid: pick a grid, then pick where its summary goes. The tag
/// is shown on the grid if it was hidden.
/// </summary>
internal class GridTagMove : BaseDesignCmd
{
    /// <summary>
    /// Null until a CalcGrid is found in the selection. While null, previews prompt for a grid and
    /// picks are ignored.
    /// </summary>
    private CalcGrid? grid;

    public GridTagMove(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "gridtagmove";
        DisplayName = "Move Grid Summary";
        Description = "Move the summary tag of a calc grid";
        Summary = "Move Grid Summary places the summary tag of a calculation grid. Select a calculation grid, then click where its summary (average, maximum, minimum and ratios) should be shown. The summary is turned on for that grid.";
        InputMode = InputMode.Selection;
        SelectableTypes = [typeof(CalcGrid)];
        CanRightClickRepeat = true;
    }

    public override void Start()
    {
        if (CheckForGrid())
        {
            OnStatusChanged(new DesignerCommandStatus("Click the new location of the grid summary"));
        }
        else
        {
            OnStatusChanged(new DesignerCommandStatus("Select a calc grid"));
        }
    }

    private bool CheckForGrid()
    {
        grid = SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
        if (grid != null)
        {
            // From here on, clicks are read as the new tag location instead of as selection.
            InputMode = InputMode.Basepoint;
            return true;
        }
        return false;
    }

    public override bool StepComplete()
    {
        // The first step completion after selecting a grid starts point input. Any other step
        // completion ends the command without moving the tag.
        if (grid == null && CheckForGrid())
        {
            OnStatusChanged(new DesignerCommandStatus("Click the new location of the grid summary"));
            return true;
        }
        OnEnded(new DesignerCommandResult { Status = "Grid summary not moved", Success = false });
        return true;
    }

    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        if (grid == null) return new DesignerCommandPreview("Select a calc grid");
        var snapPt = GetSnap(point);
        var ents = new List<IDrawingEntity>();
        var from = grid.SummaryLocationWorld();
        // No line is drawn when the cursor is exactly on the current tag location, or when the two
        // points are not valid vertices.
        if (from != snapPt.Point && Polyline3.ValidVerticies([from, snapPt.Point]))
        {
            ents.Add(new Polyline3([from, snapPt.Point], drawingId) { Color = System.Drawing.Color.Blue, IsUIDrawingEntity = true });
        }
        AddSnapPreview(ref ents, snapPt);
        return new DesignerCommandPreview("Click the new location of the grid summary", ents.ToArray());
    }

    public override bool PointSelected(RawPickData point)
    {
        if (grid == null) return false;
        var snapPt = GetSnap(point);
        // The summary offset is kept in the grid's own XY plane, relative to its basepoint.
        var local = OrientationMatrix.TransformLocationToLocal(snapPt.Point, grid.Basepoint, grid.Orientation);
        // Only local X and Y are kept, so the height of the picked point has no effect on the
        // offset.
        grid.SummaryOffset = new XY(local.X, local.Y);
        // Placing the tag also shows it, even if the summary was turned off for this grid.
        grid.ShowSummary = true;
        var change = new EntityChange { Label = DisplayName };
        change.TrackChanged([grid]);
        var committed = project.CommitChange(change);
        // The command ends after a single pick, leaving the moved grid selected.
        OnEnded(new DesignerCommandResult { Status = "Grid summary moved", Success = true, Entities = committed, Selection = [grid.Id] });
        return true;
    }
}
