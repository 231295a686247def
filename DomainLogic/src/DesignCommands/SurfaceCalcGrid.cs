/*
 * Creates calculation grids on selected mesh surfaces, tags each grid with its host mesh, and
 * commits them all in one change. Start runs Execute at once when a selection exists; otherwise it
 * prompts, and StepComplete runs Execute after picking. Both go through GetSurfacesFromSelection,
 * which keeps only meshes. Execute takes the label and detail from DefaultProperties and asks
 * PolygonCalcGrid for each mesh's grids. It names each grid from a counter shared across all
 * meshes, checked for uniqueness against the drawing's existing grids and those already made in
 * this run. The command fails when no grid results.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using System;
using System.Collections.Generic;
using System.Linq;


namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// creates calc locations from the surfaces/meshes located in the drawing
    /// </summary>
    class SurfaceCalcGrid : BaseDesignCmd
    {
        public SurfaceCalcGrid(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "surfacecalcgrid";
            DisplayName = "Surface Calc Grid";
            Description = "Creates grids on all selected surfaces";
            Summary = "Surface Calc Grid generates calculation grids placed directly on selected surface meshes, enabling illuminance calculations on walls, ceilings, sloped roofs, or any mesh geometry. Select the surfaces to receive grids.\n\nA grid is created for each selected surface with points distributed across the surface area at the configured spacing. This is particularly useful for wall illuminance studies and ceiling calculations where a horizontal floor grid would not be appropriate.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey>() {
                new HotKey(){ CommandName = this.Name, Key="g", CtrlPressed = true }
                };
            // Execute reads its label, detail and grid settings from this object, so changes made
            // to it before running change the output.
            DefaultProperties = new CalcGridNamedProps(DisplayName);
            CanRightClickRepeat = false;
            SelectableTypes = new List<Type>()
            {
                typeof(Mesh)
            };
        }

        void Execute(List<BaseDrawingEntity> loops)
        {
            // the properties that were passed in to the command, including the label
            var properties = new CalcGridNamedProps(DisplayName);
            // gs.label and gs.detail will be the local values that need to have
            // the default prefix and suffix added to it
            string label = string.Empty;
            string detail = string.Empty;

            // If DefaultProperties holds another type, a fresh property set is used and the label
            // stays empty, which gives the "Surface Grid" prefix.
            if (DefaultProperties is CalcGridNamedProps gs)
            {
                properties = gs;

                label = gs.Label;
                detail = gs.Detail;
                // Detail is cleared on the shared properties object, so grid generation below sees
                // an empty detail. The saved value is applied to each grid afterwards, and later
                // runs of this command start with no detail.
                gs.Detail = "";
            }

            EntityChange priorChange = new EntityChange() { Label = "Calc grids created" };

            // FirstOrDefault yields null when the project has no settings entity, and that value
            // is passed on to grid generation as it is.
            var projectSettings = project.GetEntityType<ProjectSettings>().FirstOrDefault();

            var existingGrids = project.GetDrawingEntityType<CalcGrid>(drawingId).ToList();
            // Numbering continues after the drawing's existing grids: with 2 existing grids, the
            // first new grid is numbered 3.
            var counter = existingGrids.Count + 1;

            foreach (var loop in loops)
            {
                if (loop is Mesh s)
                {
                    // An exception from one mesh skips the rest of that mesh and moves on to the
                    // next; grids tracked before the throw stay in the change.
                    try
                    {
                        var grids = PolygonCalcGrid.GetGridsForEntity(s, drawingId, properties, projectSettings, this.ClipBoundary).ToList();

                        foreach (var grid in grids)
                        {
                            var prefix = string.IsNullOrEmpty(label) ? "Surface Grid" : label;
                            string name;
                            // When a mesh yields several grids, the first four characters of its
                            // Id go into the name, so counters 3 and 4 give "Surface Grid <Id
                            // chars> 3" and "Surface Grid <Id chars> 4". A single grid is just
                            // "Surface Grid 3".
                            if (grids.Count > 1)
                            {
                                name = prefix + " " + s.Id.ToString().Substring(0, 4) + " " + counter++;
                            }
                            else
                            {
                                name = prefix + " " + counter++;
                            }
                            // The name is made unique against existingGrids, and adding each new
                            // grid to that list below keeps later names in this run distinct too.
                            grid.Label = PolygonCalcGrid.GetUniqueGridName(existingGrids, drawingId, name, "Surface Grid");

                            if (!string.IsNullOrEmpty(detail))
                            {
                                grid.Detail = detail;
                            }

                            // HostGuid links the grid to the mesh it was built on.
                            grid.HostGuid = s.Id;

                            existingGrids.Add(grid);
                            priorChange.TrackAdded(grid);
                        }
                    }
                    catch { }
                }
            }

            // The failure message also covers meshes that yielded no grids, not just an empty
            // selection.
            if (priorChange.GetAdded().Count > 0)
            {
                // The commit result, rather than the local change, is reported as the command's
                // entities.
                var added = project.CommitChange(priorChange);
                OnEnded(new DesignerCommandResult() { Status = "Calc grids created", Success = true, Entities = added });
            }
            else
            {
                OnEnded(new DesignerCommandResult() { Status = "No surfaces selected", Success = false, Entities = null });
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
                OnStatusChanged(new DesignerCommandStatus("Select regions or right click to create grids for all regions"));
            }

        }

        /// <summary>
        /// Gets the surfaces from the selection
        /// </summary>
        /// <returns></returns>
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

        public override bool StepComplete()
        {
            var loops = GetSurfacesFromSelection();
            Execute(loops);
            return true;
        }
    }
}
