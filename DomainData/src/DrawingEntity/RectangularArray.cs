/*
 * Lays out a grid of calculation points over a flat polygon. CreateCalcGrid projects 3D vertices
 * into 2D, builds the array, and sets a transform from the polygon centre and plane axes. The
 * constructor splits the bounding rectangle into equal rows and columns and keeps the cell centres
 * that fall inside the polygon. Rows and Cols hold per-row heights and per-column widths, so
 * editing them and calling GetLocations regenerates an uneven grid.
 */
using DomainData.GeometryMath;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DomainData.DrawingEntity
{
    public class RectangularArray : PlanerPolygon
    {
        private XY[] _positions = null;

        public double[] Rows { get; set; } = [];
        public double[] Cols { get; set; } = [];

        public RectangularArray(XY[] vertices, int rows, int cols, Guid drawingId) : base(vertices, drawingId)
        {
            _positions = GenerateCalcPoints(this, rows, cols);
        }

        public XY[] Positions => _positions;

        public XY[] GetLocations()
        {
            this._positions = GenerateCalcPoints(this);
            return _positions;
        }
        #region Static Methods
        /// <summary>
        /// Walks from the centre of the first cell: x steps by each column width and y by each row
        /// height, with y reset for every column. Example: a 10 by 6 box with 2 columns and 3 rows
        /// gives x at 2.5 and 7.5 and y at 1, 3 and 5.
        /// </summary>
        private static XY[] GenerateCalcPoints(RectangularArray array)
        {
            // Get the total WxL of array
            double XMin = array.Vertices.Select(x => x.X).Min();
            double YMin = array.Vertices.Select(x => x.Y).Min();


            double XMax = array.Vertices.Select(x => x.X).Max();
            double YMax = array.Vertices.Select(x => x.Y).Max();

            // With at most one row and one column, the bounding-box centre is returned even if it
            // lies outside the polygon.
            if (array.Rows.Length <= 1 && array.Cols.Length <= 1)
            {
                return [new XY((XMin + XMax) / 2D, (YMin + YMax) / 2D)];
            }

            var pts = new List<XY>();

            double x = XMin + array.Cols[0] / 2;
            double y = YMin + array.Rows[0] / 2;

            for (int c = 0; c < array.Cols.Length; c++)
            {
                for (int r = 0; r < array.Rows.Length; r++)
                {
                    var pt = new XY(x, y);
                    if (TwoD.IsPointInPolygon(array.Vertices, pt))
                        pts.Add(pt);

                    y += array.Rows[r];
                }
                y = YMin + array.Rows[0] / 2;
                x += array.Cols[c];
            }

            return [.. pts];
        }

        private static XY[] GenerateCalcPoints(RectangularArray array, int rows, int cols)
        {
            // Get the total WxL of array
            double XMin = array.Vertices.Select(x => x.X).Min();
            double YMin = array.Vertices.Select(x => x.Y).Min();


            double XMax = array.Vertices.Select(x => x.X).Max();
            double YMax = array.Vertices.Select(x => x.Y).Max();

            // Overwrites Rows and Cols with equal sizes, discarding any custom spacing.
            var width = (XMax - XMin) / cols;
            var length = (YMax - YMin) / rows;

            array.Cols = [.. Enumerable.Repeat(width, cols)];
            array.Rows = [.. Enumerable.Repeat(length, rows)];

            return GenerateCalcPoints(array);
        }

        public static RectangularArray CreateCalcGrid(IList<XYZ> vertices, int rows, int cols, Guid drawingId)
        {
            if (vertices.Count < 3)
                throw new ArgumentOutOfRangeException(nameof(vertices));

            if (!ThreeD.ArePointsCoplanar(vertices))
                throw new ArgumentException("Verticies are not coplanar");


            // The temporary polygon is used only for its centre and normal.
            Polygon poly = new(vertices, Guid.Empty);

            XYZ v01 = XYZ.Normalize(vertices[1] - vertices[0]);
            // v01 runs along the first edge and v02 is the in-plane direction perpendicular to it;
            // together with the normal they form the orientation set on the transform.
            XYZ v02 = XYZ.Normalize(XYZ.CrossProduct(poly.Normal, v01));

            XY[] pts2D = TwoD.ProjectPolygonOntoPlane(vertices, poly.Center, poly.Normal).ToArray();

            var array = new RectangularArray(pts2D, rows, cols, drawingId);

            array.Transform = new Transform(poly.Center, new OrientationMatrix(v01, v02, poly.Normal));

            return array;
        }


        #endregion
    }
}
