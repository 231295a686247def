/*
 * Builds a luminaire layout by splitting the room floor into rectangles and laying out a uniform
 * arrangement in each one. GetLuminaires projects the floor edge to 2D and asks
 * LargestRectangleFinder for rectangles. For each rectangle large enough, it runs
 * LumenMethod.Calculate on a test region spanning the room height, derives spacings with
 * ArrangementEngine and generates an Arrangement. Each arrangement is returned together with a
 * Polyline3 outline of its rectangle. MissedArea is set afterwards from the finder's uncovered
 * area.
 */
using DomainData.Arrangement;
using DomainData.Entity;
using DomainData.GeometryMath;
using DomainData.DrawingEntity;
using DomainLogic.Services;
using LumenMethodNet;
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

using DomainData.DrawingEntity;

namespace DomainLogic.LumenMethod
{
    internal class SubRectangles : BaseLayoutEngine
    {
        /// <summary>
        /// Fraction of the floor area left outside the rectangles; it stays 0 unless GetLuminaires
        /// finishes with a positive floor area.
        /// </summary>
        internal float MissedArea = 0;

        public SubRectangles(LumenMethodNet.Results layout, HydratedSettings settings, Guid drawingId, Configuration props) : base(layout, settings, drawingId, props)
        {
        }
        public override List<IEntity> GetLuminaires()
        {
            List<IEntity> e = new();

            if (settings.Room == null || settings.Luminaire == null) return e;

            Mesh floor = settings.Room.GetFloor();

            if (floor == null)
            {
                return new List<IEntity>();
            }

            List<XY> targetRegion = new();
            // Only X and Y of the floor edge vertices are kept, because the rectangle search works
            // in plan.
            foreach (var vx in floor.GetEdgeVertices())
            {
                targetRegion.Add(new XY(vx.X, vx.Y));
            }

            double totalRoomArea = floor.Area();

            double totalMissedArea = 0;

            var finder = new LargestRectangleFinder();
            var rectangles = finder.FindLargestRectangles(targetRegion);
            // This check comes after the rectangle search; a missing layout or luminaire type
            // returns the empty list.
            if (layout == null || results.ResultLumType == null) return e;

            var bounds = settings.Room.BoundingBox();

            var obb = settings.Room.OrientedBoundingBox();
            double roomRotation = 0.0;
            if (obb != null)
            {
                var ax0 = obb.AxisU;
                // Room rotation in degrees from the oriented box's U axis, e.g. an axis of (0,1)
                // gives 90; without an oriented box it stays 0.
                roomRotation = Atan2(ax0.Y, ax0.X) * 180.0 / PI;
            }
            foreach (var rect in rectangles)
            {
                // Skip tiny slivers that won't fit a luminaire.
                if (rect.Width <= layout.XFixtureSide || rect.Height <= layout.YFixtureSide)
                    continue;

                var worldPts = rect.GetWorldCorners();
                // Outline of the rectangle at floor level, added to the output after its
                // arrangement.
                var sweeper = new Polyline3(worldPts.Select(p => new XYZ(p.X, p.Y, bounds.Min.Z)).ToList(), drawingId);
                var testRegion = Region.CreateTestRegion(worldPts, bounds.Min.Z, bounds.Max.Z, drawingId);
                if (testRegion == null) continue;
                // Quantity is recalculated for each rectangle with the same luminaire type; a
                // rectangle whose test region or calculation is null is skipped.
                var results = LumenMethod.Calculate(testRegion, [this.results.ResultLumType], props);
                if (results == null) continue;
                LumenMethodNet.Layout regionLayout = ArrangementEngine.LayoutWithUserConstraints(results.Quantity, rect.Width, rect.Height, layout.XFixtureSide, layout.YFixtureSide, layout.XGridSide, layout.YGridSide);

                Arrangement ag = new(ArrangementStrategyFactory.SetStrategy(LayoutKind.Uniform), drawingId)
                {
                    Source = new ProductInsert(drawingId)
                    {
                        ProductDefinitionId = settings.Luminaire.Id,
                        BlockDefinition = settings.Luminaire.Symbol,
                        Orientation = props.Orientation
                    }
                };


                // Pt2 is corner 0, with its list neighbours, corners 3 and 1, as Pt1 and Pt3.
                // Mounting height is room height minus suspension, e.g. 3.0 - 0.5 = 2.5.
                // Orientation is made room-relative: 90 requested in a room rotated 90 gives 0.
                Settings s = new()
                {
                    Pt1 = new XYZ(worldPts[3].X, worldPts[3].Y, bounds.Min.Z),
                    Pt2 = new XYZ(worldPts[0].X, worldPts[0].Y, bounds.Min.Z),
                    Pt3 = new XYZ(worldPts[1].X, worldPts[1].Y, bounds.Min.Z),
                    SpacingRow = regionLayout.YFixtureOCSpacing,
                    SpacingColumn = regionLayout.XFixtureOCSpacing,
                    ProductDefinitionId = settings.Luminaire.Id,
                    RoomId = settings.Room.Id,
                    MountingHeight = bounds.Max.Z - bounds.Min.Z - props.SuspensionLength,
                    Orientation = props.Orientation - roomRotation,
                    CeilingGrid = props.Ceiling,
                    GridIntersection = props.GridIntersection,
                    GridX = props.GridX,
                    GridY = props.GridY
                };

                ag.Settings = s;

                var hydratedSettings = new HydratedSettings()
                {
                    Room = settings.Room,
                    Luminaire = settings.Luminaire,
                    Settings = ag.Settings
                };
                ag.Generate(hydratedSettings);
                e.Add(ag);
                e.Add(sweeper);
            }
            if (totalRoomArea > 0)
            {
                // Finder total minus covered area, divided by floor area and made absolute, e.g.
                // (100 - 80) / 100 = 0.2.
                totalMissedArea = finder.TotalArea - finder.CoveredArea;
                MissedArea = (float)Abs(totalMissedArea / totalRoomArea);
            }
            return e;
        }
    }
}
