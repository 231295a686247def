using DomainData.DrawingEntity;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// For each direction we find from a source location and a selection of possible lines
    /// to run back along, we use this to store the match (point and line direction)
    /// Candidates that align with multiple directions will typically snap to the one closest to
    /// the mouse pointer or mesh intersection point (wherever we are starting from).
    /// </summary>
    public class DirectionMatch
    {
        public int PointId { get; set; }
        /// <summary>
        /// Defaults to +Z rather than zero so an unset match still has a usable unit direction.
        /// </summary>
        public XYZ Direction { get; set; } = new XYZ(0, 0, 1); //set as default for later comparisons i.e. "if direction != new XYZ()"	
        /// <summary>
        /// Starts at infinity so the first real distance compared against it always wins.
        /// </summary>
        public double Distance { get; set; } = double.PositiveInfinity; //same logic as direction.
        /// <summary>
        /// A perpendicular match is never replaced by a closer parallel line in TestLine.
        /// </summary>
        public bool IsPerpendicular { get; set; }
    }
}
