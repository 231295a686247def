/*
 * Fills in missing ceiling-grid snap settings on Smart Layout arrangements. Start gathers every
 * Arrangement in the project. UpdateGridSnap then edits the qualifying ones in place and records
 * them in one EntityChange, and Start commits that change only when it holds something before
 * ending the command as a success. Grid lines come from GetCeilingLines, and each arrangement is
 * matched to its room through the room schedule so that CeilingGrid.FindCeilingSnap can work on
 * that room's region.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Project;
using DomainLogic.LumenMethod;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands;

internal class DetectCeilingGrids:BaseDesignCmd
{
    public DetectCeilingGrids(IProjectData project, Guid drawingId) : base(project, drawingId) 
    {
        Name = "detectceilinggrids";
        DisplayName = "Detect Ceiling Grids";
        Description = "adjust auto arrangements to ceilings";
        Summary = "Detect Ceiling Grids analyzes the building geometry and automatically adjusts Smart Layout arrangement positions to align with detected ceiling grid lines. No user interaction or selection is required.\n\nThe command scans imported ceiling geometry for regular tile grid patterns and repositions arrangements so luminaires snap to the nearest ceiling grid intersections. This command is typically run after importing Revit data or after Auto Layout to align luminaire positions with the ceiling module.";
        HotKeys = new List<HotKey>
        {
            new HotKey { CommandName = this.Name, Key = "q", ShiftPressed = true }
        };

    }

    public override void Start()
    {
        OnStatusChanged(new DesignerCommandStatus("Starting undo"));

        IProjectData projectData = project;
        var arrangements = projectData.GetEntityType<Arrangement>();
        var change = UpdateGridSnap(arrangements);
        // An empty change is not committed, but the command still ends with Success true and
        // passes the change back either way.
        if (change.HasChanges)
        {
            project.CommitChange(change);
        }


        OnEnded(new DesignerCommandResult
        {
            Entities = change,
            Status = "Detected ceiling grids",
            Success = true
        });
    }

    /// <summary>
    /// Returns the ceiling-grid polylines from
    /// <see cref="DomainLogic.Services.CeilingGridLineVisibility"/>; when none are
    /// detected, falls back to all loaded <see cref="RevitPolyline3"/> entities.
    /// </summary>
    internal static RevitPolyline3[] GetCeilingLines(IProjectData project)
    {
        var lines = DomainLogic.Services.CeilingGridLineVisibility.GetCeilingLines(project);
        if (lines.Length > 0)
        {
            return lines;
        }

        // Last-resort fallback: any loaded RevitPolyline3 (even if not a
        // detected ceiling).
        return project.GetEntityType<RevitPolyline3>().ToArray();
    }

    internal EntityChange UpdateGridSnap(IEnumerable<Arrangement> arrangements)
    {
        var change = new EntityChange("Arrangement Detect Ceiling Grids");
        // Null or empty input returns the empty change before any ceiling lines or rooms are
        // loaded.
        if (arrangements == null || !arrangements.Any())
        {
            return change;
        }

        RevitPolyline3[] ceilingLines = GetCeilingLines(project);
        var engine = new SmartLayoutEngine();
        // Rooms are keyed by Id so each arrangement can be looked up directly; ToDictionary throws
        // if two rooms share an Id.
        var rooms = RoomSchedule.GetAllRooms(project)
            .ToDictionary(r => r.Id, r => r);

        foreach (var a in arrangements)
        {
            if (a.LayoutName != engine.Name)    
            {
                continue; // Only process Smart Layout arrangements
            }
            // An arrangement is skipped only when GridIntersection, GridX and GridY are all set;
            // if any one is missing, it is computed again and all three are overwritten.
            if (a.Settings.GridIntersection != null && a.Settings.GridX != null && a.Settings.GridY != null)
            {
                continue; // Skip if snap data already exists
            }

            // Arrangements without a RoomId, or whose room is not in the schedule, are left
            // untouched.
            if (a.Settings.RoomId != null)
            {
                if (rooms.TryGetValue(a.Settings.RoomId.Value, out var region))
                {
                    var result = CeilingGrid.FindCeilingSnap(ceilingLines, region);
                    // A snap with zero or negative spacing in either direction is discarded, so
                    // that arrangement keeps its old settings.
                    if (result != null && result.USpacing > 0 && result.VSpacing > 0)
                    {
                        a.Settings.GridX = result.U;
                        a.Settings.GridY = result.V;
                        a.Settings.GridIntersection = result.Origin;
                        // The settings are changed on the arrangement object itself; tracking it
                        // only marks it as modified for the later commit.
                        change.TrackChanged(new List<IEntity>(1) { a });
                    }
                }
            }
        }
        return change;
    }


}
