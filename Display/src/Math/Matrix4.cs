/*
 * Stores a 4x4 double matrix as four Vector4 rows and applies it to points in row-vector form. The
 * indexer addresses elements by row and column for Inverted. ExtractRotation and
 * CreateFromQuaternion convert between the upper 3x3 part and a Quaternion in the same row layout,
 * so the two round-trip. TransformPoint is what Plane.ToModel and Transform.Vector use to place
 * points.
 */
using Display.Math.Algebra;

namespace Display.Math
{
    /// <summary>
    /// A 4x4 matrix in row-vector form: a point p maps to p * M, and Row3 holds the translation.
    /// </summary>
    public struct Matrix4
    {
        /// <summary>
        /// Row0, Row1 and Row2 are where the unit X, Y and Z axes go, and the W column of all four
        /// rows gives the w that TransformPoint divides by.
        /// </summary>
        public Vector4 Row0;
        public Vector4 Row1;
        public Vector4 Row2;
        public Vector4 Row3;

        public Matrix4(Vector4 row0, Vector4 row1, Vector4 row2, Vector4 row3)
        {
            Row0 = row0;
            Row1 = row1;
            Row2 = row2;
            Row3 = row3;
        }

        /// <summary>
        /// Any row index other than 0, 1 or 2 selects Row3, and any column other than 0, 1 or 2
        /// selects W, so out-of-range indices never throw.
        /// </summary>
        internal double this[int row, int column]
        {
            get
            {
                Vector4 r = row == 0 ? Row0 : row == 1 ? Row1 : row == 2 ? Row2 : Row3;
                return column == 0 ? r.X : column == 1 ? r.Y : column == 2 ? r.Z : r.W;
            }
            set
            {
                // A ref local is needed because Vector4 is a struct: assigning into a copied row
                // would leave the matrix unchanged.
                ref Vector4 r = ref Row3;
                if (row == 0) r = ref Row0;
                else if (row == 1) r = ref Row1;
                else if (row == 2) r = ref Row2;
                if (column == 0) r.X = value;
                else if (column == 1) r.Y = value;
                else if (column == 2) r.Z = value;
                else r.W = value;
            }
        }

        /// <summary>
        /// The inverse by Gauss-Jordan elimination; a singular matrix throws InvalidOperationException.
        /// </summary>
        public Matrix4 Inverted()
        {
            // The augmented matrix [M | I], 4 rows by 8 columns; once the left half is reduced to
            // I, the right half holds the inverse.
            double[,] a = new double[4, 8];
            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                    a[i, j] = this[i, j];
                a[i, i + 4] = 1.0;
            }
            for (int col = 0; col < 4; col++)
            {
                // The row with the largest magnitude in this column is swapped up, which keeps the
                // division below from using a tiny pivot.
                int pivot = col;
                for (int r = col + 1; r < 4; r++)
                    if (System.Math.Abs(a[r, col]) > System.Math.Abs(a[pivot, col]))
                        pivot = r;
                // The test is against an absolute 1e-300, whatever the size of the matrix's other
                // entries.
                if (System.Math.Abs(a[pivot, col]) < 1e-300)
                    throw new System.InvalidOperationException("Matrix is singular.");
                for (int j = 0; j < 8; j++)
                    (a[col, j], a[pivot, j]) = (a[pivot, j], a[col, j]);
                double d = a[col, col];
                for (int j = 0; j < 8; j++)
                    a[col, j] /= d;
                // Every other row has the pivot column cleared, so after column 3 the left half is
                // the identity; for diag(2, 4, 1, 1), rows 0 and 1 are divided by 2 and 4, giving
                // diag(0.5, 0.25, 1, 1).
                for (int r = 0; r < 4; r++)
                {
                    if (r == col) continue;
                    double f = a[r, col];
                    for (int j = 0; j < 8; j++)
                        a[r, j] -= f * a[col, j];
                }
            }
            Matrix4 m = new Matrix4();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    m[i, j] = a[i, j + 4];
            return m;
        }

        /// <summary>
        /// The rotation held in the upper 3x3 part, with any scale taken out of each row.
        /// </summary>
        public Quaternion ExtractRotation()
        {
            // Normalising each row removes a per-axis scale, so a Plane matrix with scale (2, 3,
            // 1) gives the same rotation as one with unit scale.
            Vector3 r0 = new Vector3(Row0.X, Row0.Y, Row0.Z).Normalized;
            Vector3 r1 = new Vector3(Row1.X, Row1.Y, Row1.Z).Normalized;
            Vector3 r2 = new Vector3(Row2.X, Row2.Y, Row2.Z).Normalized;
            Quaternion q;
            double trace = r0.X + r1.Y + r2.Z;
            // A positive trace makes W the large component; otherwise the largest diagonal entry
            // picks X, Y or Z, which keeps s away from zero. For the identity, trace is 3, s =
            // sqrt(4) * 2 = 4 and q = (0, 0, 0, 1).
            if (trace > 0)
            {
                double s = System.Math.Sqrt(trace + 1.0) * 2.0;
                q = new Quaternion((r1.Z - r2.Y) / s, (r2.X - r0.Z) / s, (r0.Y - r1.X) / s, 0.25 * s);
            }
            else if (r0.X > r1.Y && r0.X > r2.Z)
            {
                double s = System.Math.Sqrt(1.0 + r0.X - r1.Y - r2.Z) * 2.0;
                q = new Quaternion(0.25 * s, (r1.X + r0.Y) / s, (r2.X + r0.Z) / s, (r1.Z - r2.Y) / s);
            }
            else if (r1.Y > r2.Z)
            {
                double s = System.Math.Sqrt(1.0 + r1.Y - r0.X - r2.Z) * 2.0;
                q = new Quaternion((r1.X + r0.Y) / s, 0.25 * s, (r2.Y + r1.Z) / s, (r2.X - r0.Z) / s);
            }
            else
            {
                double s = System.Math.Sqrt(1.0 + r2.Z - r0.X - r1.Y) * 2.0;
                q = new Quaternion((r2.X + r0.Z) / s, (r2.Y + r1.Z) / s, 0.25 * s, (r0.Y - r1.X) / s);
            }
            return q.Normalized;
        }

        /// <summary>
        /// A pure rotation matrix; CreateFromQuaternion(m.ExtractRotation()) gives back the rotation of m.
        /// </summary>
        public static Matrix4 CreateFromQuaternion(Quaternion q)
        {
            // Normalising first means a non-unit quaternion still gives a pure rotation, and a
            // zero one gives the identity.
            q = q.Normalized;
            double xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
            double xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
            double wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;
            // The rows are the transpose of the column-vector rotation matrix, matching p * M and
            // the formulas ExtractRotation inverts, such as r0.Y - r1.X = 4wz.
            return new Matrix4(
                new Vector4(1 - 2 * (yy + zz), 2 * (xy + wz), 2 * (xz - wy), 0),
                new Vector4(2 * (xy - wz), 1 - 2 * (xx + zz), 2 * (yz + wx), 0),
                new Vector4(2 * (xz + wy), 2 * (yz - wx), 1 - 2 * (xx + yy), 0),
                new Vector4(0, 0, 0, 1));
        }

        /// <summary>p * M for a point (w = 1), divided through by the resulting w.</summary>
        internal Vector3 TransformPoint(Vector3 p)
        {
            double x = p.X * Row0.X + p.Y * Row1.X + p.Z * Row2.X + Row3.X;
            double y = p.X * Row0.Y + p.Y * Row1.Y + p.Z * Row2.Y + Row3.Y;
            double z = p.X * Row0.Z + p.Y * Row1.Z + p.Z * Row2.Z + Row3.Z;
            double w = p.X * Row0.W + p.Y * Row1.W + p.Z * Row2.W + Row3.W;
            // w is 1 for any matrix whose W column is (0, 0, 0, 1), so no division happens then; w
            // = 0 is returned undivided rather than divided by zero.
            return w != 0.0 && w != 1.0 ? new Vector3(x / w, y / w, z / w) : new Vector3(x, y, z);
        }
    }
}
