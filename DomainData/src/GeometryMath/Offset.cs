namespace DomainData.GeometryMath;
using Clipper2Lib;
using DomainData.DrawingEntity;

public static class Offset
{
    public static List<List<XY>> OffsetPolyline(XY[] polyline, double distance)
    {
        // Clipper offsets integer coordinates, so points are scaled up by this factor and divided
        // back out; precision is about 1/10000 of a drawing unit, e.g. 1.23456 becomes 12346.
        double detail = 10000;
        Path64 path = new Path64();
        path.AddRange(polyline.Select(p => new Point64(p.X * detail, p.Y * detail)));
        Paths64 strokePath = new Paths64();
        strokePath.Add(path);
        // EndType.Polygon treats the input as a closed ring, so the last point joins back to the
        // first; a positive distance grows the outline and a negative one shrinks it.
        var paths = Clipper.InflatePaths(strokePath, distance * detail, JoinType.Miter, EndType.Polygon);
        
        // One input ring can produce several output rings, or none when a negative distance
        // collapses the shape.
        List<List<XY>> result = new List<List<XY>>();
        foreach (var resultPath in paths)
        {
            var polygon = new List<XY>();
            foreach (var p1 in resultPath)
            {
                polygon.Add(new XY(p1.X / detail, p1.Y / detail));
            }
            result.Add(polygon);
        }

        return result;
    }

    /// <summary>
    /// Simplifies a 2D path by reducing the number of points in it.
    /// </summary>
    /// <param name="polyline">Points that define a polyline.</param>
    /// <param name="epsilon">Smaller values create a path that closely resembles the original. <br/>
    ///Larger values create a simpler path.</param>
    /// <param name="closedPath">True to ensure closed path orientation, negative areas defining openings. <br/>
    ///Note, multiple simplified paths may alter original orientation (e.g. forming holes) as this property is no longer important. <br/>
    ///False to preserve original orientation.</param>
    public static XY[] SimplifyLine(XY[] polyline, double epsilon, bool closedPath)
    {
        PathD path = new PathD();
        path.AddRange(polyline.Select(p => new PointD(p.X,p.Y)));
        
        return Clipper.SimplifyPath(path, epsilon, closedPath).Select(x=>new XY(x.x,x.y)).ToArray();
    }
    
}
