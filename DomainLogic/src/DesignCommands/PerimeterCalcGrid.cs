/*
 * Builds vertical calculation grids along a closed outline that the user clicks out point by
 * point. The vertices list holds the clicked points: Start clears it, PointSelected appends to it
 * and UndoStep removes from it. The preview draws the closed plan outline and a wall outline for
 * each edge, including the cursor position. Execute runs when the first point is clicked again or
 * on StepComplete. It makes one CalcGrid per edge, including the closing edge back to the first
 * vertex, and turns each normal toward the polygon interior with a point-in-polygon probe. All
 * panels are committed together in a single EntityChange.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands
{
    /// <summary>
    /// Creates a set of vertical CalcGrid panels along a user-defined closed perimeter.
    /// One vertical grid is generated per edge of the polygon. The top of each grid is at max
    /// vertex Z + MaxLuminaireHeight + ExtensionHeight. Normals of each grid face the perimeter interior.
    /// </summary>
    internal class PerimeterCalcGrid : BaseDesignCmd
    {
        /// <summary>
        /// These are the snapped points in click order. Consecutive duplicates are never stored,
        /// and the loop is closed implicitly rather than by repeating the first point.
        /// </summary>
        internal readonly List<XYZ> vertices = new List<XYZ>();

        public PerimeterCalcGrid(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "perimetercalcgrid";
            DisplayName = "Perimeter Grid";
            Description = "Create vertical calc grids along a closed perimeter for light trespass analysis";
            Summary =
                "Perimeter Grid creates a set of vertical calculation grids along a closed site boundary. " +
                "Click to define each vertex of the perimeter, then right-click or click the first point to close the loop." +
                "\n\nOne vertical calc grid is generated per segment. The top of each grid is at " +
                "the maximum terrain elevation plus the Max Luminaire Height and Extension Height. " +
                "Normals face inward toward the project interior.";
            InputMode = InputMode.Basepoint;
            // The hotkey is Shift+Alt+G.
            HotKeys = new List<HotKey>() { new HotKey() { CommandName = Name, Key = "g", ShiftPressed = true, AltPressed = true } };
            DefaultProperties = new PerimeterCalcGridProps(DisplayName);
            CanRightClickRepeat = true;
            SelectableTypes = new List<Type>();
        }

        public override void Start()
        {
            vertices.Clear();
            OnStatusChanged(new DesignerCommandStatus("Left click to start Perimeter Grid boundary"));
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            PickPointData offsetPt = GetSnap(point, vertices);

            if (vertices.Count == 0)
                return new DesignerCommandPreview("Left click to start boundary", GetSnapPreview(offsetPt));

            // This closes the preview loop. The hover point is added unless it equals the last
            // vertex, and the first vertex is added unless the hover point sits on it. For
            // vertices A,B and hover C the result is A,B,C,A.
            var tmpPts = new List<XYZ>(vertices);
            if (offsetPt.Point != vertices.Last())
                tmpPts.Add(offsetPt.Point);
            if (offsetPt.Point != vertices[0])
                tmpPts.Add(vertices[0]);

            var previews = new List<IDrawingEntity>();

            // 1. Plan outline preview
            var planClosed = new List<XYZ>(tmpPts);
            if (Polyline3.ValidVerticies(planClosed))
            {
                previews.Add(new Polyline3(planClosed.ToArray(), drawingId));
            }

            // 2. Closed 3D Wall preview outlines
            var props = DefaultProperties as PerimeterCalcGridProps ?? new PerimeterCalcGridProps(DisplayName);
            var partialWithHover = new List<XYZ>(vertices);
            if (offsetPt.Point != vertices.Last()) partialWithHover.Add(offsetPt.Point);
            // The wall height uses the vertices plus the hover point, as Execute will. Example:
            // highest Z 2, MaxLuminaireHeight 10, ExtensionHeight 5 gives a top of 17.
            double topZ = partialWithHover.Max(v => v.Z) + props.MaxLuminaireHeight + props.ExtensionHeight;

            // One wall outline is drawn for each consecutive pair in tmpPts, so the closing edge
            // gets a wall too.
            for (int i = 0; i < tmpPts.Count - 1; i++)
            {
                var wallOutline = BuildWallPreviewOutline(tmpPts[i], tmpPts[i + 1], topZ);
                if (Polyline3.ValidVerticies(wallOutline))
                {
                    previews.Add(new Polyline3(wallOutline.ToArray(), drawingId));
                }
            }

            // 3. Snap visualization markers
            AddSnapPreview(ref previews, offsetPt);

            return new DesignerCommandPreview("Left click to add more vertices; right-click or click first point to close", previews.ToArray());
        }

        /// <summary>
        /// Builds a closed outline of the vertical wall between two points, rising to topZ.
        /// </summary>
        internal static List<XYZ> BuildWallPreviewOutline(XYZ a, XYZ b, double topZ)
        {
            var topA = new XYZ(a.X, a.Y, topZ);
            var topB = new XYZ(b.X, b.Y, topZ);

            var pts = new List<XYZ>();
            // TryAdd skips a point equal to the previous one. For example, when a already lies at
            // topZ, a and topA collapse into one point.
            void TryAdd(XYZ pt)
            {
                if (pts.Count == 0 || pts[pts.Count - 1] != pt) pts.Add(pt);
            }

            TryAdd(a);
            TryAdd(topA);
            TryAdd(topB);
            TryAdd(b);

            // The ring is closed by repeating the first point, but only when at least two distinct
            // points remain.
            if (pts.Count >= 2 && pts[pts.Count - 1] != pts[0])
                pts.Add(pts[0]);

            return pts;
        }

        public override bool PointSelected(RawPickData point)
        {
            PickPointData offsetPt = GetSnap(point, vertices);

            // Clicking exactly the start point closes the boundary and executes
            if (vertices.Count > 0 && offsetPt.Point == vertices[0])
            {
                Execute();
                return false;
            }

            // A click that snaps onto the last vertex again is ignored and returns false.
            if (vertices.Count == 0 || offsetPt.Point != vertices.Last())
            {
                vertices.Add(offsetPt.Point);
                UpdateStatus();
                return true;
            }

            return false;
        }

        /// <summary>
        /// A right-click executes directly. Execute itself rejects outlines with fewer than three
        /// vertices.
        /// </summary>
        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        public override bool HasUndoableSteps()
        {
            return vertices.Count > 0;
        }

        public override void UndoStep()
        {
            if (vertices.Count > 0)
                vertices.RemoveAt(vertices.Count - 1);

            UpdateStatus();
        }

        private void UpdateStatus()
        {
            if (vertices.Count > 1)
                OnStatusChanged(new DesignerCommandStatus(
                    $"Boundary has {vertices.Count} vertices. Left click to add more or right-click to close.",
                    HasUndoableSteps(), "remove last vertex"));
            else
                OnStatusChanged(new DesignerCommandStatus(
                    "Left click to add another vertex",
                    HasUndoableSteps(), "remove last vertex"));
        }

        private void Execute()
        {
            // Three points are the minimum that encloses an area for the interior test.
            if (vertices.Count < 3)
            {
                OnEnded(new DesignerCommandResult { Status = "Not enough points to create perimeter boundary", Success = false, Entities = null });
                return;
            }

            var props = DefaultProperties as PerimeterCalcGridProps
                        ?? new PerimeterCalcGridProps(DisplayName);

            // This may be null if the project has no ProjectSettings entity; it is passed as is to
            // ApplyDefaultSettings.
            var settings = project.GetEntityType<ProjectSettings>().FirstOrDefault();

            double topZ = vertices.Max(v => v.Z) + props.MaxLuminaireHeight + props.ExtensionHeight;
            // The polygon is flattened to XY and used only to decide which side of each edge is
            // inside.
            var polygon = vertices.Select(v => new XY(v.X, v.Y)).ToArray();

            var change = new EntityChange { Label = "Perimeter Grid created" };
            // Labels continue from the current grid count. With 4 existing grids the new ones
            // become Trespass Grid 5, 6, and so on. segCount grows only for grids that were built,
            // so numbers stay consecutive when a segment is skipped.
            int gridCount = project.GetDrawingEntityType<CalcGrid>(drawingId).Count() + 1;
            int segCount = 0;

            for (int i = 0; i < vertices.Count; i++)
            {
                var a = vertices[i];
                // The modulo wraps the last edge back to the first vertex, so 4 vertices give 4
                // grids.
                var b = vertices[(i + 1) % vertices.Count];

                var grid = BuildGridForSegment(a, b, topZ, polygon, props, drawingId);
                if (grid == null)
                    continue;

                PolygonCalcGrid.ApplyDefaultSettings(grid, settings);
                grid.Label = $"Trespass Grid {gridCount + segCount}";
                segCount++;
                change.TrackAdded(grid);
            }

            // This happens when BuildGridForSegment returned null for every edge.
            if (change.GetAdded().Count == 0)
            {
                OnEnded(new DesignerCommandResult { Status = "No valid segments to create grids", Success = false, Entities = null });
                return;
            }

            var results = project.CommitChange(change);
            OnEnded(new DesignerCommandResult { Status = $"Perimeter Grid created ({change.GetAdded().Count} panels)", Success = true, Entities = results });
        }

        /// <summary>
        /// Creates a single vertical CalcGrid panel along a perimeter segment,
        /// with its normal facing the interior of the polygon.
        /// </summary>
        internal static CalcGrid? BuildGridForSegment(
            XYZ a, XYZ b,
            double topZ,
            XY[] polygon,
            PerimeterCalcGridProps props,
            Guid drawingId)
        {
            // Any exception while creating or orienting the grid returns null, and Execute
            // silently skips that edge.
            try
            {
                // Define wall rectangle using 4 vertices in order:
                // [Start, Top_Start, Top_End, End]
                var wallPoints = new List<XYZ>
                {
                    a,                               // V0: Bottom Start
                    new XYZ(a.X, a.Y, topZ),         // V1: Top Start
                    new XYZ(b.X, b.Y, topZ),         // V2: Top End
                    b                                // V3: Bottom End
                };

                var grid = CalcGrid.CreateCalcGrid(wallPoints, drawingId);

                // Apply basic user intervals
                grid.ColumnSpacing = props.ColumnSpacing;
                grid.RowSpacing = props.RowSpacing;

                // Normal assurance: compute the midpoint of the real wall
                var midPt = new XY((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
                // The probe is 0.5 units along the grid normal's XY from the edge midpoint. For an
                // edge (0,0)→(10,0) with the interior at y>0 and a normal of (0,−1), the probe
                // (5,−0.5) is outside, so the normal is flipped.
                var inwardProbe = new XY(midPt.X + grid.Normal.X * 0.5, midPt.Y + grid.Normal.Y * 0.5);
                if (!TwoD.IsPointInPolygon(polygon, inwardProbe))
                    grid.FlipNormal();

                return grid;
            }
            catch
            {
                return null;
            }
        }
    }
}
