/*
 * Splits room floor outlines into rectangles and adds each rectangle as a coloured Polygon. Start
 * runs at once on an existing selection; otherwise it prompts. StepComplete uses the selected
 * Regions, or every room from the room schedule, limited to the clip boundary when one is set.
 * Execute works on the rooms in parallel and tags each result with its room index. It then sorts
 * by that index and builds the polygons on the calling thread, so the output order matches the
 * input order. Everything is committed as one change, and only when at least one rectangle was
 * produced.
 */
using System.Collections.Concurrent;
using System.Drawing;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands
{
    internal class DecomposeRectangle : BaseDesignCmd
    {
        /// <summary>
        /// Sixteen colours, picked by a rectangle's position within its own room, so each room's
        /// rectangles reuse the same sequence.
        /// </summary>
        private readonly Color[] colors = new Color[]
        {
            Color.Red,
            Color.Cyan,
            Color.Orange,
            Color.Blue,
            Color.Yellow,
            Color.Purple,
            Color.Lime,
            Color.DeepPink,
            Color.Teal,
            Color.Gold,
            Color.Indigo,
            Color.SpringGreen,
            Color.Crimson,
            Color.DodgerBlue,
            Color.YellowGreen,
            Color.Magenta
        };

        /// <summary>
        /// Uses the Ctrl+Shift+P hotkey and selection input.
        /// </summary>
        public DecomposeRectangle(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "decomposerectangle";
            DisplayName = "Decompose Rectangle";
            Description = "Decompose polygons into rectangular areas";
            Summary = "Decompose Rectangle analyzes the floor outline of selected rooms and breaks each room down into a set of non-overlapping rectangular sub-areas. Select rooms to process, or run without a selection to process all visible rooms. Rooms that are already rectangular are skipped.\n\nThe resulting rectangles are drawn as filled polygon shapes, each in a distinct color so the decomposition is easy to read. This command assists in planning regular luminaire layouts within complex-shaped spaces.";
            InputMode = InputMode.Selection;
            HotKeys = new List<HotKey> { new HotKey { CommandName = Name, Key = "p", ShiftPressed = true, CtrlPressed = true } };
            CanRightClickRepeat = false;
            SelectableTypes = new List<Type>
                  {
                      typeof(Region),
                      typeof(UserRegion),
                      typeof(EngineRegion)
                  };
        }

        private void Execute(List<BaseDrawingEntity> loops)
        {
            var change = new EntityChange { Label = "Sub rectangles identified" };
            // Holds an exception caught by a worker. It is passed on in the result only when
            // nothing was added.
            Exception? exception = null;
            var regions = loops.OfType<Region>().ToList();
            // The bag returns items in no set order, so the region index is stored for sorting
            // later.
            var results = new ConcurrentBag<(int regionIndex, List<(XY[] corners, double z)> rects)>();

            // This overload of Parallel.ForEach supplies the item index as a long, which is cast
            // to int when the result is stored.
            Parallel.ForEach(regions, (space, _, regionIndex) =>
            {
                try
                {
                    var floor = space.GetFloor();
                    // A room with no floor adds no entry and is skipped.
                    if (floor == null) return;

                    // Z is dropped here, so the rectangle search works on the 2D outline only.
                    List<XY> polygon = floor.GetEdgeVertices()
                        .Select(pt => new XY(pt.X, pt.Y))
                        .ToList();

                    var finder = new LargestRectangleFinder();
                    var rects = finder.FindLargestRectangles(polygon);

                    // One rectangle covering the whole area means the room is already rectangular,
                    // so it is skipped. For example, a 10 by 5 room gives one rectangle covering
                    // 50 of 50.
                    if (rects.Count == 1 &&
                        DomainData.GeometryMath.FloatMath.NearlyEqual(finder.CoveredArea, finder.TotalArea))
                        return;

                    var tuples = new List<(XY[], double)>();
                    foreach (var rect in rects)
                        tuples.Add((rect.GetWorldCorners(), floor.Vertices[0].Z));

                    results.Add(((int)regionIndex, tuples));
                }
                catch (Exception ex)
                {
                    exception = ex;
                }
            });

            foreach (var (_, rects) in results.OrderBy(r => r.regionIndex))
            {
                for (int i = 0; i < rects.Count; i++)
                {
                    var (corners, z) = rects[i];
                    Polygon polygon = new Polygon(corners.Select(p => new XYZ(p.X, p.Y, z)).ToList(), drawingId);
                    // Colours are set only when a room has at most sixteen rectangles. For
                    // example, a room split into 20 rectangles leaves all 20 with the Polygon's
                    // own default colour.
                    if (rects.Count <= colors.Length)
                    {
                        polygon.Color = colors[i];
                    }
                    change.TrackAdded(polygon);
                }
            }

            if (change.GetAdded().Count > 0)
            {
                var committed = project.CommitChange(change);
                OnEnded(new DesignerCommandResult { Status = "decomposed rectangles added", Success = true, Entities = committed });
            }
            else
            {
                // A non-empty input with no output means the rooms existed but none produced
                // rectangles.
                if (loops.Count > 0)
                {
                    OnEnded(new DesignerCommandResult { Status = "No valid rooms selected to decompose", Success = false, Entities = null, Exception = exception });
                }
                else
                {
                    OnEnded(new DesignerCommandResult { Status = "No rooms selected to decompose", Success = false, Entities = null, Exception = exception });
                }
            }
        }

        public override void Start()
        {
            if (SelectedEntities != null && SelectedEntities.Count > 0)
            {
                Execute(GetRegionsFromSelection());
            }
            else
            {
                OnStatusChanged(new DesignerCommandStatus("Select regions or right click to create grids for all regions"));
            }
        }

        /// <summary>
        /// Keeps only the selected entities that are Region instances, in selection order.
        /// </summary>
        private List<BaseDrawingEntity> GetRegionsFromSelection()
        {
            var list = new List<BaseDrawingEntity>();
            if (SelectedEntities != null && SelectedEntities.Count > 0)
            {
                foreach (var ent in SelectedEntities)
                {
                    if (ent is Region region)
                    {
                        list.Add(region);
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Always reports the step as complete, whether or not anything was added.
        /// </summary>
        public override bool StepComplete()
        {
            //execute based on selection
            var list = GetRegionsFromSelection();
            if (list.Any())
            {
                Execute(list);
            }
            else
            {
                var rooms = DomainLogic.Services.RoomSchedule.GetAllRooms(project).ToList();
                // With no clip boundary, every room is used; otherwise only rooms whose
                // bounding-box centre lies inside it.
                if (ClipBoundary != null)
                {
                    rooms = rooms.Where(x => ClipBoundary.IsPointInside(x.BoundingBox().Center)).ToList();
                }
                //execute for all rooms in project if no selection
                Execute(rooms.Cast<BaseDrawingEntity>().ToList());
            }

            return true;
        }
    }
}
