using DomainData.DrawingEntity;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// If we are in ceiling grid mode, the snap pipeline should return this data type.
    /// </summary>
    public class CeilingGridResult
    {
        public XYZ Origin { get; set; }
        public XYZ U { get; set; }
        public XYZ V { get; set; }

        /// <summary>
        /// Spacing is the length of U and V, so U and V carry both the grid step and its direction.
        /// </summary>
        public double USpacing => U.Magnitude;
        public double VSpacing => V.Magnitude;

        /// <summary>
        /// Normalize of a zero U or V has no defined direction, so a grid needs non-zero step
        /// vectors.
        /// </summary>
        public XYZ UDirection => XYZ.Normalize(U);
        public XYZ VDirection => XYZ.Normalize(V);
    }
}
