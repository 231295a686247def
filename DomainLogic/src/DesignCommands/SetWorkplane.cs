/*
 * Replaces the project's construction workplanes with one aligned to a selected mesh surface, or
 * removes them when no mesh is given. Start runs Execute at once when a selection exists;
 * otherwise it prompts, and StepComplete runs Execute after picking. Both paths filter the
 * selection to meshes through GetSurfacesFromSelection. Execute uses only the first mesh: a mesh
 * with several normals ends the command with failure and no change. Otherwise a new Workplane is
 * added and the existing ones are removed in a single committed change, and the result's display
 * state carries the plane's normal and point.
 */
using DomainData.Display;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// sets the workplane from a selected surface
    /// </summary>
    class SetWorkplane : BaseDesignCmd
    {
        public SetWorkplane(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "setworkplane";
            DisplayName = "Workplane from surface";
            Description = "sets the workplane based on the selected surface";
            Summary = "Workplane from Surface sets the active construction workplane to match the orientation of a selected surface. Select a mesh surface such as a sloped ceiling or angled wall.\n\nThe workplane is positioned at the surface with its normal axis aligned to the surface. All subsequent picks and placements will snap to this new workplane, allowing you to place luminaires and draw on the angled surface as though it were flat. The workplane remains active until changed or reset.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey>() {
                new HotKey(){ CommandName = this.Name, Key="w" }
                };
            CanRightClickRepeat = false;
            SelectableTypes = new List<Type>()
            {
                typeof(Mesh)
            };
        }

        /// <summary>
        /// sets the workplane from the first surface, or clears it if there is none
        /// </summary>
        /// <param name="loops"></param>
        void Execute(List<BaseDrawingEntity> loops)
        {
            // These defaults give a Z-up plane through the origin, which is used for the display
            // state when no mesh is found.
            var direction = new XYZ(0, 0, 1);
            var basePoint = new XYZ(0, 0, 0);

            bool workplaneSet = false;
            // This is the fallback size; when a mesh is used, its size is computed below.
            var size = 10.0;

            foreach (var loop in loops)
            {
                if (loop is Mesh m)
                {
                    // A plane needs a single normal, so a curved or folded mesh ends the command
                    // before anything is committed.
                    if (m.HasMultipleNormals())
                    {
                        OnEnded(new DesignerCommandResult() { Status = "Cannot use a curved surface to set workplane", Success = false });
                        return;
                    }

                    // The check above leaves only flat meshes, so the first normal stands for the
                    // surface; the base point is the centroid of its vertices.
                    direction = m.Normals.FirstOrDefault();
                    basePoint = ThreeD.FindCentroid(m.Vertices.ToList());
                    workplaneSet = true;
                    // Size is the bounding-box diameter with a floor of 10: a radius of 3 gives
                    // max(10, 6) = 10, and a radius of 8 gives 16.
                    size = Math.Max(10, m.BoundingBox().Radius * 2);
                    // Only the first mesh in the list is used; any later ones are ignored.
                    break;
                }
            }

            if (workplaneSet)
            {
                // Prior workplanes are queried across the project, not just this drawing, and all
                // of them are removed so only the new one remains.
                var priorWorkplanes = project.GetEntityType<Workplane>();

                EntityChange change = new EntityChange("show workplane");

                var workplane = new Workplane(drawingId) {  Direction = direction, Location = basePoint, Size = size };
                // An alpha of 25 out of 255 makes the light grey plane mostly transparent.
                workplane.Color = System.Drawing.Color.FromArgb(25, 200, 200, 200);
                change.TrackAdded(workplane);
                change.TrackRemoved(priorWorkplanes.ToArray());

                project.CommitChange(change);

                OnEnded(new DesignerCommandResult() { Status = "Worplane set", Success = true, Entities = change, Display = new DisplayState() { WorkplaneNormal = direction, WorkplanePoint = basePoint, CameraAction = CameraAction.Workplane } });

            }
            else
            {
                var priorWorkplanes = project.GetEntityType<Workplane>();
                EntityChange change = new EntityChange("hide workplane");
                change.TrackRemoved(priorWorkplanes.ToArray());

                project.CommitChange(change);

                // With no mesh, the plane point falls back to the clip boundary's minimum corner
                // when a boundary is set; otherwise it stays at the origin.
                if (this.ClipBoundary != null)
                {
                    basePoint = this.ClipBoundary.Min;
                }

                OnEnded(new DesignerCommandResult() { Entities = change, Status = "No workplane set", Success = true, Display = new DisplayState() { WorkplaneNormal = direction, WorkplanePoint = basePoint, CameraAction = CameraAction.Workplane } });
            }
        }

        public override void Start()
        {
            if (this.SelectedEntities != null && this.SelectedEntities.Count > 0)
            {
                Execute(GetSurfacesFromSelection());
            } 
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select a surface to use as a workplane, or right click to clear workplane"));
            }
        }

        List<BaseDrawingEntity> GetSurfacesFromSelection()
        {

            // get the suirfaces from the selection
            List<BaseDrawingEntity> loops = new List<BaseDrawingEntity>();
            if (SelectedEntities != null && SelectedEntities.Count > 0)
            {
                foreach (var e in SelectedEntities)
                {
                    if (e is Mesh loop)
                    {
                        loops.Add(loop);
                    }
                }
            }

            return loops;
        }

        /// <summary>
        /// Runs after selection input; an empty or mesh-free selection reaches the clearing branch
        /// of Execute.
        /// </summary>
        public override bool StepComplete()
        {
            var loops = GetSurfacesFromSelection();
            Execute(loops);
            return true;
        }
    }
}
