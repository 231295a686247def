using System.Collections.Generic;
using System.Linq;
using Display.Math;

namespace Display.Entities.Data
{
    /// <summary>
    /// Turns values at the points of a regular grid lying on a plane into a data texture (one
    /// texel per grid point) and the texture coordinates that lay it over any vertices on that plane.
    /// </summary>
    public static class DataGrid
    {
        public static PixelData Generate_PixelData(Plane plane, IList<Vector3> gridPoints, IList<float> values)
        {
            GridAxes(plane, gridPoints, out double[] us, out double[] vs);
            float[] texels = new float[us.Length * vs.Length];
            for (int i = 0; i < gridPoints.Count && i < values.Count; i++)
            {
                ToPlane(plane, gridPoints[i], out double u, out double v);
                int column = Nearest(us, u);
                int row = Nearest(vs, v);
                texels[row * us.Length + column] = values[i];
            }
            return new PixelData("DataGrid", us.Length, vs.Length, texels);
        }

        /// <summary>
        /// Coordinates from 0 to 1 across the grid, with the first and last grid points at the
        /// centres of the edge texels.
        /// </summary>
        public static Vector2[] Generate_TextureCoords(Plane plane, IList<Vector3> gridPoints, IList<float> values, IEnumerable<Vector3> vertices)
        {
            GridAxes(plane, gridPoints, out double[] us, out double[] vs);
            double uMin = us[0], uSpan = us[us.Length - 1] - uMin;
            double vMin = vs[0], vSpan = vs[vs.Length - 1] - vMin;
            return vertices.Select(p =>
            {
                ToPlane(plane, p, out double u, out double v);
                double s = uSpan > 0 ? (u - uMin) / uSpan : 0.0;
                double t = vSpan > 0 ? (v - vMin) / vSpan : 0.0;
                return new Vector2((s * (us.Length - 1) + 0.5) / us.Length, (t * (vs.Length - 1) + 0.5) / vs.Length);
            }).ToArray();
        }

        private static void ToPlane(Plane plane, Vector3 p, out double u, out double v)
        {
            Vector3 d = p - plane.Origin;
            u = Vector3.Dot(d, plane.DirX);
            v = Vector3.Dot(d, plane.DirY);
        }

        /// <summary>The distinct grid positions along each plane axis, sorted (equal within 1e-6).</summary>
        private static void GridAxes(Plane plane, IList<Vector3> gridPoints, out double[] us, out double[] vs)
        {
            var uList = new List<double>();
            var vList = new List<double>();
            foreach (Vector3 p in gridPoints)
            {
                ToPlane(plane, p, out double u, out double v);
                uList.Add(u);
                vList.Add(v);
            }
            us = Distinct(uList);
            vs = Distinct(vList);
        }

        private static double[] Distinct(List<double> values)
        {
            values.Sort();
            var result = new List<double>();
            foreach (double value in values)
                if (result.Count == 0 || value - result[result.Count - 1] > 1e-6)
                    result.Add(value);
            return result.ToArray();
        }

        private static int Nearest(double[] axis, double value)
        {
            int best = 0;
            for (int i = 1; i < axis.Length; i++)
                if (System.Math.Abs(axis[i] - value) < System.Math.Abs(axis[best] - value))
                    best = i;
            return best;
        }
    }
}
