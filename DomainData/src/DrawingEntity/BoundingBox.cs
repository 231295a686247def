/*
 * Builds an axis-aligned 3D box by folding points into running min and max corners, with a running
 * sum and count for the mean of the added points. Overlap, containment, face and ray-picking
 * queries all read those two corners. Most of them return an empty result, zero, false or 1 when
 * no point has been added. Move, Scale and GrowByEpsilon change the corners in place but not the
 * sum and count, so Average keeps reflecting the points originally added. GetBoxCorners,
 * GetPolygons and GetFloorBoundary share one corner numbering.
 */
using DomainData.GeometryMath;

namespace DomainData.DrawingEntity
{
    public class BoundingBox : IEquatable<BoundingBox>
    {
        /// <summary>
        /// Becomes true on the first Add. IsValid reads it and ResetZDimension clears it.
        /// </summary>
        bool hasPoints;
        /// <summary>
        /// The corners start at opposite extremes, so the first added point replaces both on every
        /// axis. Because double.MinValue is the negative of double.MaxValue, an empty box's Center
        /// works out to (0,0,0).
        /// </summary>
        XYZ max = new XYZ(double.MinValue, double.MinValue, double.MinValue);
        XYZ min = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
        /// <summary>
        /// These feed Average. Each Add(XYZ) contributes one point, and Add(BoundingBox)
        /// contributes two, its Min and Max.
        /// </summary>
        XYZ sumOfPoints = new XYZ(0, 0, 0);
        internal int pointCount;

        public BoundingBox()
        {

        }

        public BoundingBox(IList<XYZ> points)
        {
            Add(points);   
        }
        
        public BoundingBox(BoundingBox box)
        {
            Add(box);   
        }

        /// <summary>
        /// Unions the entities' own boxes; an entity whose box is empty adds nothing.
        /// </summary>
        public BoundingBox(IList<IDrawingEntity> points)
        {
            foreach (var item in points)
            {
                Add(item.BoundingBox());
            }
        }

        public XYZ Min
        {
            get { return min; }
            private set
            {
                min = value;
            }
        }

        public XYZ Max
        {
            get { return max; }
            private set
            {
                max = value;
            }
        }

        public bool IsValid => hasPoints;

        public virtual XYZ Average
        {
            get
            {
                if (pointCount == 0)
                {
                    return new XYZ(0, 0, 0);
                }

                // Mean of every point passed to Add, with duplicates counted each time. Example:
                // adding (0,0,0) and (4,0,0) gives (2,0,0).
                return sumOfPoints / pointCount;
            }
        }

        /// <summary>
        /// Midpoint of the corners; unlike Average, it ignores where points lie inside the box.
        /// Example: points at 0, 1 and 5 on X give Center 2.5 but Average 2.
        /// </summary>
        public virtual XYZ Center => (min + max) / 2;
        public double Width
        {
            get
            {
                if (!hasPoints)
                {
                    return 0;
                }

                return Max.X - Min.X;
            }
        }
        public double Length
        {
            get
            {
                if (!hasPoints)
                {
                    return 0;
                }

                return Max.Y - Min.Y;
            }
        }
        public double Height
        {
            get
            {
                if (!hasPoints)
                {
                    return 0;
                }

                return Max.Z - Min.Z;
            }
        }

        public virtual double Radius
        {
            get
            {
                // Half the box diagonal, measured from Center to Min; an empty box reports 1, not
                // 0. Example: corners (0,0,0) and (2,2,1) give Center (1,1,0.5) and Radius 1.5.
                if (hasPoints)
                {
                    var diff = Center - min;
                    return diff.Magnitude;
                }

                return 1;
            }
        }
        public double MaxRadiusXY
        {
            get
            {
                // Half of the larger of Width and Length, ignoring Z; for corners (0,0,0) and
                // (2,2,1) it gives 1. An empty box also reports 1.
                if (hasPoints)
                {
                    var diff = Center - min;
                    return Math.Max(diff.X, diff.Y);
                }

                return 1;
            }
        }

        public virtual void Add(XYZ vec)
        {
            if (min.X > vec.X)
                min.X = vec.X;
            if (min.Y > vec.Y)
                min.Y = vec.Y;
            if (min.Z > vec.Z)
                min.Z = vec.Z;

            if (max.X < vec.X)
                max.X = vec.X;
            if (max.Y < vec.Y)
                max.Y = vec.Y;
            if (max.Z < vec.Z)
                max.Z = vec.Z;

            sumOfPoints += vec;
            pointCount++;

            hasPoints = true;
        }

        public void Add(BoundingBox box)
        {
            // Only the two corners are added, so a valid box counts as two points toward Average,
            // and an empty one is ignored entirely.
            if (box.hasPoints)
            {
                Add(box.Min);
                Add(box.Max);
            }
        }

        public void Add(IList<BoundingBox> boxes)
        {
            foreach (var box in boxes)
                Add(box);
        }

        public void Add(IList<XYZ> pts)
        {
            foreach (var pt in pts)
                Add(pt);
        }

        public virtual List<XYZ> GetBoxBoundaryLine()
        {
            if(!hasPoints)
            {
                return new List<XYZ>();
            }
            // A 17-point polyline, 0-1-2-3-7-6-5-4-0-3-7-6-2-1-5-4-7 in GetBoxCorners numbering.
            // It covers all 12 edges in one stroke, with edges 3-7, 7-6, 2-1 and 5-4 drawn twice.
            return OrderCorners(GetBoxCorners(min, max));
        }

        public virtual List<XYZ> GetBoxCorners()
        {
            if (!hasPoints)
            {
                return new List<XYZ>();
            }

            return GetBoxCorners(min, max);
        }

        public virtual XYZ[] GetFaceCenterPoints()
        {
            if (!hasPoints)
            {
                return Array.Empty<XYZ>();
            }

            // Averages the four vertices of each face, giving six centers in GetPolygons order:
            // Y-min, Y-max, Z-min, Z-max, X-min, X-max.
            var polygons = GetPolygons();
            List<XYZ> centers = new List<XYZ>();
            foreach (var polygon in polygons)
            {
                var center = new XYZ(
                    (polygon[0].X + polygon[1].X + polygon[2].X + polygon[3].X) / 4,
                    (polygon[0].Y + polygon[1].Y + polygon[2].Y + polygon[3].Y) / 4,
                    (polygon[0].Z + polygon[1].Z + polygon[2].Z + polygon[3].Z) / 4
                );
                centers.Add(center);
            }
            return centers.ToArray();
        }

        public void Move(XYZ displacement)
        {
            if (!hasPoints)
                return;

            // Only the corners shift; the point sum is untouched, so Average stays where it was.
            Min += displacement;
            Max += displacement;
        }

        public void Scale(double scale)
        {
            // Each half-extent is scaled about Center, and a zero or negative factor is ignored.
            // Example: X from 0 to 4 with factor 0.5 becomes 1 to 3.
            if (!hasPoints || scale <= 0)
                return;

            var center = Center;

            var newMinX = center.X - (center.X - min.X) * scale;
            var newMinY = center.Y - (center.Y - min.Y) * scale;
            var newMinZ = center.Z - (center.Z - min.Z) * scale;

            var newMaxX = center.X + (max.X - center.X) * scale;
            var newMaxY = center.Y + (max.Y - center.Y) * scale;
            var newMaxZ = center.Z + (max.Z - center.Z) * scale;

            Min = new XYZ(newMinX, newMinY, newMinZ);
            Max = new XYZ(newMaxX, newMaxY, newMaxZ);
        }

        public void Scale(XYZ scale)
        {
            // If any component is zero or negative, the whole call is ignored, not only that axis.
            if (!hasPoints || scale.X <= 0 || scale.Y <= 0 || scale.Z <= 0)
                return;

            var center = Center;

            var newMinX = center.X - (center.X - min.X) * scale.X;
            var newMinY = center.Y - (center.Y - min.Y) * scale.Y;
            var newMinZ = center.Z - (center.Z - min.Z) * scale.Z;

            var newMaxX = center.X + (max.X - center.X) * scale.X;
            var newMaxY = center.Y + (max.Y - center.Y) * scale.Y;
            var newMaxZ = center.Z + (max.Z - center.Z) * scale.Z;

            Min = new XYZ(newMinX, newMinY, newMinZ);
            Max = new XYZ(newMaxX, newMaxY, newMaxZ);
        }

        private static List<XYZ> GetBoxCorners(XYZ minVertex, XYZ maxVertex)
        {
            // Indices 0-3 form the bottom face at Min.Z, going (min,min), (max,min), (max,max),
            // (min,max) in X and Y; indices 4-7 repeat that order at Max.Z.
            return new List<XYZ>
                 {
                     new XYZ(minVertex.X, minVertex.Y, minVertex.Z), // Bottom-left-front
                     new XYZ(maxVertex.X, minVertex.Y, minVertex.Z), // Bottom-right-front
                     new XYZ(maxVertex.X, maxVertex.Y, minVertex.Z), // Bottom-right-back
                     new XYZ(minVertex.X, maxVertex.Y, minVertex.Z), // Bottom-left-back
                     new XYZ(minVertex.X, minVertex.Y, maxVertex.Z), // Top-left-front
                     new XYZ(maxVertex.X, minVertex.Y, maxVertex.Z), // Top-right-front
                     new XYZ(maxVertex.X, maxVertex.Y, maxVertex.Z), // Top-right-back
                     new XYZ(minVertex.X, maxVertex.Y, maxVertex.Z)  // Top-left-back
                 };
        }

        private static List<XYZ> OrderCorners(List<XYZ> corners)
        {
            return
                new List<XYZ>
                {
                corners[0],
                corners[1],
                corners[2],
                corners[3],
                corners[7],
                corners[6],
                corners[5],
                corners[4],

                corners[0],
                corners[3],
                corners[7],
                corners[6],
                corners[2],

                corners[1],
                corners[5],
                corners[4],
                corners[7],
                };
        }

        public static bool Overlaps(BoundingBox box1, BoundingBox box2)
        {
            if (!box1.IsValid || !box2.IsValid)
                return false;

            // The test uses closed intervals, so boxes that only touch at a face, edge or corner
            // count as overlapping. Example: X ranges 0..1 and 1..2 overlap.
            bool overlapsX = box1.Min.X <= box2.Max.X && box1.Max.X >= box2.Min.X;
            bool overlapsY = box1.Min.Y <= box2.Max.Y && box1.Max.Y >= box2.Min.Y;
            bool overlapsZ = box1.Min.Z <= box2.Max.Z && box1.Max.Z >= box2.Min.Z;

            return overlapsX && overlapsY && overlapsZ;
        }

        public bool Overlaps(BoundingBox other)
        {
            return Overlaps(this, other);
        }

        public bool SpheresOverlap(BoundingBox other)
        {
            if (!IsValid || !other.IsValid)
                return false;

            // Treats each box as the sphere around its Center with its half-diagonal Radius. Each
            // sphere contains its box, so this is true whenever Overlaps is, and sometimes when it
            // is not.
            double centerDistance = (Center - other.Center).Magnitude;
            double sumOfRadii = Radius + other.Radius;

            return centerDistance <= sumOfRadii;
        }

        public bool IsPointInside(XYZ point)
        {
            if (!IsValid)
                return false;

            // Bounds are inclusive, so a point on a face counts as inside.
            return point.X >= min.X && point.X <= max.X &&
                   point.Y >= min.Y && point.Y <= max.Y &&
                   point.Z >= min.Z && point.Z <= max.Z;
        }

        public bool IsPointInside(XYZ point, double epsilon)
        {
            if (!IsValid)
                return false;

            // Each face is pushed out by epsilon for this test only; the box itself is unchanged.
            return point.X >= min.X - epsilon && point.X <= max.X + epsilon &&
                   point.Y >= min.Y - epsilon && point.Y <= max.Y + epsilon &&
                   point.Z >= min.Z - epsilon && point.Z <= max.Z + epsilon;
        }

        public bool IsInside(BoundingBox bounds)
        {
            if (!IsValid)
                return false;

            // Tests whether the argument lies within this box; for axis-aligned boxes, holding
            // both of its corners is enough.
            return IsPointInside(bounds.Min) && IsPointInside(bounds.Max);
        }

        public bool AllPointsInside(IList<XYZ> points)
        {
            // An empty list returns true; on an empty box, any point makes it false.
            foreach (var point in points)
            {
                if (!IsPointInside(point))
                    return false;
            }

            return true;
        }

        public bool IsPointInsideSphere(XYZ point)
        {
            if (!IsValid)
                return false;

            // The sphere reaches past the box everywhere except at the corners, so some points
            // just outside a face also pass.
            var distanceToCenter = (point - Center).Magnitude;

            return distanceToCenter <= Radius;
        }

        public virtual List<List<XYZ>> GetPolygons()
        {
            if (!IsValid)
                return new List<List<XYZ>>();

            var point0 = new XYZ(Min.X, Min.Y, Min.Z);
            var point1 = new XYZ(Max.X, Min.Y, Min.Z);
            var point2 = new XYZ(Max.X, Max.Y, Min.Z);
            var point3 = new XYZ(Min.X, Max.Y, Min.Z);
            var point4 = new XYZ(Min.X, Min.Y, Max.Z);
            var point5 = new XYZ(Max.X, Min.Y, Max.Z);
            var point6 = new XYZ(Max.X, Max.Y, Max.Z);
            var point7 = new XYZ(Min.X, Max.Y, Max.Z);

            // Each entry is one quad of four corners; GetFaceCenterPoints, GetFaceForPoint and
            // TryHitBox all walk this list in this order.
            var faces = new List<List<XYZ>>
            {
                new List<XYZ> { point0, point1, point5, point4 },
                new List<XYZ> { point3, point7, point6, point2 },
                new List<XYZ> { point0, point1, point2, point3 },
                new List<XYZ> { point4, point5, point6, point7 },
                new List<XYZ> { point0, point4, point7, point3 },
                new List<XYZ> { point2, point6, point5, point1 }
            };

            return faces;
        }

        public XYZ[] GetFaceForPoint(XYZ point)
        {
            if (!IsValid)
                return Array.Empty<XYZ>();

            // A face matches when every one of its four vertices exactly equals the point on each
            // non-zero coordinate; a coordinate of exactly 0 in the point is not compared. The
            // first match is returned. Example: with corners (0,0,0) and (2,2,2), point (2,0,0)
            // returns the X-max face, while (0,0,0) matches every face and returns Y-min.
            foreach (var face in GetPolygons())
            {
                bool isInsideFace = true;
                foreach (var vertex in face)
                {
                    // Check if the face contains the point for every dimension
                    if (point.X != 0 && vertex.X != point.X)
                    {
                        isInsideFace = false;
                        break;
                    }
                    if (point.Y != 0 && vertex.Y != point.Y)
                    {
                        isInsideFace = false;
                        break;
                    }
                    if (point.Z != 0 && vertex.Z != point.Z)
                    {
                        isInsideFace = false;
                        break;
                    }
                }

                if (isInsideFace)
                {
                    return face.ToArray(); // Return the face this point belongs to
                }
            }

            return Array.Empty<XYZ>(); // Return an empty list if the point doesn't belong to any face
        }

        public XYZ[] GetFloorBoundary()
        {
            if (!IsValid)
                return Array.Empty<XYZ>();

            // The bottom face at Min.Z, in the same order as GetBoxCorners 0-3.
            var point0 = new XYZ(Min.X, Min.Y, Min.Z);
            var point1 = new XYZ(Max.X, Min.Y, Min.Z);
            var point2 = new XYZ(Max.X, Max.Y, Min.Z);
            var point3 = new XYZ(Min.X, Max.Y, Min.Z);

            return new XYZ[] { point0, point1, point2, point3 };
        }

        public bool TryHitBox(XYZ rayOrigin, XYZ rayDirection, out XYZ hitPoint)
        {
            if (!IsValid)
            {
                hitPoint = default;
                return false;
            }

            var closestHitLength = double.MaxValue;
            var foundHit = false;
            XYZ closestHitPoint = default;
            hitPoint = default;

            // Each polygon test overwrites hitPoint, so the nearest hit is kept separately and
            // copied back at the end.
            foreach (var polygon in GetPolygons())
            {
                if (ThreeD.RayIntersectsPolygon(rayOrigin, rayDirection, polygon, out hitPoint))
                {
                    foundHit = true;
                    if ((hitPoint - rayOrigin).Magnitude < closestHitLength)
                    {
                        closestHitLength = (hitPoint - rayOrigin).Magnitude;
                        closestHitPoint = hitPoint;
                    }
                }
            }

            if (foundHit)
            {
                hitPoint = closestHitPoint;
                return foundHit;
            }

            hitPoint = default;
            return false;
        }

        public bool TryHitBoxPlanes(XYZ rayOrigin, XYZ rayDirection, out XYZ hitPoint)
        {
            if (!IsValid)
            {
                hitPoint = default;
                return false;
            }

            var closestHitLength = double.MaxValue;
            var foundHit = false;
            XYZ closestHitPoint = default;
            var location = Center;

            // Casts against three planes through Center, with normals Z, then Y, then X, and keeps
            // the nearest hit. Hits are not checked against the box extent, and on equal distances
            // the earlier plane wins.
            var planeNormal = new XYZ(0, 0, 1);
            if (ThreeD.ProjectRayOntoPlane(rayOrigin, rayDirection, location, planeNormal, out XYZ normalHit))
            {
                foundHit = true;
                var distance = (normalHit - rayOrigin).Magnitude;
                if (distance < closestHitLength)
                {
                    closestHitLength = distance;
                    closestHitPoint = normalHit;
                }
            }


            planeNormal = new XYZ(0, 1, 0);
            if (ThreeD.ProjectRayOntoPlane(rayOrigin, rayDirection, location, planeNormal, out XYZ normalHit2))
            {
                foundHit = true;
                var distance = (normalHit2 - rayOrigin).Magnitude;
                if (distance < closestHitLength)
                {
                    closestHitLength = distance;
                    closestHitPoint = normalHit2;
                }
            }

            planeNormal = new XYZ(1, 0, 0);
            if (ThreeD.ProjectRayOntoPlane(rayOrigin, rayDirection, location, planeNormal, out XYZ normalHit3))
            {
                foundHit = true;
                var distance = (normalHit3 - rayOrigin).Magnitude;
                if (distance < closestHitLength)
                {
                    closestHitLength = distance;
                    closestHitPoint = normalHit3;
                }
            }

            if (foundHit)
            {
                hitPoint = closestHitPoint;
                return foundHit;
            }

            hitPoint = default;
            return false;
        }

        public void ResetZDimension()
        {
            // Clears IsValid and the Z range but keeps the X and Y corners and the point sum. The
            // next Add revalidates the box with its old X and Y extent and a Z range from the new
            // points only.
            hasPoints = false;
            min.Z = double.MaxValue;
            max.Z = double.MinValue;
        }

        public bool Equals(BoundingBox? other)
        {
            // Two empty boxes are never equal, not even when a box is compared with itself.
            if (other == null || !other.IsValid || !IsValid) return false;
            return other.Min == Min && other.Max == Max;
        }

        public virtual BoundingBox Clone()
        {
            // The copy is built from Min and Max only, so its Average is this box's Center, not
            // this box's Average.
            return new BoundingBox(this);
        }

        public virtual BoundingBox WithFaceCenters(XYZ[] centers)
        {
            // Ignores this box entirely. Passing the six GetFaceCenterPoints results rebuilds the
            // same extent, since each center lies on its face.
            return new BoundingBox(centers);
        }

        public void GrowByEpsilon(double epsilon)
        {
            if (!IsValid)
                return;
            // Example: X from 0 to 2 grown by 0.1 becomes -0.1 to 2.1, and Average is unchanged.
            Min = new XYZ(Min.X - epsilon, Min.Y - epsilon, Min.Z - epsilon);
            Max = new XYZ(Max.X + epsilon, Max.Y + epsilon, Max.Z + epsilon);
        }
    }
}
