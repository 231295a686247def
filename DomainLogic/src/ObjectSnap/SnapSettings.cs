/*
 * Holds the snap switches and tolerances read by the entity snappers. Aperture scales with
 * WindowExtents, which makes every snap tolerance proportional to the visible extent. ObjectSnap
 * and SnapToIncrement are computed from the stored flags on each read.
 */
namespace DomainLogic.ObjectSnap
{
    public class SnapSettings
    {
        public double CoordinateSpacing { get; set; } = 1d;
        public bool Enabled { get; set; } = true;
        public bool PointPickAdjacentProduct { get; set; } = true;
        public bool EndPoint { get; set; } = true;
        public bool MidPoint { get; set; } = true;
        public bool Center { get; set; } = true;
        public bool Intersection { get; set; } = true;
        public bool OnEdge { get; set; } = true;
        public bool Perpendicular { get; set; } = true;
        public double SnapIncrement { get; set; } = -1d;
        public double AngleIncrement { get; set; } = -1d;

        public SnapSettings()
        {
        }

        /// <summary>
        /// Sets every snap switch to the given value; Enabled, WindowExtents, the increments,
        /// DontSnapToIncrement and ExactDistance keep their defaults.
        /// </summary>
        public SnapSettings(bool all)
        {
            CoordinateSpacing = 1d;
            Coordinate = all;
            PointPickSnapIntersection = all;
            PointPickAdjacentProduct = all;
            EndPoint = all;
            MidPoint = all;
            Center = all;
            SurfaceSnap = all;
            Intersection = all;
            Orthogonal = all;
            Perpendicular = all;
            Alignment = all;
            OnEdge = all;
        }

        public double WindowExtents { get; set; }

        /// <summary>
        /// Example: WindowExtents 200 gives Aperture 2; with the default WindowExtents of 0 the
        /// aperture is 0, so no "closer than Aperture" test can pass.
        /// </summary>
        public double Aperture => 0.01 * WindowExtents;

        public bool Coordinate { get; set; }

        /// <summary>
        /// Perpendicular and Intersection do not count here, while PointPickSnapIntersection does.
        /// </summary>
        public bool ObjectSnap => Enabled && (PointPickAdjacentProduct || Center || PointPickSnapIntersection || EndPoint || MidPoint || SurfaceSnap || OnEdge);

        public bool PointPickSnapIntersection { get; set; }
        public bool SurfaceSnap { get; set; }
        public bool Orthogonal { get; set; }
        public bool Alignment { get; set; }
        public bool DontSnapToIncrement { get; set; }
        public bool ExactDistance { get; set; }

        /// <summary>
        /// Both increments default to -1, so this is false until one of them is set above zero or
        /// ExactDistance is set, and DontSnapToIncrement overrides all of them.
        /// </summary>
        public bool SnapToIncrement => !DontSnapToIncrement && (ExactDistance || SnapIncrement > 0d || AngleIncrement > 0d);
    }
}
