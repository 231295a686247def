/*
 * Sets project-wide region outline and label visibility from optional parameters. The flags are
 * written into the first ProjectSettings entity and into every room returned by the room schedule.
 * ApplyParameters must run first to fill the two nullable flags. Start and StepComplete both just
 * call Execute, which batches all edits into one EntityChange and commits it once. Every outcome,
 * committed or not, ends the command through OnEnded.
 */
using DomainData.Project;
using DomainLogic.Services;
using System;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Set region display properties
/// </summary>
internal class RegionDisplay : BaseDesignCmd
{
    /// <summary>
    /// Null means leave that setting untouched, so only the flags supplied in parameters are
    /// applied.
    /// </summary>
    private bool? showRegions;
    private bool? showLabels;

    /// <summary>
    /// Initialization
    /// </summary>
    public RegionDisplay(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        this.Name = "regiondisplay";
        this.DisplayName = "Region Display Settings";
        this.Description = "Change project Region display settings";
        this.Summary = "Region Display Settings controls the visibility of room boundaries and room name labels across the entire project. It can independently toggle the display of room outlines and their associated name labels." +
            "\n\nTurning these off can simplify the view when working on calculation grids or luminaire layout without the distraction of room boundary lines. These settings are typically controlled from the toolbar.";
        this.InputMode = InputMode.None;
    }

    public override void ApplyParameters(Dictionary<string, object>? parameters)
    {
        if (parameters != null)
        {
            if (parameters.ContainsKey("regions"))
            {
                // The value is cast directly, so a non-bool value under "regions" or "labels"
                // throws InvalidCastException.
                this.showRegions = (bool)parameters["regions"];
            }
            if (parameters.ContainsKey("labels"))
            {
                this.showLabels = (bool)parameters["labels"];
            }
        }
    }

    public override void Start()
    {
        this.Execute();
    }

    public override bool StepComplete()
    {
        this.Execute();
        return true;
    }

    public void Execute()
    {
        var settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();
        var regions = RoomSchedule.GetAllRooms(this.project);

        // With no rooms and no settings entity, or with both flags null, control falls through to
        // the "No rooms to apply" result at the end.
        if (regions.Any() || settings != null)
        {
            if (this.showRegions != null || this.showLabels != null)
            {
                var change = new EntityChange()
                {
                    Label = this.DisplayName,
                    ApplyChangeWatchers = false
                };

                if (settings != null)
                {
                    if (this.showRegions != null)
                    {
                        settings.ShowRegions = (bool)this.showRegions;
                    }
                    if (this.showLabels != null)
                    {
                        settings.RegionLabels = (bool)this.showLabels;
                    }
                    // The settings entity is tracked whenever it exists and a flag is set, even if
                    // its values already matched.
                    change.TrackChanged(settings);
                }

                foreach (var region in regions)
                {
                    if (this.showRegions != null)
                    {
                        // Rooms are only updated and tracked when their value differs, so rooms
                        // already in the requested state add nothing to the change. A room whose
                        // outline and label both change is passed to TrackChanged twice.
                        if (region.IsVisible != (bool)this.showRegions)
                        {
                            region.IsVisible = (bool)this.showRegions;
                            change.TrackChanged(region);
                        }
                    }
                    if (this.showLabels != null)
                    {
                        if (region.ShowLabel != (bool)this.showLabels)
                        {
                            region.ShowLabel = (bool)this.showLabels;
                            change.TrackChanged(region);
                        }
                    }
                }
                // With no settings entity and every room already matching, nothing is tracked, and
                // the command ends unsuccessfully with "No changes made".
                if (change.HasChanges == true)
                {
                    var changes = project.CommitChange(change);
                    this.OnEnded(new DesignerCommandResult
                    {
                        Status = "Room display settings changed",
                        Success = true,
                        Entities = changes
                    });
                    return;
                }
                else
                {
                    this.OnEnded(new DesignerCommandResult
                    {
                        Status = "No changes made",
                        Success = false,
                        Entities = null
                    });
                    return;
                }
            }
        }
        this.OnEnded(new DesignerCommandResult
        {
            Status = "No rooms to apply",
            Success = false,
            Entities = null
        });
    }
}
