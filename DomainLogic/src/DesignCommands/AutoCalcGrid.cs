/*
 * Builds a calculation grid for each room and commits all grids in one change. Preselected
 * entities go straight to Execute from Start. Otherwise StepComplete uses the selection, or, when
 * that holds no Region, every room from RoomSchedule whose bounding-box center lies inside the
 * clip boundary. Execute builds each grid from the command's CalcGridProps and the first
 * ProjectSettings, skips rooms that give no grid, and remembers only the last failure.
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
    internal class AutoCalcGrid : BaseDesignCmd
    {
        public AutoCalcGrid(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "autocalcgrid";
            DisplayName = "Auto Calc Grid";
            Description = "Creates grids in all spaces floors";
            Summary = "Auto Calc Grid automatically creates calculation grids for one or more rooms without requiring you to manually draw the boundaries. You can pre-select rooms to target specific areas, or run the command without a selection to generate grids for all rooms within the current view.\n\nFor each room, the grid covers the full floor area. Grid spacing, workplane height, and display settings are configured in the properties panel before running. Pre-existing grids are not affected.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey>() { new HotKey() { CommandName = Name, Key = "g", ShiftPressed = true } };
            // Execute reads these properties as long as they are still a CalcGridProps; otherwise
            // it falls back to a fresh set.
            DefaultProperties = new CalcGridProps(DisplayName);
            CanRightClickRepeat = false;
            SelectableTypes = [typeof(Region), typeof(UserRegion), typeof(EngineRegion)];
        }

        private void Execute(List<BaseDrawingEntity> loops)
        {
            var props = new CalcGridProps(DisplayName);
            // This is null when the project holds no ProjectSettings, and it is passed on
            // unchanged.
            var settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();

            if (DefaultProperties is CalcGridProps calcProps)
            {
                props = calcProps;
            }

            EntityChange change = new EntityChange
            {
                Label = "Calc grids created"
            };

            Exception? lastError = null;
            foreach (var entity in loops)
            {
                // Only entities that are Region or derive from it get a grid; any others in the
                // list are ignored.
                if (entity is Region region)
                {
                    try
                    {
                        var grid = PolygonCalcGrid.GetGridForEntity(region, drawingId, props, settings);
                        if (grid == null)
                        {
                            // A null grid is skipped without being counted as an error.
                            continue;
                        }
                        grid.Label = region.Label;
                        change.TrackAdded(grid);
                    }
                    catch (Exception ex)
                    {
                        // One failing room does not stop the others; only the last exception is
                        // kept, and it is reported only if no grid is created.
                        lastError = ex;
                    }
                }
            }

            // Any created grid leads to a successful commit. Otherwise the message says whether
            // rooms were given but none produced a grid, or the list was empty.
            if (change.GetAdded().Count > 0)
            {
                var entityChange = project.CommitChange(change);
                OnEnded(new DesignerCommandResult()
                {
                    Status = "Calc grids created",
                    Success = true,
                    Entities = entityChange
                });
            }
            else if (loops.Count > 0)
            {
                OnEnded(new DesignerCommandResult()
                {
                    Status = "No valid rooms selected to place grids",
                    Success = false,
                    Entities = null,
                    Exception = lastError
                });
            }
            else
            {
                OnEnded(new DesignerCommandResult()
                {
                    Status = "No rooms selected to place grids",
                    Success = false,
                    Entities = null,
                    Exception = lastError
                });
            }
        }

        public override void Start()
        {
            if (SelectedEntities != null && SelectedEntities.Count > 0)
            {
                // If the preselection holds no Region, Execute gets an empty list and ends with
                // "No rooms selected to place grids".
                Execute(GetRegionsFromSelection());
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select regions or right click to create grids for all regions"));
            }
        }

        private List<BaseDrawingEntity> GetRegionsFromSelection()
        {
            List<BaseDrawingEntity> cleaned = new List<BaseDrawingEntity>();

            // Clean any regions in selection
            if (SelectedEntities != null && SelectedEntities.Count > 0)
            {
                foreach (var selected in SelectedEntities)
                {
                    if (selected is Region region)
                    {
                        cleaned.Add(region);
                    }
                }
            }

            return cleaned;
        }

        public override bool StepComplete()
        {
            var regions = GetRegionsFromSelection();
            // A selection without regions falls back to every room instead of failing.
            if (regions.Any())
            {
                Execute(regions);
            }
            else 
            {
                var rooms = RoomSchedule.GetAllRooms(project);
                if (ClipBoundary != null)
                {
                    // A room is kept when its bounding-box center lies inside the clip boundary,
                    // so a room partly outside still counts if its center is inside.
                    rooms = rooms.Where(x => ClipBoundary.IsPointInside(x.BoundingBox().Center)).ToArray();
                }

                Execute(rooms.Cast<BaseDrawingEntity>().ToList());
            }
            return true;
        }
    }
}
