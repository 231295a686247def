/*
 * Toggles the visibility of the project's first Workplane entity and commits the toggle as one
 * change. Start and StepComplete both run Execute, so each run flips the flag once. When the
 * workplane becomes visible the result zooms to the workplane's own plane; when it becomes hidden
 * and a ClipBoundary exists, it zooms to a horizontal plane at the boundary's minimum corner;
 * otherwise the result has no display state. Without a workplane the command fails and changes
 * nothing.
 */
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.Project;
using System;
using System.Linq;

namespace DomainLogic.DesignCommands;

internal class WorkplaneDisplay : BaseDesignCmd
{
    public WorkplaneDisplay(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "workplanedisplay";
        DisplayName = "Workplane Display Settings";
        Description = "Toggle workplane display settings";
        Summary = "Workplane Display toggles the visibility of the active workplane indicator in the drawing view. When the workplane is currently visible, running this command hides it. When hidden, running it makes it visible again.\n\nThe displayed workplane resets to the currently active construction workplane, or to the default horizontal plane if no custom workplane is set. This command is typically triggered by a toolbar button.";
        InputMode = InputMode.None;
    }

    public override void Start()
    {
        Execute();
    }

    public override bool StepComplete()
    {
        Execute();
        return true;
    }

    public void Execute()
    {
        // Only the first Workplane is considered; any others are left untouched.
        var workplane = project.GetEntityType<Workplane>().FirstOrDefault();
        if (workplane != null)
        {
            var change = new EntityChange() { Label = DisplayName, ApplyChangeWatchers = false };
            // The flag is flipped before TrackChanged so the committed change carries the new
            // value.
            workplane.IsVisible = !workplane.IsVisible;
            change.TrackChanged([workplane]);

            var applied = project.CommitChange(change);
            // Stays null when the workplane is now hidden and there is no ClipBoundary, so the
            // result then carries no display state.
            DisplayState display = null;
            if (workplane.IsVisible)
            {
                display = new DisplayState()
                {
                    WorkplaneNormal = workplane.Direction,
                    WorkplanePoint = workplane.Location,
                    CameraAction = CameraAction.ZoomWorkplane
                };
            }
            else if (ClipBoundary != null)
            {
                display = new DisplayState()
                {
                    WorkplaneNormal = new XYZ(0, 0, 1),
                    WorkplanePoint = ClipBoundary.Min,
                    CameraAction = CameraAction.ZoomWorkplane
                };
            }
            OnEnded(new DesignerCommandResult() { Status = "Toggled workplane visibility", Success = true, Entities = applied, Display = display });

        }
        else
            OnEnded(new DesignerCommandResult() { Status = "No user workplane active", Success = false, Entities = null });
    }
}
