using DomainData.DrawingEntity;
using DomainData.GeometryMath;

namespace DomainLogic.Services;

/// <summary>
/// Splits a room outline into rectangles, largest first. The outline is turned into the frame of
/// its minimum-area bounding rectangle, cut into a grid on its own vertex coordinates, and the
/// largest rectangle of grid cells inside the outline is taken again and again until the rest is
/// too small. TotalArea is the outline's area and CoveredArea the area of the rectangles found.
/// </summary>
internal class LargestRectangleFinder
{
    /// <summary>
    /// Stops when what is left is smaller than this fraction of the outline.
    /// </summary>
    private const double MinRemainingFraction = 0.01;
    private const int MaxRectangles = 32;

    public double TotalArea { get; private set; }
    public double CoveredArea { get; private set; }

    /// <summary>
    /// A rectangle in the outline's frame: MinX..MaxX by MinY..MaxY, turned into the world by
    /// the frame's axes.
    /// </summary>
    public class Rectangle
    {
        internal double MinX, MinY, MaxX, MaxY;
        internal XY AxisU, AxisV;

        public double Width => MaxX - MinX;
        public double Height => MaxY - MinY;
        public double Area => Width * Height;

        /// <summary>
        /// Corners counter-clockwise from the (MinX, MinY) corner: 0 is the corner the two sides
        /// along U (0 to 1) and along V (0 to 3) start from.
        /// </summary>
        public XY[] GetWorldCorners() =>
        [
            ToWorld(MinX, MinY),
            ToWorld(MaxX, MinY),
            ToWorld(MaxX, MaxY),
            ToWorld(MinX, MaxY),
        ];

        private XY ToWorld(double u, double v) =>
            new XY(u * AxisU.X + v * AxisV.X, u * AxisU.Y + v * AxisV.Y);
    }

    public List<Rectangle> FindLargestRectangles(List<XY> polygon)
    {
        var found = new List<Rectangle>();
        TotalArea = 0;
        CoveredArea = 0;
        // A closing vertex equal to the first one is dropped.
        var pts = polygon.ToList();
        if (pts.Count > 1 && pts[0] == pts[^1]) pts.RemoveAt(pts.Count - 1);
        if (pts.Count < 3) return found;

        var (axisU, axisV) = TwoD.MinimumAreaRectangle(pts.ToArray());
        var local = pts.Select(p => new XY(p.X * axisU.X + p.Y * axisU.Y, p.X * axisV.X + p.Y * axisV.Y)).ToArray();
        TotalArea = Math.Abs(SignedArea(local));
        if (TotalArea <= 0) return found;

        var xs = Distinct(local.Select(p => p.X));
        var ys = Distinct(local.Select(p => p.Y));
        int nx = xs.Length - 1, ny = ys.Length - 1;
        if (nx < 1 || ny < 1) return found;

        // free[i, j]: the cell between xs[i]..xs[i+1] and ys[j]..ys[j+1] lies inside and is not
        // covered yet.
        var free = new bool[nx, ny];
        double freeArea = 0;
        for (int i = 0; i < nx; i++)
        {
            for (int j = 0; j < ny; j++)
            {
                var centre = new XY((xs[i] + xs[i + 1]) / 2, (ys[j] + ys[j + 1]) / 2);
                free[i, j] = TwoD.IsPointInPolygon(local, centre);
                if (free[i, j]) freeArea += (xs[i + 1] - xs[i]) * (ys[j + 1] - ys[j]);
            }
        }

        while (found.Count < MaxRectangles && freeArea > TotalArea * MinRemainingFraction)
        {
            var best = FindLargest(free, xs, ys, out int bi0, out int bi1, out int bj0, out int bj1);
            if (best <= 0) break;
            for (int i = bi0; i <= bi1; i++)
                for (int j = bj0; j <= bj1; j++)
                    free[i, j] = false;
            freeArea -= best;
            CoveredArea += best;
            found.Add(new Rectangle
            {
                MinX = xs[bi0], MaxX = xs[bi1 + 1], MinY = ys[bj0], MaxY = ys[bj1 + 1],
                AxisU = axisU, AxisV = axisV,
            });
        }
        return found;
    }

    /// <summary>
    /// The largest area block of free cells, by trying every band of rows and the widest run of
    /// columns free over the whole band.
    /// </summary>
    private static double FindLargest(bool[,] free, double[] xs, double[] ys, out int i0, out int i1, out int j0, out int j1)
    {
        int nx = free.GetLength(0), ny = free.GetLength(1);
        double best = 0;
        i0 = i1 = j0 = j1 = -1;
        var column = new bool[nx];
        for (int top = 0; top < ny; top++)
        {
            for (int i = 0; i < nx; i++) column[i] = true;
            for (int bottom = top; bottom < ny; bottom++)
            {
                double height = ys[bottom + 1] - ys[top];
                int runStart = -1;
                for (int i = 0; i <= nx; i++)
                {
                    if (i < nx) column[i] &= free[i, bottom];
                    bool open = i < nx && column[i];
                    if (open && runStart < 0) runStart = i;
                    if (!open && runStart >= 0)
                    {
                        double area = (xs[i] - xs[runStart]) * height;
                        if (area > best)
                        {
                            best = area;
                            i0 = runStart; i1 = i - 1; j0 = top; j1 = bottom;
                        }
                        runStart = -1;
                    }
                }
            }
        }
        return best;
    }

    private static double[] Distinct(IEnumerable<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        var result = new List<double>();
        foreach (var v in sorted)
        {
            if (result.Count == 0 || v - result[^1] > 1e-6) result.Add(v);
        }
        return result.ToArray();
    }

    private static double SignedArea(XY[] pts)
    {
        double sum = 0;
        for (int i = 0; i < pts.Length; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Length];
            sum += a.X * b.Y - b.X * a.Y;
        }
        return sum / 2;
    }
}
