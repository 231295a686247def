/*
 * Removes mask boundaries from one calc grid in two phases held in InputMode. The command is in
 * Selection while no grid is chosen, and in Basepoint once a grid with masks is targeted. In the
 * pick phase the preview outlines every mask, red for the one nearest the cursor and yellow for
 * the rest. Each click removes that nearest mask and commits its own change. The command ends by
 * itself when the grid runs out of masks, or when a step completes during the pick phase.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using System;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Remove a mask boundary from a selected calc grid.
/// </summary>
internal class RemoveMask : BaseDesignCmd
{
    /// <summary>
    /// The grid being edited. It is set from the preselection in Start or from the selection in
    /// StepComplete, and stays null until then.
    /// </summary>
    private CalcGrid? targetGrid;

    public RemoveMask(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        this.Name = "removemask";
        this.DisplayName = "Remove Mask";
        this.Description = "Remove a masking boundary from a calc grid";
        this.Summary = "Remove Mask lets you click near a mask outline to remove it from a calc grid. The command stays active so you can remove multiple masks. Right-click when done, or the command auto-ends when the last mask is removed.";
        this.InputMode = InputMode.Selection;
        this.SelectableTypes = new List<Type> { typeof(CalcGrid) };
        this.CanRightClickRepeat = true;
    }

    /// <summary>
    /// The phase is derived from InputMode rather than from a separate flag, so the switch to
    /// Basepoint in EnterPickPhase is what moves the command forward.
    /// </summary>
    private bool InPickPhase => this.InputMode == InputMode.Basepoint;

    public override void Start()
    {
        this.targetGrid = this.SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
        if (this.targetGrid != null)
        {
            this.EnterPickPhase();
        }
        else
        {
            this.InputMode = InputMode.Selection;
            this.OnStatusChanged(new DesignerCommandStatus("Select a CalcGrid to remove a mask from"));
        }
    }

    public override bool StepComplete()
    {
        // In the selection phase a completed step returns true even when no grid was chosen,
        // leaving the command waiting in selection mode.
        if (!this.InPickPhase)
        {
            this.targetGrid = this.SelectedEntities?.OfType<CalcGrid>().FirstOrDefault();
            if (this.targetGrid != null)
            {
                this.EnterPickPhase();
            }
            return true;
        }

        this.OnEnded(new DesignerCommandResult
        {
            Status = "Remove mask ended",
            Success = true,
        });
        return true;
    }

    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        if (!this.InPickPhase || this.targetGrid == null)
        {
            return new DesignerCommandPreview("Select a CalcGrid to remove a mask from");
        }

        var masks = this.targetGrid.GridMasksWorld();
        if (masks.Count == 0)
        {
            return new DesignerCommandPreview("No masks on this grid");
        }

        // PointSelected uses the same nearest-mask search, so the red outline is the mask that a
        // click at this point would remove.
        var idx = FindNearestMaskIndex(masks, point.Point);
        var ents = new List<IDrawingEntity>();
        for (int i = 0; i < masks.Count; i++)
        {
            var closed = ClosedPolyline(masks[i]);
            if (Polyline3.ValidVerticies(closed))
            {
                var color = i == idx ? System.Drawing.Color.Red : System.Drawing.Color.Yellow;
                ents.Add(new Polyline3(closed, drawingId, color));
            }
        }

        return new DesignerCommandPreview("Click to remove highlighted mask, right-click when done", ents.ToArray());
    }

    public override bool PointSelected(RawPickData point)
    {
        if (this.targetGrid == null)
        {
            return false;
        }

        var masks = this.targetGrid.GridMasksWorld();
        if (masks.Count == 0)
        {
            this.OnEnded(new DesignerCommandResult
            {
                Status = "No masks remaining",
                Success = false,
            });
            return false;
        }

        var idx = FindNearestMaskIndex(masks, point.Point);
        var change = new EntityChange("Mask removed");
        // The index found from GridMasksWorld is passed straight to RemoveMaskAt, so both must
        // order masks the same way.
        this.targetGrid.RemoveMaskAt(idx);
        change.TrackChanged(this.targetGrid);
        // Each click commits its own change, so every removed mask is a separately committed
        // change.
        var changes = this.project.CommitChange(change);

        if (this.targetGrid.MaskingBoundaries.Count == 0)
        {
            this.OnEnded(new DesignerCommandResult
            {
                Status = "All masks removed",
                Success = true,
                Entities = changes,
            });
        }
        else
        {
            var remaining = this.targetGrid.MaskingBoundaries.Count;
            this.OnStatusChanged(new DesignerCommandStatus(
                $"Mask removed. {remaining} mask{(remaining == 1 ? "" : "s")} remaining. Click near a mask to remove it, or right-click to finish."));
        }
        return true;
    }

    private void EnterPickPhase()
    {
        // The null-forgiving operator is used because both callers check targetGrid first. A grid
        // with no masks ends the command here instead of entering the pick phase.
        if (this.targetGrid!.MaskingBoundaries.Count == 0)
        {
            this.OnEnded(new DesignerCommandResult
            {
                Status = "Selected grid has no masks",
                Success = false,
            });
            return;
        }

        this.InputMode = InputMode.Basepoint;
        var count = this.targetGrid.MaskingBoundaries.Count;
        this.OnStatusChanged(new DesignerCommandStatus(
            $"Click near a mask outline to remove it. {count} mask{(count == 1 ? "" : "s")} on this grid. Right-click to finish."));
    }

    private static int FindNearestMaskIndex(List<XYZ[]> masks, XYZ point)
    {
        // Strict less-than keeps the earlier mask on ties. An empty list returns index 0, which is
        // why callers check the count first.
        int bestIndex = 0;
        double bestDist = double.MaxValue;
        for (int i = 0; i < masks.Count; i++)
        {
            var dist = MinDistanceToPolyline(point, masks[i]);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestIndex = i;
            }
        }
        return bestIndex;
    }

    private static double MinDistanceToPolyline(XYZ point, XYZ[] polygon)
    {
        double best = double.MaxValue;
        for (int i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            // The modulo wraps the last vertex back to the first, so the closing edge is measured
            // too; a one-point mask gives a zero-length segment.
            var b = polygon[(i + 1) % polygon.Length];
            var d = DistanceFromPointToSegment(point, a, b);
            if (d < best)
            {
                best = d;
            }
        }
        return best;
    }

    private static double DistanceFromPointToSegment(XYZ point, XYZ a, XYZ b)
    {
        var ab = b - a;
        var abLen = XYZ.DotProduct(ab, ab);
        // A squared length below 1e-12 means a degenerate segment, which is measured as its start
        // point to avoid dividing by nearly zero.
        if (abLen < 1e-12)
        {
            return XYZ.Distance(point, a);
        }
        // t is the projection's position along the segment. For a=(0,0,0) and b=(10,0,0), the
        // point (4,3,0) gives t=0.4, projection (4,0,0) and distance 3. The point (15,2,0) gives
        // t=1.5, clamped to 1, and distance √29 ≈ 5.39.
        var t = XYZ.DotProduct(point - a, ab) / abLen;
        t = Math.Clamp(t, 0, 1);
        var projection = a + ab * t;
        return XYZ.Distance(point, projection);
    }

    private static List<XYZ> ClosedPolyline(XYZ[] polygon)
    {
        // Copies the vertices and repeats the first one so the outline is drawn closed.
        var lst = new List<XYZ>(polygon);
        lst.Add(polygon[0]);
        return lst;
    }
}
