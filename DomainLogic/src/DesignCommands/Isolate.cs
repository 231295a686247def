/*
 * Sets or clears a view clip without editing any entity. When selected entities are present, it
 * frames their bounds through IsolateHard.ClipBounds. With nothing selected, it ends successfully
 * with a null ClippingBounds, which clears the clip. Both paths return only a DisplayState with
 * the ClipToEntity camera action and commit no change.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Command that clips the view to the bounds of the selected rooms; with no selection it resets
/// the clip. Unlike <see cref="IsolateHard"/> the displayed entities are left as they are.
/// </summary>
internal class Isolate : BaseDesignCmd
{
    public Isolate(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "isolate";
        DisplayName = "Isolate";
        Description = "Isolate Regions";
        Summary = @"Isolate crops the drawing view to tightly frame one or more selected rooms. Select rooms to isolate specific areas.

Running the command without a selection clears the isolation and restores the full project view. No drawing entities are added, removed, or modified.";
        HotKeys = [new HotKey() { CommandName = Name, Key = "k" }];
        SelectableTypes = [typeof(Region), typeof(UserRegion), typeof(EngineRegion)];
        InputMode = InputMode.Selection;
    }

    public override void Start()
    {
        if (SelectedEntities != null && SelectedEntities.Any())
        {
            // OfType keeps only entities that are Regions. If none are, Execute takes the reset
            // path.
            Execute(SelectedEntities.OfType<Region>().ToList());
        }
        else
        {
            OnStatusChanged(new DesignerCommandStatus("Select rooms to isolate, or right click to reset"));
        }
    }

    public override bool StepComplete()
    {
        Execute(SelectedEntities?.OfType<Region>().ToList());
        return true;
    }

    public void Execute(List<Region>? entities)
    {
        // A null or empty list is not treated as a failure: it is the way to clear isolation, so
        // Success stays true.
        if (entities == null || entities.Count == 0)
        {
            OnEnded(new DesignerCommandResult()
            {
                Status = "No rooms to isolate, reset isolation",
                Success = true,
                Display = new DomainData.Display.DisplayState()
                {
                    CameraAction = DomainData.Display.CameraAction.ClipToEntity,
                    ClippingBounds = null
                }
            });
            return;
        }

        // The clip box comes from the same helper IsolateHard uses, so both commands frame rooms
        // the same way.
        BoundingBox bbox = IsolateHard.ClipBounds(entities);
        OnEnded(new DesignerCommandResult()
        {
            Status = $"Isolating {entities.Count} selected rooms",
            Success = true,
            Display = new DomainData.Display.DisplayState()
            {
                CameraAction = DomainData.Display.CameraAction.ClipToEntity,
                ClippingBounds = bbox
            }
        });
    }
}
