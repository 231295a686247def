using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap.OnEntity;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// Stores information about a point, and how that point was derived. This can
    /// include information such as "on a line" (point exists on a line) and "perpendicular"
    /// (point outside of line, but in perpendicular projection) which can trigger subsequent
    /// functions elsewhere.
    /// </summary>
    public class PickPointData
    {
        private XYZ point;
        private readonly List<Guid> pickEntityIDs;

        /// <summary>
        /// A bare point is treated as an absolute pick with no entities, directions or alignments.
        /// </summary>
        public PickPointData(XYZ point) : this(point, PickPointType.ABS, new List<Guid>(), new List<XYZ>(), new List<AlignmentPoint>())
        {
        }

        public PickPointData(XYZ point, PickPointType pointType, List<Guid> pickEntityDatas) : this(point, pointType, pickEntityDatas, new List<XYZ>(), new List<AlignmentPoint>())
        {
        }

        /// <summary>
        /// A single aligned point defaults the type to ON_LINE.
        /// </summary>
        public PickPointData(XYZ point, XYZ alignedPoint) : this(point, PickPointType.ON_LINE, new List<Guid>(), new List<XYZ>(), new List<AlignmentPoint> { new AlignmentPoint(alignedPoint) })
        {
        }

        public PickPointData(XYZ point, XYZ alignedPoint, PickPointType pointType) : this(point, pointType, new List<Guid>(), new List<XYZ>(), new List<AlignmentPoint> { new AlignmentPoint(alignedPoint) })
        {
        }

        public PickPointData(XYZ point, AlignmentPoint alignedPoint, PickPointType pointType) : this(point, pointType, new List<Guid>(), new List<XYZ>(), new List<AlignmentPoint> { alignedPoint })
        {
        }

        public PickPointData(XYZ point, List<AlignmentPoint> alignedPoints) : this(point, PickPointType.ON_LINE, new List<Guid>(), new List<XYZ>(), alignedPoints)
        {
        }

        public PickPointData(XYZ point, List<AlignmentPoint> alignedPoints, PickPointType pointType) : this(point, pointType, new List<Guid>(), new List<XYZ>(), alignedPoints)
        {
        }

        public List<AlignmentPoint> AlignedPoints { get; set; } = new();

        /// <summary>
        /// ON_LINE and PERPENDICULAR need at least one aligned point; without one the type falls
        /// back to ABS and AlignedPoints stays empty.
        /// </summary>
        public PickPointData(XYZ point, PickPointType pointType, List<Guid> pickEntityIDs, List<XYZ> directions, List<AlignmentPoint> alignedPoints)
        {
            this.point = point;
            PointType = pointType;
            // The caller's list is kept as is, not copied, so later changes to it show through
            // PickEntityIDs.
            this.pickEntityIDs = pickEntityIDs;
            Directions = directions;
            if (pointType == PickPointType.ON_LINE || pointType == PickPointType.PERPENDICULAR)
            {
                if (alignedPoints != null && alignedPoints.Count > 0)
                {
                    AlignedPoints = alignedPoints;
                }
                else
                {
                    PointType = PickPointType.ABS;
                }
            }
        }

        /// <summary>
        /// Sets this point's coordinates from the source point.
        /// </summary>
        public XYZ PointDisp
        {
            get => point;
            // Writes into the existing point rather than replacing it, so anything sharing this
            // XYZ instance sees the new coordinates.
            set
            {
                point.X = value.X;
                point.Y = value.Y;
                point.Z = value.Z;
            }
        }

        /// <summary>
        /// ID(s) of entities used to derive this point.
        /// </summary>
        public List<Guid> PickEntityIDs => pickEntityIDs;

        /// <summary>
        /// The point's 3d location in drawing space.
        /// </summary>
        public XYZ Point { get => point; set => point = value; }

        /// <summary>
        /// What type of picking was involved in deciding this point?
        /// </summary>
        public PickPointType PointType { get; set; }

        /// <summary>
        /// Directions is not defaulted, so it stays null when set to null through the property.
        /// </summary>
        public List<XYZ> Directions { get; set; }
        /// <summary>
        /// Lower is better; SnapHelper keeps the entity snap with the smallest value and stops
        /// early below half the aperture.
        /// </summary>
        public double MatchDistance { get; set; }

        /// <summary>
        /// The surface normal at the snapped point. Only set for surface-snapped points
        /// on meshes. Null for all other snap types (grid, entity snap, etc.).
        /// </summary>
        public XYZ? SurfaceNormal { get; set; }

        /// <summary>
        /// AnalysisGrid ID of the mesh surface that the snap was applied to (PickPointType.ON_SURFACE).
        /// Null when the snap was not on a mesh surface.
        /// </summary>
        public Guid? SurfaceEntityId { get; set; }
    }
}
