/*
 * Draws a multi-vertex path in the same way as the Line command, but commits it as a CalcPath
 * instead of a plain polyline. Vertex picking, preview and undo come from LineCmd and its shared
 * vertices list. This class changes only what Execute commits and the status wording. It also
 * supplies CalcPathProps, whose RowSpacing becomes the path's spacing.
 */
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainData.Entity;
using System;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    internal class LineCalcPath : LineCmd
    {
        public LineCalcPath(DomainData.Project.IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "calcpath";
            DisplayName = "Calc Path";
            Description = "Create a multi segment calc path";
            Summary = @"Calc Path creates a linear series of calculation points along a multi-segment path you draw. Click to place each vertex of the path, building up the geometry segment by segment. The total path length is shown in the status bar as you work. Use Undo during the command to step back a vertex.

Right-click or press Escape to finish. The row spacing setting in the properties panel determines how many calculation points are placed along the path. This is useful for corridor lighting analysis, roadway calculations, and any scenario requiring a linear distribution of calculation points.";
            InputMode = InputMode.Basepoint;
            HotKeys = [new HotKey() { CommandName = Name, Key = "l", ShiftPressed = true }];
            DefaultProperties = new CalcPathProps(DisplayName);
            CanRightClickRepeat = true;

        }
        internal override void Execute()
        {
            if (vertices.Count > 1)
            {
                EntityChange change = new EntityChange() { Label = "Calc path created" };
                // The label number is the count of existing calc paths in this drawing plus one,
                // so with 3 already present the new path is labelled "Path 4".
                int count = project.GetDrawingEntityType<CalcPath>(drawingId).Count() + 1;
                Polyline3 pline = new Polyline3(vertices, drawingId);
                // The value 2 is used only when DefaultProperties is not a CalcPathProps; the
                // constructor sets one, so RowSpacing normally wins.
                double spacing = 2d;
                if (DefaultProperties is CalcPathProps cpp)
                {
                    spacing = cpp.RowSpacing;
                }
                CalcPath path = new CalcPath(pline, drawingId) { Spacing = spacing, Label = $"Path {count}" };
                // The polyline is wrapped in the CalcPath and is not tracked as an entity of its
                // own.
                change.TrackAdded(path);

                IEntityChange ncl = project.CommitChange(change);
                // The result carries the change returned by CommitChange, not the local change
                // object.
                OnEnded(new DesignerCommandResult() { Status = "Calc path created", Success = true, Entities = ncl });
            }
            else
            {
                // With fewer than two vertices nothing is committed and the command ends
                // unsuccessfully.
                OnEnded(new DesignerCommandResult() { Status = "Not enough points to create line", Success = false, Entities = null });
            }
        }
        internal override void UpdateStatus()
        {
            if (vertices.Count > 1)
            {
                OnStatusChanged(new DesignerCommandStatus($"Calc path has {vertices.Count} verticies, Current length: {GetLineLength(vertices):N2}", HasUndoableSteps(), "remove last vertex"));
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Left click to add another vertex", HasUndoableSteps(), "remove last vertex"));
            }
        }
    }
}
