using DomainData.DrawingEntity;
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// Identifies / Reconstructs a ceiling plan into origin, u axis and v axis. This is to help place ceiling products in accurately.
    /// </summary>
    public static class CeilingGrid
    {
        /// <summary>
        /// Returns null when there are fewer than 4 ceiling lines, no main direction, an empty
        /// parallel or perpendicular set, a spacing not near 2 or 4, or a room with no usable
        /// floor.
        /// </summary>
        public static CeilingGridResult? FindCeilingSnap(IList<Polyline3> lines, Region room)
        {
            lines = CeilingGrid.FindCeilingLines(lines, room);

            if (lines.Count < 4)
            {
                //minimum of 4 lines required to make up 2 by 2 Square
                return null;
            }

            //Direction of the pattern
            var mainDir = MainDirection(lines);

            // Zero here means MainDirection found no groups.
            if (mainDir == default)
            {
                return null;
            }

            mainDir.Normalize();

            var mainDirParallelLine = new List<Polyline3>();
            var mainDirPerpendicularLine = new List<Polyline3>();

            foreach (var line in lines)
            {
                var dir = XYZ.Normalize(line.Vertices[1] - line.Vertices[0]);

                // An absolute dot product above 0.99 keeps lines running either way along the
                // main direction.
                if (Math.Abs(XYZ.DotProduct(dir, mainDir)) > 0.99)
                {
                    mainDirParallelLine.Add(line);
                }
                else if (XYZ.IsPerpendicular(mainDir, dir))
                {
                    mainDirPerpendicularLine.Add(line);
                }
            }


            if (mainDirParallelLine.Count == 0 || mainDirPerpendicularLine.Count == 0)
            {
                return null;
            }

            //Grids are almost always either 2x2 or 4x2 (4' x 2') - but there are exceptions and we should respect each.
            //We can work this out using the spacing
            //Find ortho dir
            var firstPerpendicularDir = XYZ.Normalize(mainDirPerpendicularLine[0].Vertices[1] - mainDirPerpendicularLine[0].Vertices[0]);
            var perpendicularDir = mainDirPerpendicularLine
                .Select(l => XYZ.Normalize(l.Vertices[1] - l.Vertices[0]))
                .Select(d => XYZ.DotProduct(d, firstPerpendicularDir) < 0 ? d * -1 : d)
                .Aggregate((a, b) => a + b) / mainDirPerpendicularLine.Count;

            perpendicularDir.Normalize();

            // U spacing is measured across the parallel lines along the perpendicular axis, and V
            // spacing the other way round.
            var uSpacing = FindSpacing(mainDirParallelLine, perpendicularDir);
            var vSpacing = FindSpacing(mainDirPerpendicularLine, mainDir);

            if (Near2Or4(uSpacing) == false || Near2Or4(vSpacing) == false)
            {
                return null;
            }

            //Finding origin

            var floor = room.GetFloor();

            if (floor == null || floor.EdgeSegments.Count == 0)
            {
                return null;
            }

            // The origin is taken at the grid lines closest to the minimum vertex of the first
            // floor edge.
            var boundsPoint = ThreeD.FindMinimum(floor.EdgeSegments[0].Vertices);

            var parallel = FindClosestLine(mainDirParallelLine, boundsPoint);
            var perpendicular = FindClosestLine(mainDirPerpendicularLine, boundsPoint);

            XYZ origin = new();

            ThreeD.LineLineIntersection(
                parallel.Vertices[0],
                parallel.Vertices[1],
                perpendicular.Vertices[0],
                perpendicular.Vertices[1],
                out origin);


            // Which grid direction becomes U depends on whether the main direction lies closer to
            // X or to Y.
            if (MoreXThanY(mainDir))
            {
                return new CeilingGridResult()
                {
                    Origin = origin,
                    U = mainDir * vSpacing,
                    V = perpendicularDir * uSpacing,
                };

            }
            else
            {
                return new CeilingGridResult()
                {
                    Origin = origin,
                    U = perpendicularDir * uSpacing,
                    V = mainDir * vSpacing,
                };
            }
        }

        static bool Near2Or4(double value)
        {
            // Tolerances are 0.05 around 2 and 0.1 around 4, in drawing units.
            if (Math.Abs(value - 2) < 0.05) { return true; }
            if (Math.Abs(value - 4) < 0.1) { return true; }
            return false;
        }

        /// <summary>
        /// This will tell us the majority direction in a group of lines.
        /// sometimes there are groups of lines going diagonally, and we wan to make sure that the direction we calculate is perpendicular to the main.
        /// doing so will mean that we can get accurate results.
        /// </summary>
        internal static XYZ MainDirection(IList<Polyline3> lines)
        {
            var directions = lines.Select(l => XYZ.Normalize(l.Vertices[1] - l.Vertices[0])).ToList();

            var groups = new List<List<XYZ>>();


            foreach (var dir in directions)
            {
                bool added = false;
                foreach (var group in groups)
                {
                    // Each direction joins the first group whose first direction is within a dot
                    // product of 0.95, so groups depend on input order and reversed lines form
                    // separate groups.
                    if (XYZ.DotProduct(dir, group[0]) > 0.95)
                    {
                        group.Add(dir);
                        added = true;
                        break;
                    }
                }

                if (!added)
                {
                    groups.Add([dir]);
                }
            }

            if (groups.Count == 0)
            {
                return new XYZ(0, 0, 0);
            }

            // On a tie, the group created first wins, since the ordering is stable.
            return groups.OrderByDescending(c => c.Count).First()[0];
        }

        static Polyline3 FindClosestLine(List<Polyline3> lines, XYZ point)
        {
            var distance = double.MaxValue;
            Polyline3? closest = null;

            foreach (var line in lines)
            {
                var d = ThreeD.DistanceFromPointToLine(point, line.Vertices[0], line.Vertices[1]);
                if (d < distance)
                {
                    distance = d;
                    closest = line;
                }
            }

            // This falls back to the first line when every distance is infinite or NaN; an empty
            // list would throw.
            return closest ?? lines[0];
        }

        static List<Polyline3> FindCeilingLines(IList<Polyline3> lines, Region room)
        {
            var limited = LimitByVertsAndRoomZ(lines, room);

            if (limited.Count == 0)
            {
                return limited;
            }

            return LimitByZHeight(LimitByRoomCoordinates(limited, room));
        }

        static List<Polyline3> LimitByVertsAndRoomZ(IList<Polyline3> lines, Region room)
        {
            //we will presume the ceiling is higher than z0 ?
            //Limit vertical lines and horizontal lines outside of the bounds
            return lines.Where(l =>
            {
                // Only two-vertex lines with a constant Z count, which drops vertical lines and
                // polylines.
                var inPlane = l.Vertices.Length == 2 && Math.Abs(l.Vertices[0].Z - l.Vertices[1].Z) < 0.00001;

                if (inPlane && l.IsVisible)
                {
                    //lines above us and within the bounds we will say is a ceiling grid.
                    if (l.Vertices[0].Z > room.BoundingBox().Min.Z && l.Vertices[0].Z <= room.BoundingBox().Max.Z + 0.1)
                    {
                        return true;
                    }

                }

                return false;

            }).ToList();
        }

        static List<Polyline3> LimitByRoomCoordinates(IList<Polyline3> lines, Region room)
        {
            //the plan in room might not be a box because the room might not be an perfect box
            //So we need to evaluate the room plan and test if the line is inside the room plane or not.


            var floor = room.GetFloor();

            if (floor != null)
            {
                var roomLines = new List<Polyline3>();

                var test = floor.GetEdgeVertices().Select(x => new XY(x.X, x.Y)).ToArray();

                //Remove last vertex if we have one closing segment - and we probably should.
                if (test[0] == test[test.Length - 1])
                {
                    test = test.Take(test.Length - 1).ToArray();
                }

                foreach (var line in lines)
                {
                    // Only the midpoint is tested, so a line that crosses the room edge counts
                    // when its midpoint is inside.
                    if (TwoD.IsPointInPolygon(test, TwoD.MidPoint(
                        new XY(line.Vertices[0].X, line.Vertices[0].Y),
                        new XY(line.Vertices[1].X, line.Vertices[1].Y))
                        ))
                    {
                        roomLines.Add(line);
                    }
                }

                return roomLines;
            }
            else
            {
                return lines.ToList();
            }
        }

        static List<Polyline3> LimitByZHeight(List<Polyline3> lines)
        {
            /////We need to filter out the lines with a higher number of lines in common because we know this will be our ceiling grid.
            //If we have a nested room then we might have a complex ceiling plan.
            //But we should still have the largest number of lines be our plan.


            if (lines.Count > 0)
            {
                // Z values are grouped exactly, but kept lines are then matched with NearlyEqual,
                // so near-equal heights from other groups also pass.
                var groups = lines.Select(x => x.Vertices[0].Z)
                    .GroupBy(x => x)
                    .OrderByDescending(g => g.Count());

                if (groups.Any() == false)
                {
                    return new();
                }

                var gridHeight = groups.First().Key;

                return lines.Where(x => x.Vertices[0].Z.NearlyEqual(gridHeight)).ToList();
            }

            return lines;
        }

        /// <summary>
        /// Finds the most common distance between lines along an axis (typically a 2x2 grid).
        /// </summary>
        internal static double FindSpacing(List<Polyline3> group, XYZ axis)
        {
            //Distance from lines to the main axis - we group by this to find the distance between the lines which is what we are after

            var coords = group
                .Select(l => XYZ.DotProduct(l.Vertices[0], axis))
                .OrderBy(x => x)
                .ToList();

            var spacings = coords
                .Zip(coords.Skip(1), (a, b) => Math.Round(b - a, 2))
                .ToList();

            var mostCommon = spacings
                .GroupBy(x => x)
                .OrderByDescending(g => g.Count());

            if (mostCommon.Any())
            {
                return mostCommon.First().Key;
            }

            // Returns -1 when there are fewer than two lines, which Near2Or4 then rejects.
            return -1;
        }

        public static XYZ SnapToGrid(XYZ point, CeilingGridResult grid)
        {
            return ThreeD.SnapToGrid(point, grid.Origin, grid.U, grid.V);
        }

        static bool MoreXThanY(XYZ U)
        {
            return Math.Abs(U.X) > Math.Abs(U.Y);
        }

        internal static XYZ[] GetGridCenters(CeilingGridResult result, Region room)
        {
            var centers = new List<XYZ>();
            // Counts round up, e.g. a width of 9 with spacing 2 gives 5 cells.
            int u = (int)Math.Ceiling(room.BoundingBox().Width / result.USpacing);
            int v = (int)Math.Ceiling(room.BoundingBox().Height / result.VSpacing);

            for (int i = 0; i < u; i++)
            {
                for (int j = 0; j < v; j++)
                {
                    // Compute center of this grid cell
                    XYZ center = result.Origin + (i * result.U) + (j * result.V) + (result.U + result.V) / 2;
                    centers.Add(center);
                }
            }

            return centers.ToArray();
        }
    }
}
