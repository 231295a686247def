/*
 * Finds candidate floor and ceiling elevations for a room from slab boxes lying within a fixed
 * vertical window around the room's bottom or top. SearchRegionFor merges all room boxes into one
 * query box with that window added in Z. The two finders each take one room box plus slabs, keep
 * slabs that overlap it in plan and within the window, and return elevations rounded to four
 * decimals so near-equal values compare equal.
 */
using Revit.Utilities.Visual.ViewComposition;

namespace UI.VisualLighting.Features.Project.Application;

internal static class RoomElevationCandidateFinder
{
    public const double SearchRangeFt = 5d;
    private const double CoplanarToleranceFt = 0.1;
    private const int ElevationPrecision = 4;

    public static BoxExtent? SearchRegionFor(IReadOnlyList<BoxExtent> roomBoxes)
    {
        // Returning null here keeps the MaxValue/MinValue seeds from ever being returned as a box.
        if (roomBoxes == null || roomBoxes.Count == 0)
            return null;

        double minX = double.MaxValue, minY = double.MaxValue, minZ = double.MaxValue;
        double maxX = double.MinValue, maxY = double.MinValue, maxZ = double.MinValue;
        foreach (var box in roomBoxes)
        {
            minX = Math.Min(minX, box.MinX); minY = Math.Min(minY, box.MinY);
            maxX = Math.Max(maxX, box.MaxX); maxY = Math.Max(maxY, box.MaxY);
            // Only Z is widened; for example, rooms spanning Z 0–10 and 12–20 give Z −5 to 25,
            // while X and Y stay the union of the footprints.
            minZ = Math.Min(minZ, box.MinZ - SearchRangeFt);
            maxZ = Math.Max(maxZ, box.MaxZ + SearchRangeFt);
        }
        return new BoxExtent(minX, minY, minZ, maxX, maxY, maxZ);
    }

    public static IReadOnlyList<double> FindFloorCandidates(
        IReadOnlyList<SlabExtent> slabs,
        in BoxExtent room)
    {
        double minZ = room.MinZ - SearchRangeFt;
        double maxZ = room.MinZ + SearchRangeFt;
        // A floor slab whose top is at most 0.1 ft above the room bottom counts as below; one
        // whose bottom is higher counts as above.
        double coplanarUpBolt = room.MinZ + CoplanarToleranceFt;

        double nearestBelow = double.MaxValue;
        double belowElevation = double.NaN;
        double nearestAbove = double.MaxValue;
        double aboveElevation = double.NaN;

        foreach (var slab in slabs)
        {
            if (!slab.IsFloor)
                continue;

            BoxExtent box = slab.Box;
            if (!box.OverlapsZ(minZ, maxZ) || !box.OverlapsXy(room))
                continue;

            // A slab straddling the threshold (top above it, bottom at or below it) matches
            // neither branch and is skipped.
            if (box.MaxZ <= coplanarUpBolt)
            {
                double below = Math.Abs(room.MinZ - box.MaxZ);
                if (below < nearestBelow)
                {
                    nearestBelow = below;
                    belowElevation = box.MaxZ;
                }
            }
            else if (box.MinZ > coplanarUpBolt)
            {
                double above = box.MinZ - room.MinZ;
                if (above < nearestAbove)
                {
                    nearestAbove = above;
                    aboveElevation = box.MinZ;
                }
            }
        }

        var candidates = new List<double>(capacity: 2);
        if (!double.IsNaN(belowElevation))
            candidates.Add(Math.Round(belowElevation, ElevationPrecision));
        if (!double.IsNaN(aboveElevation))
        {
            double rounded = Math.Round(aboveElevation, ElevationPrecision);
            // The above value is dropped if it rounds equal to the below one, so the list holds
            // zero to two distinct values with the below value first.
            if (candidates.Count == 0 || candidates[0] != rounded)
                candidates.Add(rounded);
        }
        return candidates;
    }

    public const int DefaultMaxCeilingResults = 2;

    /// <summary>
    /// Unlike the floor search, this does not filter on IsFloor.
    /// </summary>
    public static IReadOnlyList<double> FindCeilingCandidates(
        IReadOnlyList<SlabExtent> slabs,
        in BoxExtent room,
        int maxResults = DefaultMaxCeilingResults)
    {
        double searchFrom = room.MaxZ - SearchRangeFt;
        double searchTo = room.MaxZ + SearchRangeFt;

        var candidates = new List<(double elevation, double dist)>();

        foreach (var slab in slabs)
        {
            BoxExtent box = slab.Box;
            if (!box.OverlapsZ(searchFrom, searchTo) || !box.OverlapsXy(room))
                continue;

            double bottomZ = box.MinZ;
            // A slab wholly at or above the room top is measured from, and reported at, its
            // underside, and any other slab at its top face.
            double referenceZ = bottomZ >= room.MaxZ ? bottomZ : box.MaxZ;
            // For example, with a room top of 10, a slab spanning 10.5–11 gives 10.5 at distance
            // 0.5, and a slab spanning 9–10.2 gives 10.2 at distance 0.2, so 10.2 ranks first.
            double dist = Math.Abs(referenceZ - room.MaxZ);
            candidates.Add((referenceZ, dist));
        }

        // OrderBy is stable, so equal distances keep slab order.
        return candidates
            .OrderBy(c => c.dist)
            .Select(c => Math.Round(c.elevation, ElevationPrecision))
            .Distinct()
            .Take(maxResults)
            .ToList();
    }
}
