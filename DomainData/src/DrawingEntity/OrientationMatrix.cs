using System;

namespace DomainData.DrawingEntity
{
    /// <summary>
    /// OrientationMatrix contains the I, J, K axes of a local frame expressed in real world coordinates X, Y, Z.
    /// 
    /// It converts vectors between the local frame and world space.
    /// 
    /// </summary>
    public struct OrientationMatrix
    {
        XYZ _I;
        /// <summary>
        /// The coordinates of X in world coordinates
        /// </summary>
        public XYZ I { readonly get => _I; set => _I = value; }
        XYZ _J;
        /// <summary>
        /// The coordinates of Y in world coordinates
        /// </summary>
        public XYZ J { readonly get => _J; set => _J = value; }
        XYZ _K;
        /// <summary>
        /// The coordinates of Z in world coordinates
        /// </summary>
        public XYZ K { readonly get => _K; set => _K = value; }


        double _orientation, _tilt, _roll;
        /// <summary>
        /// Each angle setter folds its value into [-2π, 2π] by whole turns and then rebuilds I, J
        /// and K, so setting any angle discards basis vectors assigned directly. For example, 7
        /// becomes 7 - 2π ≈ 0.717.
        /// </summary>
        public double Orientation { readonly get => _orientation; set { while (value < -2 * Math.PI) value += 2 * Math.PI; while (value > 2 * Math.PI) value -= 2 * Math.PI; _orientation = value; RegenMatrix(); } }
        public double Tilt { readonly get => _tilt; set { while (value < -2 * Math.PI) value += 2 * Math.PI; while (value > 2 * Math.PI) value -= 2 * Math.PI; _tilt = value; RegenMatrix(); } }
        public double Roll { readonly get => _roll; set { while (value < -2 * Math.PI) value += 2 * Math.PI; while (value > 2 * Math.PI) value -= 2 * Math.PI; _roll = value; RegenMatrix(); } }

        /// <summary>
        /// The angle is divided by π/180 to get degrees, so π/2 gives 90.
        /// </summary>
        public double TiltDegrees => Tilt / (Math.PI / 180);
        public double RollDegrees => Roll / (Math.PI / 180);
        public double OrientationDegrees => Orientation / (Math.PI / 180);


        /// <summary>
        /// Initializes a new instance of the <see cref="OrientationMatrix"/> struct.
        /// </summary>
        public OrientationMatrix()
        {
            _I = default;
            _J = default;
            _K = default;
            _orientation = 0;
            _tilt = 0;
            _roll = 0;
            // Setting the angle properties, not just the fields, is what runs RegenMatrix. Without
            // these calls I, J and K would stay zero vectors.
            Orientation = 0;
            Tilt = 0;
            Roll = 0;
        }

        /// <summary>
        /// Creates an OrientationMatrix from explicit I, J, K basis vectors and computes
        /// the Euler angles (Orientation/Tilt/Roll) from those basis vectors.
        /// Use this when you already know the interpolated I/J/K frame (e.g. LERP-ed
        /// path frames) but want accurate scalar angles for the transform column.
        /// </summary>
        public OrientationMatrix(XYZ i, XYZ j, XYZ k)
        {
            _orientation = 0;
            _tilt = 0;
            _roll = 0;
            I = i;
            J = j;
            K = k;
            // I, J and K are used exactly as given and the angles are derived from them
            // afterwards. The angle setters are not used here, since they would overwrite the
            // supplied basis.
            SetAnglesFromMatrix();
        }
        
        public OrientationMatrix(double orientationRadians, double tiltRadians, double rollRadians)
        {
            _I = default;
            _J = default;
            _K = default;
            _orientation = 0;
            _tilt = 0;
            _roll = 0;
            Orientation = orientationRadians;
            Tilt = tiltRadians;
            Roll = rollRadians;
        }

        /// Mathematical Convention: X = East, Y = North, Z = Up

        void RegenMatrix()
        {
            //so, let's look at everything when we're pointing true north     
            double c = Math.Cos(_orientation);
            double s = Math.Sin(_orientation);
            double tc = Math.Cos(_tilt);
            double ts = Math.Sin(_tilt);
            double rc = Math.Cos(_roll);
            double rs = Math.Sin(_roll);

            // At all angles zero, I = (1,0,0), J = (0,1,0) and K = (0,0,1). J stays at Z =
            // -sin(tilt), with no roll term, which SetAnglesFromMatrix relies on to read tilt
            // back.
            I = new XYZ(rc * c + rs * ts * s,
                -rc * s + rs * ts * c,
                rs * tc);

            J = new XYZ(tc * s,
                tc * c,
                -ts);

            K = new XYZ(-rs * c + rc * ts * s,
                rs * s + rc * ts * c,
                rc * tc);
        }

        /// <summary>
        /// The struct holds only value fields, so the memberwise copy is independent of the source.
        /// </summary>
        public OrientationMatrix DeepCopy()
            => (OrientationMatrix)MemberwiseClone();

        /// <summary>
        /// Equality compares the basis vectors only, never the stored angles. Two frames built
        /// different ways are equal when their I, J and K match exactly.
        /// </summary>
        public override bool Equals(object? obj)
        {
            if (!(obj is OrientationMatrix))
                return false;

            var om = (OrientationMatrix)obj;

            return om.I == I && om.J == J && om.K == K;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = 11;

                hash = hash * 27 + I.GetHashCode();
                hash = hash * 27 + J.GetHashCode();
                hash = hash * 27 + K.GetHashCode();

                return hash;
            }
        }

        public static bool operator ==(OrientationMatrix om1, OrientationMatrix om2)
            => om1.Equals(om2);

        public static bool operator !=(OrientationMatrix om1, OrientationMatrix om2)
            => !om1.Equals(om2);

        /// <summary>
        /// Derives Orientation, Tilt, and Roll from the current I/J/K basis vectors.
        /// Convention: X = East, Y = North, Z = Up (matches RegenMatrix).
        /// 
        /// Extraction strategy:
        ///   Tilt  (τ) = -asin(J.Z)
        ///   Orientation (α) = acos(J.Y / cos(τ)), taken as 2π - α when J.X is negative
        ///   Roll  (γ) = acos(K.Z / cos(τ)), negated when I.Z is negative
        /// 
        /// Gimbal lock (J nearly vertical):
        ///   Tilt is set to -π/2 when J.Z is near +1, else π/2, and Roll to 0.
        ///   Orientation (α) = acos(K.Y), taken as 2π - α when K.X is negative (K negated when J.Z is near +1).
        /// </summary>
        void SetAnglesFromMatrix()
        {
            // ── Gimbal-lock: J is purely vertical (tilt ≈ ±π/2) ──
            const double gimbalLockThreshold = 1.0 - 1e-6;
            const double pi2 = Math.PI / 2.0;
            const double twoPi = 2 * Math.PI;

            // When |J.Z| is within 1e-6 of 1, cos(tilt) is about zero and the usual divisions
            // below would blow up. Tilt is therefore forced to -π/2 when J.Z is near +1 and to
            // +π/2 when J.Z is near -1, and roll is forced to 0.
            if (J.Z < -gimbalLockThreshold || J.Z > gimbalLockThreshold)
            {
                bool jUp = J.Z > 0;
                _tilt = jUp ? -pi2 : pi2;
                _roll = 0;

                double kx = jUp ? -K.X : K.X;
                double ky = jUp ? -K.Y : K.Y;

                if (kx < -1e-7)
                    _orientation = twoPi - Math.Acos(Math.Round(ky, 10));
                else
                    _orientation = Math.Acos(Math.Round(ky, 10));
                return;
            }

            // ── Non-gimbal: standard extraction ──
            _tilt = -Math.Asin(J.Z);

            // cosTilt is never zero here because of the gimbal check above. Acos returns [0, π],
            // so the sign has to come from another component.
            double cosTilt = Math.Cos(Tilt);

            // Roll from K, sign from I
            double heading = Math.Acos(Math.Round(K.Z / cosTilt, 10));

            // The 1e-7 dead band keeps tiny negative noise from flipping the sign of the roll.
            if (I.Z < -1e-7)
            {
                _roll = -heading;
            }
            else
            {
                _roll = heading;
            }

            // Orientation from J
            double orientation = Math.Acos(Math.Round(J.Y / cosTilt, 10));

            if (J.X < -1e-7)
            {
                // Orientation ends up in [0, 2π), not the setter's [-2π, 2π]. For example, J.X < 0
                // with acos = π/2 gives 3π/2.
                _orientation = twoPi - orientation;
            }
            else
            {
                _orientation = orientation;
            }
            
        }

        /// <summary>
        /// The input is treated as a direction. It is scaled by I, J and K as columns and no origin
        /// is added.
        /// </summary>
        public static XYZ TransformLocalToWorld(XYZ point, OrientationMatrix matrix)
        {
            double x = point.X, y = point.Y, z = point.Z;
            XYZ m_I = matrix.I, m_J = matrix.J, m_K = matrix.K;

            double newx = (x * m_I.X) + (y * m_J.X) + (z * m_K.X);
            double newy = (x * m_I.Y) + (y * m_J.Y) + (z * m_K.Y);
            double newz = (x * m_I.Z) + (y * m_J.Z) + (z * m_K.Z);

            return new XYZ(newx, newy, newz);
        }

        public XYZ TransformLocalLocationToWorld(XYZ point, XYZ origin)
            => TransformLocalLocationToWorld(point, this, origin);

        public static XYZ TransformLocalLocationToWorld(XYZ point, OrientationMatrix matrix, XYZ origin)
            => TransformLocalToWorld(point, matrix) + origin;

        public XYZ TransformLocationToLocal(XYZ worldVector, XYZ basePoint)
            => TransformLocationToLocal(worldVector, basePoint, this);

        /// <summary>
        /// The frame's own transpose is not assumed. The full inverse is computed, so this works
        /// for non-orthonormal bases too, and it throws on a singular frame.
        /// </summary>
        public XYZ TransformDirectionToLocal(XYZ worldVector)
            => Inverse().Multiply(worldVector);

        public static XYZ TransformLocationToLocal(XYZ worldVector, XYZ basePoint, OrientationMatrix orientationMatrix) {
            XYZ worldvector = worldVector - basePoint;
            OrientationMatrix inv = orientationMatrix.Inverse();
            return inv.Multiply(worldvector);
        }

        public static XYZ TransformDiplacementToLocal(XYZ worldVector, OrientationMatrix orientationMatrix)
        {
            OrientationMatrix inv = orientationMatrix.Inverse();
            return inv.Multiply(worldVector);
        }

        public OrientationMatrix Inverse()
        {
            // Calculate determinant
            double det = I.X * (J.Y * K.Z - J.Z * K.Y) -
                         I.Y * (J.X * K.Z - J.Z * K.X) +
                         I.Z * (J.X * K.Y - J.Y * K.X);

            // This throws when |det| < 1e-6, for example for a default frame whose basis is all
            // zero vectors.
            if (Math.Abs(det) < 1e-6f)
            {
                throw new InvalidOperationException("Matrix is not invertible.");
            }

            double invDet = 1 / det;

            // Each row of the inverse is a cross product of two basis vectors divided by det, so
            // Multiply (which works row-wise) undoes TransformLocalToWorld.
            double newI_X = (J.Y * K.Z - K.Y * J.Z) * invDet;
            double newI_Y = (K.X * J.Z - J.X * K.Z) * invDet;
            double newI_Z = (J.X * K.Y - K.X * J.Y) * invDet;

            double newJ_X = (K.Y * I.Z - I.Y * K.Z) * invDet;
            double newJ_Y = (I.X * K.Z - K.X * I.Z) * invDet;
            double newJ_Z = (K.X * I.Y - I.X * K.Y) * invDet;

            double newK_X = (I.Y * J.Z - J.Y * I.Z) * invDet;
            double newK_Y = (J.X * I.Z - I.X * J.Z) * invDet;
            double newK_Z = (I.X * J.Y - J.X * I.Y) * invDet;

            // Return new inverted matrix
            return new OrientationMatrix(
                new XYZ(newI_X, newI_Y, newI_Z),
                new XYZ(newJ_X, newJ_Y, newJ_Z),
                new XYZ(newK_X, newK_Y, newK_Z));
        }

        /// <summary>
        /// This treats I, J and K as rows. For an orthonormal frame that is the transpose of
        /// TransformLocalToWorld.
        /// </summary>
        public XYZ Multiply(XYZ vector)
        {
            double newX = I.X * vector.X + I.Y * vector.Y + I.Z * vector.Z;
            double newY = J.X * vector.X + J.Y * vector.Y + J.Z * vector.Z;
            double newZ = K.X * vector.X + K.Y * vector.Y + K.Z * vector.Z;

            return new XYZ(newX, newY, newZ);
        }

        /// <summary>
        /// This is the row-major product A·B. The angles of the result are re-derived through the
        /// (i, j, k) constructor.
        /// </summary>
        public static OrientationMatrix Multiply(OrientationMatrix A, OrientationMatrix B)
        {
            XYZ i = new(               // first row * columns
                A.I.X * B.I.X + A.I.Y * B.J.X + A.I.Z * B.K.X,
                A.I.X * B.I.Y + A.I.Y * B.J.Y + A.I.Z * B.K.Y,
                A.I.X * B.I.Z + A.I.Y * B.J.Z + A.I.Z * B.K.Z);

            XYZ j = new(               // second row * columns
                A.J.X * B.I.X + A.J.Y * B.J.X + A.J.Z * B.K.X,
                A.J.X * B.I.Y + A.J.Y * B.J.Y + A.J.Z * B.K.Y,
                A.J.X * B.I.Z + A.J.Y * B.J.Z + A.J.Z * B.K.Z);

            XYZ k = new(               // third row * columns
                A.K.X * B.I.X + A.K.Y * B.J.X + A.K.Z * B.K.X,
                A.K.X * B.I.Y + A.K.Y * B.J.Y + A.K.Z * B.K.Y,
                A.K.X * B.I.Z + A.K.Y * B.J.Z + A.K.Z * B.K.Z);

            return new OrientationMatrix(i, j, k);
        }
    }
}
