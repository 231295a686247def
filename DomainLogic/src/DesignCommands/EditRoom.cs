/*
 * Drives a small state machine over a room outline. While no room is held, the command stays in
 * selection mode. Once a room is found, it switches to point input and works on an open copy of
 * the perimeter. Clicks alternate between picking up the nearest corner and putting it down, and
 * the live preview shows the outline with the held corner following the cursor. On the final step
 * the outline is closed again, written back with UpdatePerimeter and committed as one change.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using Color = System.Drawing.Color;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Reshapes the outline of a room drawn in the designer. A pick near a corner takes that corner,
/// the next pick puts it down; several corners can be moved in one session. Right click saves
/// the new outline, cancel leaves the room as it was.
/// </summary>
internal class EditRoom : BaseDesignCmd
{
    /// <summary>
    /// Null until a UserRegion is found in the selection. While it is null, previews and picks do
    /// nothing and StepComplete tries the selection again.
    /// </summary>
    private UserRegion? toEdit;
    /// <summary>
    /// A working copy of the perimeter with no repeated closing point, so each corner appears once.
    /// For example, a square stored as A,B,C,D,A is held as A,B,C,D. Moves change only this list
    /// until the outline is saved.
    /// </summary>
    private List<XYZ> outline = new();
    /// <summary>
    /// -1 means no corner is held. Otherwise it is the index into outline of the corner that
    /// follows the cursor.
    /// </summary>
    private int vertexIndex = -1;
    /// <summary>
    /// Set once any corner has been put down. Picking a corner up and never placing it leaves this
    /// false, so nothing is saved.
    /// </summary>
    private bool edited;

    public EditRoom(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "editroom";
        DisplayName = "Edit Room";
        Description = "Edit room outline";
        Summary = "Edit Room reshapes the outline of a room. Select a room, click a corner to pick it up and click again to put it down at its new location. Several corners can be moved in one session. Right-click to save the new outline, or press Escape to leave the room unchanged.";
        InputMode = InputMode.Selection;
        SelectableTypes = [typeof(UserRegion)];
        CanRightClickRepeat = true;
    }

    public override void Start()
    {
        if (!CheckForRoom())
        {
            OnStatusChanged(new DesignerCommandStatus("Select a room"));
        }
    }

    private bool CheckForRoom()
    {
        toEdit = SelectedEntities?.OfType<UserRegion>().FirstOrDefault();
        if (toEdit == null) return false;
        // The outline is kept open here: the closing vertex is added back when it is saved.
        outline = toEdit.Perimeter.ToList();
        // Only an exact match between the first and last points counts as closed. The Count check
        // keeps a single-point outline intact.
        if (outline.Count > 1 && outline[0] == outline[^1]) outline.RemoveAt(outline.Count - 1);
        // After this, clicks are read as corner picks instead of selection.
        InputMode = InputMode.Basepoint;
        OnStatusChanged(new DesignerCommandStatus("Click a corner to move it"));
        return true;
    }

    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        if (toEdit == null) return new DesignerCommandPreview("Select a room");
        var snapPt = GetSnap(point, outline);
        var verts = outline.ToList();
        if (vertexIndex >= 0)
        {
            // The held corner follows the snapped cursor in X and Y but keeps its own Z, so the
            // preview stays at the room's height.
            verts[vertexIndex] = new XYZ(snapPt.Point.X, snapPt.Point.Y, outline[vertexIndex].Z);
        }
        // The preview is closed by repeating the first point, in the same way as the saved
        // outline.
        verts.Add(verts[0]);
        var ents = new List<IDrawingEntity>();
        if (Polyline3.ValidVerticies(verts))
        {
            ents.Add(new Polyline3(verts.ToArray(), drawingId, Color.Blue) { IsUIDrawingEntity = true });
        }
        // Corner markers use the stored outline, so the held corner's marker stays at its old spot
        // while the line follows the cursor.
        foreach (var corner in outline)
        {
            ents.Add(new Point(drawingId) { Location = corner, Color = Color.Orange, Style = Point.PointStyle.Square, IsUIDrawingEntity = true });
        }
        AddSnapPreview(ref ents, snapPt);
        return new DesignerCommandPreview(vertexIndex >= 0 ? "Click the new corner location" : "Click a corner to move it, right click to save", ents.ToArray());
    }

    public override bool PointSelected(RawPickData point)
    {
        if (toEdit == null) return false;
        var snapPt = GetSnap(point, outline);
        if (vertexIndex < 0)
        {
            // The nearest corner in plan is taken.
            vertexIndex = outline
                .Select((v, i) => (dist: Math.Pow(v.X - snapPt.Point.X, 2) + Math.Pow(v.Y - snapPt.Point.Y, 2), i))
                .OrderBy(x => x.dist).First().i;
            OnStatusChanged(new DesignerCommandStatus("Click the new corner location"));
            return true;
        }
        // Putting a corner down keeps its original Z, just as the preview does.
        outline[vertexIndex] = new XYZ(snapPt.Point.X, snapPt.Point.Y, outline[vertexIndex].Z);
        vertexIndex = -1;
        edited = true;
        OnStatusChanged(new DesignerCommandStatus("Click a corner to move it, right click to save", HasUndoableSteps(), "cancel corner"));
        return true;
    }

    public override bool StepComplete()
    {
        if (toEdit == null)
        {
            // If no room was selected when the command started, the first step completion retries
            // the selection instead of ending.
            if (CheckForRoom()) return true;
            OnEnded(new DesignerCommandResult { Status = "No room selected", Success = false });
            return true;
        }
        if (!edited)
        {
            OnEnded(new DesignerCommandResult { Status = "Room not changed", Success = false });
            return true;
        }
        var closed = outline.ToList();
        closed.Add(closed[0]);
        try
        {
            // UpdatePerimeter can reject the shape. Its exception ends the command as failed
            // before any change is committed.
            toEdit.UpdatePerimeter(closed.ToArray());
        }
        catch (Exception ex)
        {
            OnEnded(new DesignerCommandResult { Status = "Invalid room boundary", Success = false, Exception = ex });
            return true;
        }
        // The room is committed as changed in a single labelled change, so one undo restores the
        // old outline.
        var change = new EntityChange { Label = DisplayName };
        change.TrackChanged([toEdit]);
        var committed = project.CommitChange(change);
        OnEnded(new DesignerCommandResult { Status = "Room outline changed", Success = true, Entities = committed, Selection = [toEdit.Id] });
        return true;
    }

    public override bool HasUndoableSteps()
    {
        return vertexIndex >= 0;
    }

    /// <summary>
    /// Undo only drops a held corner. Corners already put down stay moved.
    /// </summary>
    public override void UndoStep()
    {
        vertexIndex = -1;
    }
}
