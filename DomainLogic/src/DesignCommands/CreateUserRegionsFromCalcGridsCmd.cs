/*
 * Makes one UserRegion for each CalcGrid that has a floor surface below it and a ceiling surface
 * above it. Start does all the work at once and ends early when the drawing has no grids or no
 * meshes. For each grid, the inferrer gives the floor and ceiling heights. The grid outline is
 * dropped to floor height and extruded by the difference, with the grid's label. A grid that
 * throws is counted as skipped, a grid with no match is not counted, and all new regions are
 * committed as one change.
 */
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.Parsers.Vsl;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands
{
    internal class CreateUserRegionsFromCalcGridsCmd : BaseDesignCmd
    {
        /// <summary>
        /// Uses the Ctrl+Shift+K hotkey and no point or selection input.
        /// </summary>
        public CreateUserRegionsFromCalcGridsCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "createuserregionsfromgrids";
            DisplayName = "Create User Regions from Grids";
            Description = "Create user regions from enclosed calc grids";
            Summary = "Create User Regions from Grids scans calc grids in the active drawing and generates room regions when a grid footprint is enclosed by a floor below and a downward-facing surface above. It is useful after imports that include surfaces and grids but no explicit room entities.";
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "k", ShiftPressed = true, CtrlPressed = true } };
        }

        public override void Start()
        {
            var grids = project.GetDrawingEntityType<CalcGrid>(drawingId).ToList();
            var meshes = project.GetDrawingEntityType<Mesh>(drawingId).ToList();

            if (!grids.Any())
            {
                OnEnded(new DesignerCommandResult { Status = "No calc grids found", Success = false });
                return;
            }

            if (!meshes.Any())
            {
                OnEnded(new DesignerCommandResult { Status = "No surfaces found", Success = false });
                return;
            }

            var change = new EntityChange("Create user regions from calc grids");
            int createdCount = 0;
            int skippedCount = 0;

            foreach (var grid in grids)
            {
                try
                {
                    // A grid with no enclosing floor and ceiling is passed over without counting
                    // as skipped.
                    var match = LegacyRegionInferrer.TryFindEnclosingFloorAndCeiling(grid, meshes);
                    if (!match.Success)
                    {
                        continue;
                    }

                    // For example, FloorZ 0 and CeilingZ 3 give a height of 3. A ceiling at or
                    // below the floor is skipped silently.
                    var height = match.CeilingZ - match.FloorZ;
                    if (height <= 0)
                    {
                        continue;
                    }

                    // Each vertex keeps its X and Y and takes the floor Z. For example, a grid at
                    // Z 0.8 over a floor at Z 0 yields vertices at Z 0.
                    var gridVerticies = grid.Get3DVerticies(true);
                    var floorVerticies = new XYZ[gridVerticies.Length];
                    for (int i = 0; i < gridVerticies.Length; i++)
                    {
                        floorVerticies[i] = new XYZ(gridVerticies[i].X, gridVerticies[i].Y, match.FloorZ);
                    }

                    var userRegion = UserRegion.CreateRegion(floorVerticies, height, drawingId, grid.Label);
                    change.TrackAdded(userRegion);
                    createdCount++;
                }
                catch
                {
                    skippedCount++;
                }
            }

            // With nothing added, the status says whether geometry errors or a lack of matches was
            // the cause, and nothing gets committed.
            if (!change.HasChanges)
            {
                OnEnded(new DesignerCommandResult
                {
                    Status = skippedCount > 0
                        ? $"No regions created ({skippedCount} grids skipped due to geometry errors)"
                        : "No qualifying calc grids found",
                    Success = false
                });
                return;
            }

            // The success status adds the skipped count only when it is above zero. For example, 4
            // created and 1 skipped gives "Created 4 regions (1 grids skipped due to geometry
            // errors)".
            var results = project.CommitChange(change);
            OnEnded(new DesignerCommandResult
            {
                Status = skippedCount > 0
                    ? $"Created {createdCount} regions ({skippedCount} grids skipped due to geometry errors)"
                    : $"Created {createdCount} regions",
                Success = true,
                Entities = results
            });
        }
    }
}
