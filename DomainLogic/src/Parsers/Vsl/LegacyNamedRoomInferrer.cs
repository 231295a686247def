using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using DomainData.GeometryMath;

namespace DomainLogic.Parsers.Vsl;

/// <summary>
/// Infers a single room from the loaded surfaces when no named room is defined.
/// The lowest upward-facing horizontal surface is taken as the floor, and the
/// room is accepted only if it encloses a luminaire or, failing that, a
/// calculation grid.
/// </summary>
internal static class LegacyNamedRoomInferrer
{
    /// <summary>
    /// Normal Z of at least 0.999 counts as horizontal, within about 2.6 degrees of vertical.
    /// </summary>
    private const double NormalZThreshold = 0.999;
    internal readonly record struct RoomMatch(bool Success, XYZ[] Perimeter, double Height);

    private static readonly RoomMatch NoMatch = new(false, Array.Empty<XYZ>(), 0);

    /// <summary>
    /// Returns NoMatch when there is no horizontal upward surface, the height is not positive, or
    /// nothing relevant lies inside.
    /// </summary>
    internal static RoomMatch TryInferRoom(
        IReadOnlyList<Mesh> solidSurfaces,
        IReadOnlyList<XYZ> luminaireLocations,
        IReadOnlyList<CalcGrid> calcGrids)
    {
        // Floor: lowest-elevation upward-facing horizontal plane.
        Mesh? floor = null;
        var floorZ = double.MaxValue;
        var ceilingZ = double.MinValue;

        foreach (var surface in solidSurfaces)
        {
            var verts = surface.GetEdgeVertices();
            if (verts.Length < 3)
                continue;

            // Every surface with three or more vertices counts toward the fallback ceiling, floors
            // and walls included.
            ceilingZ = Math.Max(ceilingZ, verts.Max(v => v.Z));

            var normal = ThreeD.ComputeNormal(surface);
            if (normal.Z < NormalZThreshold)
                continue; // not an upward-facing horizontal floor

            // The first vertex stands for the whole surface, which holds for a horizontal plane.
            var vertZ = verts[0].Z;
            if (vertZ < floorZ)
            {
                floorZ = vertZ;
                floor = surface;
            }
        }

        if (floor == null)
            return NoMatch;

        var floorVerts = floor.GetEdgeVertices();
        var footprintXY = ToXY(floorVerts);

        // Ceiling: highest downward-facing horizontal plane above the floor whose
        // footprint encloses the floor's footprint. Without one, the overall highest
        // vertex across the loaded surfaces is used.
        double? matchingCeilingZ = null;
        foreach (var candidate in solidSurfaces)
        {
            var normal = ThreeD.ComputeNormal(candidate);
            if (normal.Z > -NormalZThreshold)
                continue;

            var candidateVerts = candidate.GetEdgeVertices();
            if (candidateVerts.Length < 3)
                continue;

            var candidateZ = candidateVerts[0].Z;
            var elevation = candidateZ - floorZ;
            // Skips downward faces at or below the floor, such as the floor's own underside.
            if (elevation <= 1e-5)
                continue;

            if (!EnclosesFootprint(ToXY(candidateVerts), footprintXY))
                continue;

            if (!matchingCeilingZ.HasValue || candidateZ > matchingCeilingZ.Value)
                matchingCeilingZ = candidateZ;
        }

        // Example: floor at 0, no enclosing ceiling, highest vertex 3.2 gives a height of 3.2.
        var height = (matchingCeilingZ ?? ceilingZ) - floorZ;
        if (height <= 1e-5)
            return NoMatch;

        if (!EnclosesAnyLuminaire(footprintXY, floorZ, height, luminaireLocations)
            && !EnclosesAnyCalcGrid(footprintXY, floorZ, height, calcGrids))
        {
            return NoMatch;
        }

        // Perimeter at the floor elevation, closed by repeating the first vertex unless the floor
        // outline already ends on it; four corners give five points.
        var closed = floorVerts
            .Select(v => new XYZ(v.X, v.Y, floorZ))
            .ToList();
        if (closed[0] != closed[^1])
            closed.Add(closed[0]);

        return new RoomMatch(true, closed.ToArray(), height);
    }

    private static bool EnclosesAnyLuminaire(
        XY[] footprintXY,
        double floorZ,
        double height,
        IReadOnlyList<XYZ> luminaireLocations)
    {
        foreach (var luminaire in luminaireLocations)
        {
            // The 1e-5 tolerance keeps luminaires lying exactly on the floor or ceiling plane.
            if (luminaire.Z < floorZ - 1e-5)
                continue;
            if (luminaire.Z > floorZ + height + 1e-5)
                continue;
            if (TwoD.IsPointInOrOnPolygon(footprintXY, new XY(luminaire.X, luminaire.Y)))
                return true;
        }

        return false;
    }

    private static bool EnclosesAnyCalcGrid(
        XY[] footprintXY,
        double floorZ,
        double height,
        IReadOnlyList<CalcGrid> calcGrids)
    {
        foreach (var grid in calcGrids)
        {
            var gridVerts = grid.Get3DVerticies();
            if (gridVerts.Length < 3)
                continue;
            // Every grid vertex must stay inside the inferred height span and the
            // grid footprint must lie inside the floor.
            if (gridVerts.Any(v => v.Z < floorZ - 1e-5 || v.Z > floorZ + height + 1e-5))
                continue;
            // Only grid vertices are tested, so a concave floor could still leave grid edges
            // outside.
            if (!EnclosesFootprint(footprintXY, ToXY(gridVerts)))
                continue;
            return true;
        }

        return false;
    }

    private static XY[] ToXY(XYZ[] vertices)
    {
        var result = new XY[vertices.Length];
        for (var i = 0; i < vertices.Length; i++)
            result[i] = new XY(vertices[i].X, vertices[i].Y);
        return result;
    }

    /// <summary>True when every <paramref name="footprint"/> vertex sits inside or on
    /// the <paramref name="candidate"/> perimeter.</summary>
    private static bool EnclosesFootprint(XY[] candidate, XY[] footprint)
    {
        foreach (var vertex in footprint)
        {
            if (!TwoD.IsPointInOrOnPolygon(candidate, vertex))
                return false;
        }

        return true;
    }
}
