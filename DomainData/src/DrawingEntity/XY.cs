/*
 * Mutable 2D vector of doubles with addition, subtraction, per-axis tolerant equality and custom
 * string formatting.
 */
using System.Buffers;
using System.Collections.Immutable;

namespace DomainData.DrawingEntity;

public struct XY {
    public const double EqualityTolerence = 0.00001;

    /// <summary>
    /// Standard spatial definition
    /// </summary>
    public XY(double x, double y) {
        X = x;
        Y = y;
    }

    /// <summary>
    /// The x value of the 2D vector
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// The y value of the 2D vector
    /// </summary>
    public double Y { get; set; }

    public override int GetHashCode() => (int)((X + Y) % int.MaxValue);

    public bool Equals(XY obj) => obj == this;

    public override bool Equals(object obj) => obj is XY vector && vector == this;

    /// <summary>
    /// Two vectors are equal when each axis differs by at most 0.00001, so equality is not
    /// transitive. (0,0) equals (0.000008,0), and that equals (0.000016,0), but (0,0) does not
    /// equal (0.000016,0).
    /// </summary>
    public static bool operator ==(XY v1, XY v2) =>
        Math.Abs(v1.X - v2.X) <= EqualityTolerence &&
        Math.Abs(v1.Y - v2.Y) <= EqualityTolerence;

    public static bool operator !=(XY v1, XY v2) => !(v1 == v2);

    public static XY operator +(XY v1, XY v2) => new XY(v1.X + v2.X, v1.Y + v2.Y);

    public static XY operator -(XY v1, XY v2) => new XY(v1.X - v2.X, v1.Y - v2.Y);

    /// <summary>
    /// A null or empty format gives "(x, y)" with N3 numbers. A leading 'x' or 'y' formats only
    /// that axis with the rest of the string, so "xF2" applies "F2" to X. Any other format is
    /// applied to both axes, so "F1" gives "(1.5, 2.0)".
    /// </summary>
    public string ToString(string? format, IFormatProvider? formatProvider) {
        if (format == null || format == "") {
            return $"({X:N3}, {Y:N3})";
        }

        char formatChar = format[0];
        string formatString = string.Empty;
        if (format.Length > 1)
            formatString = format.Substring(1);
        switch (formatChar) {
            case 'x':
                return X.ToString(formatString, formatProvider);
            case 'y':
                return Y.ToString(formatString, formatProvider);
            default:
                return $"({X.ToString(format, formatProvider)}, {Y.ToString(format, formatProvider)})";
        }
    }

    public override string ToString() => ToString(null, null);
}
