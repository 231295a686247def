/*
 * Decides whether a horizontal calculation grid lies between a floor and a ceiling taken from a
 * set of meshes, and reports their heights. The grid must face upward within NormalZThreshold, and
 * a mesh counts only if it faces straight up or straight down within the same threshold and its XY
 * outline contains every grid vertex. Among those meshes, the highest floor at or below the grid
 * and the lowest ceiling at or above it are kept. A match needs both; otherwise NoMatch is
 * returned.
 */
using DomainData.DrawingEntity;
using DomainData.GeometryMath;

namespace DomainLogic.Parsers.Vsl;

internal static class LegacyRegionInferrer
{
  /// <summary>
  /// Shared failure result; its zero heights carry no meaning and callers should check Success
  /// first.
  /// </summary>
  private static readonly RegionMatch NoMatch = new(
    Success: false,
    FloorZ: 0d,
    CeilingZ: 0d);

  /// <summary>
  /// A normal Z of at least 0.999 is within about 2.6 degrees of vertical. It is used both for the
  /// grid and, with its sign flipped, for ceilings.
  /// </summary>
  private const double NormalZThreshold = 0.999;

  internal readonly record struct RegionMatch(bool Success, double FloorZ, double CeilingZ);

  internal static RegionMatch TryFindEnclosingFloorAndCeiling(
    CalcGrid grid,
    IReadOnlyList<Mesh> surfaces)
  {
    if (grid.Normal.Z < NormalZThreshold)
      return NoMatch;

    // Fewer than three vertices cannot form a footprint, so such a grid is rejected.
    XYZ[] gridVertices = grid.Get3DVerticies(false);
    if (gridVertices.Length < 3)
      return NoMatch;

    // The grid height is read from the first vertex only, since the grid is already known to be
    // near-horizontal.
    double gridZ = gridVertices[0].Z;
    XY[] gridFootprint = ToXY(gridVertices);

    double? floorZ = null;
    double? ceilingZ = null;

    foreach (Mesh surface in surfaces)
    {
      XYZ surfaceNormal = ThreeD.ComputeNormal(surface);
      bool isFloorCandidate = surfaceNormal.Z >= NormalZThreshold;
      bool isCeilingCandidate = surfaceNormal.Z <= -NormalZThreshold;

      if (!isFloorCandidate && !isCeilingCandidate)
        continue;

      XYZ[] vertices = surface.GetEdgeVertices();
      if (vertices.Length < 3)
        continue;

      XY[] vertices2D = ToXY(vertices);
      if (!EnclosesFootprint(vertices2D, gridFootprint))
        continue;

      // The surface height also comes from the first vertex, which is accurate only because the
      // normal test leaves just near-flat surfaces.
      double surfaceZ = vertices[0].Z;

      // The 1e-5 tolerance lets a floor exactly level with the grid still count. For example, with
      // the grid at 0.76 and enclosing floors at 0 and 0.5, the result is 0.5. A floor candidate
      // above the grid fails this test and is dropped, because the else branch also requires a
      // downward normal.
      if (isFloorCandidate && surfaceZ <= gridZ + 1e-5)
      {
        if (floorZ is null || surfaceZ > floorZ.Value)
          floorZ = surfaceZ;
      }
      else if (isCeilingCandidate && surfaceZ >= gridZ - 1e-5)
      {
        // Keeps the lowest ceiling at or above the grid, so with ceilings at 3.0 and 2.7 the
        // result is 2.7.
        if (ceilingZ is null || surfaceZ < ceilingZ.Value)
          ceilingZ = surfaceZ;
      }
    }

    if (floorZ is null || ceilingZ is null)
      return NoMatch;

    return new RegionMatch(Success: true, FloorZ: floorZ.Value, CeilingZ: ceilingZ.Value);
  }

  private static XY[] ToXY(XYZ[] vertices)
  {
    XY[] result = new XY[vertices.Length];
    for (int i = 0; i < vertices.Length; i++)
    {
      result[i] = new XY(vertices[i].X, vertices[i].Y);
    }

    return result;
  }

  /// <summary>
  /// Only the footprint's vertices are tested, not its edges, with zero tolerance, and the test
  /// stops at the first vertex outside. An empty footprint would count as enclosed.
  /// </summary>
  private static bool EnclosesFootprint(XY[] candidate, XY[] footprint)
  {
    foreach (XY point in footprint)
    {
      if (!TwoD.IsPointInOrOnPolygon(candidate, point, tolerance: 0d))
        return false;
    }

    return true;
  }
}
