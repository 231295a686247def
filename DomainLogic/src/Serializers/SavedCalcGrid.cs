/*
 * Copies a CalcGrid's id, vertices, base point, rotation axes, spacings, text size and display
 * precision into public fields, which the parameterless constructor leaves at their defaults.
 */
using DomainData.DrawingEntity;

namespace DomainLogic.Serializers
{
    public class SavedCalcGrid
    {
        public Guid Id;
        /// <summary>
        /// Starts empty so an instance built without a grid has no null vertex array.
        /// </summary>
        public XY[] Verts = [];
        public XYZ Basepoint;
        public XYZ OrientationI;
        public XYZ OrientationJ;
        public XYZ OrientationK;
        public double ColSpacing;
        public double RowSpacing;
        public double TextSize;
        public int DispPrecision;

        public SavedCalcGrid()
        {
 
        }

        public SavedCalcGrid(CalcGrid grid)
        {
            Id = grid.Id;
            Verts = grid.Vertices;
            Basepoint = grid.Basepoint;
            // Only the rotation's three axis vectors are kept, not the whole transform.
            OrientationI = grid.Transform.Rotation.I;
            OrientationJ = grid.Transform.Rotation.J;
            OrientationK = grid.Transform.Rotation.K;
            ColSpacing = grid.ColumnSpacing;
            RowSpacing = grid.RowSpacing;
            TextSize = grid.TextSize;
            DispPrecision = grid.DisplayPrecision;
        }
    }
}
