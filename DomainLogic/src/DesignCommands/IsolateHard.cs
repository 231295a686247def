/*
 * Crops the drawing view to one or more selected rooms, or clears that crop when no usable room is
 * selected. A completed selection step passes the Region instances to Execute. Execute builds a
 * clip box with ClipBounds and reports a status carrying a mesh and block-insert change from
 * GetEntitiesInBounds. It then ends with a display state that asks the camera to clip to that box.
 * With no rooms the same path runs with a null box, so every mesh and block insert is listed back
 * as added and the clipping bounds are cleared.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands;

internal class IsolateHard : BaseDesignCmd
{
    public IsolateHard(DomainData.Project.IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "isolatehard";
        DisplayName = "Isolate";
        Description = "Isolate Regions and remove/add entities from display";
        Summary = @"Isolate crops the drawing view and displayed entities to tightly frame one or more selected rooms, hiding everything outside the selected area. Select rooms to isolate specific areas.

Running the command without a selection clears the isolation and restores the full project view. The clip boundary changes take effect immediately. No drawing entities are added, removed, or modified.";
        HotKeys = [new HotKey() { CommandName = Name, Key = "k", ShiftPressed = true }];
        SelectableTypes = [typeof(Region), typeof(UserRegion), typeof(EngineRegion)];
        InputMode = InputMode.Selection;
    }

    public override bool StepComplete()
    {
        // UserRegion and EngineRegion are selectable, but only objects that are Region instances
        // survive OfType. A null selection, or one with nothing left after filtering, reaches
        // Execute as null or empty and resets isolation. Returns true after this single pass
        // whatever the outcome.
        Execute(SelectedEntities?.OfType<Region>().ToList());
        return true;
    }

    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Select rooms to isolate"));
    }

    public void Execute(List<Region>? entities)
    {
        // Null and empty lists are handled the same way: no box is built, the status change lists
        // all meshes and block inserts as added again, and a null ClippingBounds clears the crop.
        if (entities == null || entities.Count == 0)
        {
            OnStatusChanged(new DesignerCommandStatus("Isolating selected rooms", GetEntitiesInBounds(null, drawingId, project, false)));
            OnEnded(new DesignerCommandResult()
            {
                Status = "No rooms to isolate, reset isolation",
                Success = true,
                Entities = null,
                Display = new DomainData.Display.DisplayState()
                {
                    CameraAction = DomainData.Display.CameraAction.ClipToEntity,
                    ClippingBounds = null
                }
            });
        }
        else
        {
            BoundingBox bbox = ClipBounds(entities);
            // The status event carries the render-side entity swap and the ended result carries
            // the clip box, and both come from the same bbox.
            OnStatusChanged(new DesignerCommandStatus($"Isolating {entities.Count} selected rooms", GetEntitiesInBounds(bbox, drawingId, project, true)));
            DomainData.Display.DisplayState display = new DomainData.Display.DisplayState()
            {
                CameraAction = DomainData.Display.CameraAction.ClipToEntity,
                ClippingBounds = bbox
            };
            OnEnded(new DesignerCommandResult()
            {
                Status = "Isolating selected rooms",
                Success = true,
                Display = display
            });
        }

    }

    private static IEntityChange GetEntitiesInBounds(BoundingBox? boundingBox, Guid drawingId, DomainData.Project.IProjectData project, bool isolating)
    {
        // these entities are managed only on render side, so we are free to change them all when domain does a hard isolate. Mesh, blockinsert, etc
        var meshes = project.GetDrawingEntityType<Mesh>(drawingId).ToArray();
        var blockInserts = project.GetDrawingEntityType<BlockInsert>(drawingId).ToArray();
        EntityChange change = new EntityChange("Hard Isolation");
        // Isolation needs both the flag and a box; if either is missing, the else branch runs and
        // nothing is filtered.
        if (isolating && boundingBox != null)
        {
            var intersectingMeshes = project.GetDrawingEntityType<Mesh>(drawingId, boundingBox).ToArray();
            var intersectingBlockInserts = project.GetDrawingEntityType<BlockInsert>(drawingId, boundingBox).ToArray();
            // Every mesh and block insert is first listed as removed, then only those the box
            // query returns are listed as added. For example, with 10 meshes and 3 inside the box,
            // 10 are removed and 3 are added.
            change.TrackRemoved(meshes.Cast<DomainData.Entity.IEntity>().ToList());
            change.TrackRemoved(blockInserts.Cast<DomainData.Entity.IEntity>().ToList());
            change.TrackAdded(intersectingMeshes.Cast<DomainData.Entity.IEntity>().ToList());
            change.TrackAdded(intersectingBlockInserts.Cast<DomainData.Entity.IEntity>().ToList());
        }
        else
        {
            // Removing and re-adding the full sets lists every mesh and block insert as added
            // again, without checking which ones an earlier isolation had dropped.
            change.TrackRemoved(meshes.Cast<DomainData.Entity.IEntity>().ToList());
            change.TrackRemoved(blockInserts.Cast<DomainData.Entity.IEntity>().ToList());
            change.TrackAdded(meshes.Cast<DomainData.Entity.IEntity>().ToList());
            change.TrackAdded(blockInserts.Cast<DomainData.Entity.IEntity>().ToList());
        }

        return change;
    }

    /// <summary>The clip box around the selected rooms, as Isolate and IsolateHard frame them.</summary>
    internal static BoundingBox ClipBounds(List<Region> entities)
    {
        BoundingBox bbox;
        if (entities.Count == 1)
        {
            // A single room uses its oriented box when one exists and falls back to the axis box
            // when that call returns null.
            bbox = entities[0].OrientedBoundingBox() ?? entities[0].BoundingBox();
        }
        else
        {
            // Several rooms are merged into one box by adding each room's BoundingBox; oriented
            // boxes are not used on this path.
            bbox = new BoundingBox();
            foreach (var entity in entities)
            {
                bbox.Add(entity.BoundingBox());
            }
        }
        // Both branches grow the result with GrowByEpsilon(0.1) before returning it.
        bbox.GrowByEpsilon(0.1);
        return bbox;
    }
}
