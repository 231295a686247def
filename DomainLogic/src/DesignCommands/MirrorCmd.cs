/*
 * Creates mirrored copies of selected luminaires, arrangements and calculation grids across a
 * plane chosen with two snapped picks. The command moves from Selection to Basepoint input once
 * entities are selected, either beforehand in Start or through StepComplete. The first
 * PointSelected stores p1 and the camera direction, and the second stores p2 and calls Execute.
 * While p1 is set, GetPreviewEntities draws mirrored previews against the live cursor. Execute
 * adds each clone to one EntityChange, keeps going past per-entity InvalidOperationExceptions and
 * commits the clones that succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Mirror selected entities across a plane defined by two picked points and the camera position.
/// Plane normal = normalize(cross(p2 - p1, viewDir)). Non-mutating: clones are placed, originals remain.
/// </summary>
internal class MirrorCmd : BaseDesignCmd
{
    /// <summary>
    /// p1 and p2 hold the snapped mirror-line endpoints; null p1 means the first pick is still
    /// pending.
    /// </summary>
    internal XYZ? p1;
    internal XYZ? p2;
    /// <summary>
    /// Set at the first pick and used only by Execute, so the committed plane ignores camera moves
    /// made after that pick.
    /// </summary>
    private XYZ capturedViewDir;

    public MirrorCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "mirror";
        DisplayName = "Mirror";
        Description = "Mirror entities across a plane";
        Summary = "Mirror creates reflected copies of selected entities across a plane defined by two picked points and the current camera position. " +
                  "Select the entities to mirror (or pre-select them), pick the first point of the mirror line, then the second. " +
                  "The plane passes through both points and the camera position. Originals remain in place. " +
                  "Supported entity types: luminaires, arrangements, and calculation grids.";
        InputMode = InputMode.Selection;
        HotKeys = [new HotKey
        {
            CommandName = Name,
            Key = "m",
            ShiftPressed = true
        }];
        CanRightClickRepeat = true;
        SelectableTypes = [typeof(ProductInsert), typeof(DomainData.Arrangement.Arrangement), typeof(CalcGrid)];
        DisallowPlaceholders = true;
    }

    /// <summary>
    /// Pre-selected entities skip the selection step; otherwise the command stays in Selection mode
    /// and waits for StepComplete.
    /// </summary>
    public override void Start()
    {
        if (SelectedEntities != null && SelectedEntities.Any())
        {
            InputMode = InputMode.Basepoint;
            OnStatusChanged(new DesignerCommandStatus("Pick first point of mirror plane"));
        }
        else
        {
            OnStatusChanged(new DesignerCommandStatus("Select entities to mirror"));
        }
    }

    /// <summary>
    /// In Basepoint mode this only returns true; the mirror itself is triggered by the second point
    /// pick.
    /// </summary>
    public override bool StepComplete()
    {
        if (InputMode == InputMode.Selection)
        {
            // The status text separates a selection that held only non-mirrorable types from an
            // empty selection.
            if (SelectedEntities == null || !SelectedEntities.Any())
            {
                OnEnded(new DesignerCommandResult
                {
                    Status = DisallowedTypesSelected ? "No mirrorable entities selected" : "No entities selected to mirror",
                    Success = false,
                    Entities = null
                });
                return true;
            }
            InputMode = InputMode.Basepoint;
            OnStatusChanged(new DesignerCommandStatus("Pick first point of mirror plane"));
        }
        return true;
    }

    /// <summary>
    /// Every path returns false, and the command finishes through OnEnded when Execute runs.
    /// </summary>
    public override bool PointSelected(RawPickData point)
    {
        if (InputMode == InputMode.Selection)
        {
            return false; //cant point pick in selection mode
        }
        if (p1 == null)
        {
            var c1 = GetSnap(point, null);
            p1 = c1.Point;
            // Capture the camera direction at the first pick; it defines the mirror plane on execution.
            capturedViewDir = point.Camera.CameraDirection ?? new XYZ(0, 0, -1);
            OnStatusChanged(new DesignerCommandStatus("Pick second point of mirror plane"));
        }
        else
        {
            // The second snap gets p1 as its reference point, so snapping can work relative to the
            // first point.
            var c2 = GetSnap(point, [p1.Value]);
            p2 = c2.Point;
            Execute();
            return false;
        }
        return false;
    }

    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        if (p1 != null && SelectedEntities != null && SelectedEntities.Any())
        {
            // The preview uses the current camera direction, while Execute uses the one captured
            // at the first pick, so the two planes differ if the view turns between picks.
            var viewDir = point.Camera.CameraDirection ?? new XYZ(0, 0, -1);
            var snap = GetSnap(point, [p1.Value]);
            var plane = ComputeMirrorPlane(p1.Value, snap.Point, viewDir);
            if (plane != null)
            {
                var preview = new MirrorPlane(p1.Value, plane.Value);
                var previewList = new List<IDrawingEntity>();
                foreach (var entity in SelectedEntities)
                {
                    // Any exception here is swallowed so that the preview keeps rendering; Execute
                    // catches only InvalidOperationException.
                    try
                    {
                        previewList.Add(entity.Mirror(preview));
                    }
                    catch
                    {
                        // skip entities that fail to mirror in preview
                    }
                }
                // The snap glyph is added after the mirrored previews so that the cursor marker
                // stays visible.
                AddSnapPreview(ref previewList, snap);
                return new DesignerCommandPreview("select second mirror point", previewList.ToArray());
            }
            // degenerate: surface snap preview so the cursor-following glyph still renders
            return new DesignerCommandPreview("select second mirror point", GetSnapPreview(snap));
        }
        else
        {
            var snap = GetSnap(point, null);
            return new DesignerCommandPreview(p1 == null ? "select first mirror point" : "select second mirror point", GetSnapPreview(snap));
        }
    }

    private void Execute()
    {
        // Both points are set by the time PointSelected calls this; the plane is rebuilt from them
        // and the captured view direction.
        var plane = ComputeMirrorPlane(p1!.Value, p2!.Value, capturedViewDir);
        if (plane == null)
        {
            OnEnded(new DesignerCommandResult
            {
                Status = "Mirror plane is degenerate; pick two non-collinear points",
                Success = false,
                Entities = null
            });
            return;
        }
        // The selection is checked again at execution, and the command ends without a commit if it
        // is empty.
        if (SelectedEntities == null || !SelectedEntities.Any())
        {
            OnEnded(new DesignerCommandResult
            {
                Status = "No entities selected to mirror",
                Success = false,
                Entities = null
            });
            return;
        }
        var mirrorPlane = new MirrorPlane(p1!.Value, plane.Value);
        var change = new EntityChange { Label = "Mirrored" };
        var skipped = new List<string>();
        foreach (var entity in SelectedEntities)
        {
            // Each entity's Mirror returns a new clone that is tracked as added, so the originals
            // are not part of the change.
            try
            {
                var clone = entity.Mirror(mirrorPlane);
                change.TrackAdded(clone);
            }
            catch (InvalidOperationException ex)
            {
                // Tolerate per-entity failures (e.g., arrangement without a recognized source)
                skipped.Add(ex.Message);
            }
        }
        // The change is committed even when every entity was skipped, and the result then still
        // reports Success true.
        var result = project.CommitChange(change);
        // Skipped messages are joined with "; " into one status line.
        var statusMessage = skipped.Any()
            ? "Mirrored with warnings: " + string.Join("; ", skipped)
            : "Entities Mirrored";
        OnEnded(new DesignerCommandResult
        {
            Status = statusMessage,
            Success = true,
            Entities = result
        });
    }

    /// <summary>
    /// Computes the unit normal of the mirror plane: normalize(cross(p2 - p1, viewDir)).
    /// Returns null when the cross product is too small (degenerate plane).
    /// </summary>
    internal static XYZ? ComputeMirrorPlane(XYZ p1, XYZ p2, XYZ viewDir)
    {
        // For p1=(0,0,0), p2=(1,0,0) and viewDir=(0,0,-1), the cross product is (0,1,0), giving
        // the plane y=0 that holds the line and the view direction.
        var cross = XYZ.CrossProduct(p2 - p1, viewDir);
        // Identical points, or a line parallel to the view direction, give a cross product of
        // near-zero length that cannot be normalised.
        if (cross.Magnitude < 1e-9)
        {
            return null;
        }
        return XYZ.Normalize(cross);
    }
}
