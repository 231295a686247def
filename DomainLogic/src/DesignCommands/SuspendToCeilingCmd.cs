/*
 * Moves selected product inserts and eligible arrangements up or down so each luminaire ends up
 * the suspension length below a ceiling surface found on a vertical line through its basepoint.
 * EntitiesSelected filters out room-based arrangements and counts them for status text. Start or
 * StepComplete then call Execute, which gathers ceiling category ids and drawing meshes, adjusts
 * products in parallel and arrangements one by one, and commits everything as one EntityChange.
 * Both paths use TryResolveTargetZ, which intersects the line with mesh triangles, collects
 * SurfaceCrossing hits, merges duplicates and paired seams, and picks the nearest downward-facing
 * surface.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DomainLogic.DesignCommands;

internal class SuspendToCeilingCmd : BaseDesignCmd
{
    /// <summary>
    /// Largest spread, in drawing units, allowed between the target Z values of one arrangement's
    /// instances; e.g. targets 2.500 and 2.508 pass, while 2.500 and 2.520 make the arrangement
    /// skip.
    /// </summary>
    private const double ArrangementElevationTolerance = 0.01;
    /// <summary>
    /// A triangle counts as horizontal enough when the Z component of its unit normal is at least
    /// 0.5 in size, a tilt of at most 60 degrees from level (cos 60° = 0.5), so steeper faces such
    /// as walls are ignored.
    /// </summary>
    private const double HorizontalNormalThreshold = 0.5;
    /// <summary>
    /// Distance within which a downward-facing crossing and the next upward-facing one are taken as
    /// the two sides of one thin surface or seam and skipped together in FindExteriorCeiling.
    /// </summary>
    private const double SeamMergeTolerance = 0.01;
    /// <summary>
    /// Set by EntitiesSelected and read by BuildEmptySelectionStatus, so the empty-selection
    /// message reflects the last selection pass.
    /// </summary>
    private int unsupportedRoomArrangementCount;

    public SuspendToCeilingCmd(IProjectData project, Guid drawingId) : base(project, drawingId)
    {
        Name = "suspendtoceiling";
        DisplayName = "Suspend To Ceiling";
        Description = "Adjust selected luminaires to the nearest ceiling surface";
        Summary = "Suspend To Ceiling adjusts selected product locations and eligible arrangements so luminaire centers align to the nearest ceiling surface at each X/Y location, offset below the ceiling by the suspension length. Only non-room-based arrangements are supported.";
        InputMode = InputMode.Selection;
        HotKeys = [new HotKey { CommandName = Name, Key = "s", CtrlPressed = true, ShiftPressed = true }];
        CanRightClickRepeat = true;
        SelectableTypes = [typeof(ProductInsert), typeof(Arrangement)];
        DisallowPlaceholders = true;
        DefaultProperties = new SuspendToCeilingProps(DisplayName);
    }

    /// <summary>
    /// Falls back to 0 when the properties are not SuspendToCeilingProps, which puts luminaires
    /// exactly at the ceiling surface.
    /// </summary>
    private double SuspensionLength => (DefaultProperties as SuspendToCeilingProps)?.SuspensionLength ?? 0;

    public override List<Guid> EntitiesSelected(IList<IDrawingEntity> selected)
    {
        // Reset on every selection so counts from an earlier pass do not carry into status
        // messages.
        unsupportedRoomArrangementCount = 0;
        if (selected == null)
            return base.EntitiesSelected(selected);

        var eligible=new List<IDrawingEntity>();
        foreach(var entity in selected)
        {
            // Arrangements tied to a room (RoomId set) are withheld from the base selection, so
            // they do not reach Execute through SelectedEntities.
            if (entity is Arrangement arrangement &&
                   arrangement.Settings.RoomId.HasValue)
            {
                unsupportedRoomArrangementCount++;
            }
            else
            {
                eligible.Add(entity);
            }
        }
        var result = base.EntitiesSelected(eligible);
        // Read after the base call, since SelectedEntities then holds what the base accepted from
        // the eligible list.
        var count= SelectedEntities?.Count ?? 0;
        // Status is raised only when something was dropped; e.g. three accepted and two room
        // arrangements give "Suspend To Ceiling: (3) Selected. 2 room based arrangement(s)
        // skipped".
        if (unsupportedRoomArrangementCount > 0 || DisallowedTypesSelected)
        {
            var message =
                new List<string>
                {
                    $"{DisplayName}: ({count}) Selected."
                };
            if (unsupportedRoomArrangementCount > 0)
                message.Add($"{unsupportedRoomArrangementCount} room based arrangement(s) skipped");
            if (DisallowedTypesSelected)
                message.Add($"unsupported entities skipped");
            OnStatusChanged(new DesignerCommandStatus(string.Join(" ", message)));
        }
        return result;
    }

    public override void Start()
    {
        // With a preselection the command runs at once; otherwise it only prompts, and
        // StepComplete runs Execute after the user selects.
        if (SelectedEntities != null && SelectedEntities.Any())
            Execute();
        else OnStatusChanged(new DesignerCommandStatus("Select product locations or non-room-based arrangements to suspend"));
    }

    public override bool StepComplete()
    {
        Execute();
        return true;
    }

    private void Execute()
    {
        var entities = SelectedEntities ?? [];
        if (!entities.Any())
        {
            OnEnded(new DesignerCommandResult
            {
                Success = false,
                Status = BuildEmptySelectionStatus()
            });
            return;
        }

        // Ids of every Category whose NamedCategory is Ceilings; meshes carrying one of these
        // RevitCategoryId values are always kept as candidates and win ties against other meshes
        // at equal height.
        var ceilingCategoryIds = project.GetEntityType<Category>()
            .Where(x => x.NamedCategory == Category.KnownCategory.Ceilings)
            .Select(x => x.Id)
            .ToHashSet();

        var allMeshes = project.GetDrawingEntityType<Mesh>(drawingId).ToArray();
        // The filtered list only decides whether to go on; the per-location searches below still
        // use allMeshes, so a horizontal-enough face of any mesh can yield a crossing.
        var ceilingMeshes = FilterCeilingMeshes(allMeshes, ceilingCategoryIds).ToArray();
        if (ceilingMeshes.Length == 0)
        {
            OnEnded(new DesignerCommandResult
            {
                Success = false,
                Status = "No ceiling surfaces found in drawing"
            });
            return;
        }

        var change = new EntityChange("Suspend To Ceiling");
        var adjustedProducts = 0;
        var adjustedArrangements = 0;
        var productsWithNoCeiling = 0;
        var skippedReasons = new List<string>();
        // Products are resolved in parallel, so the counters use Interlocked and TrackChanged is
        // serialized under a lock on change.
        Parallel.ForEach(entities.OfType<ProductInsert>(), product =>
        {
            if (!TryResolveTargetZ(product.Basepoint, product.Basepoint.Z, allMeshes, ceilingCategoryIds, out var targetZ))
            {
                Interlocked.Increment(ref productsWithNoCeiling);
                return;
            }

            // Products already within 1e-5 of their target are neither moved nor tracked, so they
            // count neither as adjusted nor as skipped.
            if (Math.Abs(product.Basepoint.Z - targetZ) <= 1e-5)
                return;

            product.Basepoint = new XYZ(product.Basepoint.X, product.Basepoint.Y, targetZ);

            lock (change)
            {
                change.TrackChanged(product);
            }
            Interlocked.Increment(ref adjustedProducts);
        });

        // Parallel.ForEach returns only after every product is handled, so the counter can be read
        // directly here.
        if (productsWithNoCeiling > 0)
            skippedReasons.Add($"{productsWithNoCeiling} product(s) had no ceiling surface");

        // Arrangements are handled one at a time after the products, and each success joins the
        // same change.
        foreach (var arrangement in entities.OfType<Arrangement>())
        {
            if (!TryAdjustArrangement(arrangement, allMeshes, ceilingCategoryIds, out var skipReason))
                skippedReasons.Add(skipReason);
            else
            {
                change.TrackChanged(arrangement);
                adjustedArrangements++;
            }
        }

        // Nothing moved, so nothing is committed and the result fails with the skip reasons, e.g.
        // "Skipped 1: already aligned".
        if (!change.HasChanges)
        {
            OnEnded(new DesignerCommandResult
            {
                Success = false,
                Status = skippedReasons.Count > 0
                    ? $"Skipped {skippedReasons.Count}: {string.Join("; ", skippedReasons)}"
                    : "No luminaires required adjustment"
            });
            return;
        }

        // One commit covers all products and arrangements, and the entities it returns go into the
        // result.
        var applied = project.CommitChange(change);
        var status = $"Adjusted {adjustedProducts} product location(s) and {adjustedArrangements} arrangement(s)";
        if (skippedReasons.Count > 0)
            status += $"; skipped: {string.Join("; ", skippedReasons)}";

        OnEnded(new DesignerCommandResult
        {
            Success = true,
            Status = status,
            Entities = applied
        });
    }

    /// <summary>
    /// Picks the message from the two skip conditions of the last selection pass, the combined case
    /// first.
    /// </summary>
    private string BuildEmptySelectionStatus()
    {
        if (unsupportedRoomArrangementCount > 0 &&
            DisallowedTypesSelected)
        {
            return "No supported entities selected. Room based arrangements and unsupported entities were skipped";
        }
        if (unsupportedRoomArrangementCount > 0)
            return "No supported entities selected. Room based arrangements are not supported";
        if (DisallowedTypesSelected)
            return "No supported entities selected";
        return "No entities selected";
    }

    private bool TryAdjustArrangement(
        Arrangement arrangement,
        Mesh[] meshes,
        HashSet<Guid> ceilingCategoryIds,
        out string skipReason)
    {
        skipReason = null;

        // Checked again here so the method refuses room-based arrangements however it is reached.
        if (arrangement.Settings.RoomId.HasValue)
        {
            skipReason = "room based arrangements are unsupported";
            return false;
        }

        // With no instances the arrangement is generated once with null arguments and re-read;
        // failed generation or still no instances skips it.
        var instances = arrangement.GetInstances().OfType<ProductInsert>().ToArray();
        if (instances.Length == 0)
        {
            var generated = arrangement.Generate(project, null, null, null);
            if (!generated)
            {
                skipReason = "arrangement has no generated luminaires";
                return false;
            }
            instances = arrangement.GetInstances().OfType<ProductInsert>().ToArray();
        }

        if (instances.Length == 0)
        {
            skipReason = "arrangement has no generated luminaires";
            return false;
        }

        var targetZValues = new List<double>();
        foreach (var product in instances)
        {
            // Every instance must find a ceiling; one miss skips the whole arrangement rather than
            // moving part of it.
            if (!TryResolveTargetZ(product.Basepoint, product.Basepoint.Z, meshes, ceilingCategoryIds, out var targetZ))
            {
                skipReason = "no ceiling surface found for one or more instances";
                return false;
            }
            targetZValues.Add(targetZ);
        }

        var firstTarget = targetZValues[0];
        // All targets must lie within ArrangementElevationTolerance of the first, because the
        // arrangement is moved by one shared offset.
        if (targetZValues.Any(x => Math.Abs(x - firstTarget) > ArrangementElevationTolerance))
        {
            skipReason = "mixed ceiling elevations are unsupported";
            return false;
        }

        // The offset comes from the first instance only; e.g. its basepoint at Z 2.40 and target
        // 2.50 give deltaZ 0.10, so MountingHeight rises by 0.10 before the arrangement is
        // regenerated.
        var firstProduct = instances[0];
        var deltaZ = firstTarget - firstProduct.Basepoint.Z;
        if (Math.Abs(deltaZ) <= 1e-5)
        {
            skipReason = "already aligned";
            return false;
        }

        arrangement.Settings.MountingHeight += deltaZ;
        arrangement.Generate(project, null, null, null);

        return true;
    }

    /// <summary>
    /// One hit of the vertical line with a triangle: the Z of the hit, whether the triangle faces
    /// down (unit normal Z below 0), and Priority 0 for ceiling-category meshes or 1 for others.
    /// </summary>
    internal readonly record struct SurfaceCrossing(double Z, bool NormalDown, int Priority);

    private bool TryResolveTargetZ(
        XYZ location,
        double currentZ,
        Mesh[] meshes,
        HashSet<Guid> ceilingCategoryIds,
        out double targetZ)
    {
        // Returns false when no face lies on the vertical line or no downward-facing surface
        // survives FindExteriorCeiling on either side; targetZ is then 0 and callers do not use
        // it.
        targetZ = 0;
        var crossings = new List<SurfaceCrossing>();

        foreach (var mesh in meshes)
        {
            var boundingBox = mesh.BoundingBox();
            // Meshes whose bounding box does not contain the location in X/Y are skipped before
            // any per-triangle work.
            if (!boundingBox.IsValid ||
                location.X < boundingBox.Min.X ||
                location.X > boundingBox.Max.X ||
                location.Y < boundingBox.Min.Y ||
                location.Y > boundingBox.Max.Y)
            {
                continue;
            }

            var fallbackPriority = ceilingCategoryIds.Contains(mesh.RevitCategoryId) ? 0 : 1;
            // Indices are read three at a time as triangles; one or two trailing indices are
            // ignored.
            for (var index = 0; index + 2 < mesh.Indices.Length; index += 3)
            {
                var normal = GetTriangleNormal(mesh, index);
                if (Math.Abs(normal.Z) < HorizontalNormalThreshold)
                    continue;

                var v0 = mesh.Vertices[mesh.Indices[index]];
                var v1 = mesh.Vertices[mesh.Indices[index + 1]];
                var v2 = mesh.Vertices[mesh.Indices[index + 2]];
                if (TryVerticalLineHitPolygon(location, [v0, v1, v2], v0, normal, out var hitZ))
                {
                    crossings.Add(new SurfaceCrossing(hitZ, normal.Z < 0, fallbackPriority));
                }
            }
        }

        if (crossings.Count == 0)
            return false;

        // "above" keeps crossings with a higher Z than the luminaire and "below" those with a
        // lower Z, each nearest first, and at an equal Z a ceiling-category mesh (priority 0) is
        // taken before another mesh (priority 1).
        var above = crossings
            .Where(c => c.Z > currentZ + 1e-5)
            .OrderBy(c => c.Z)
            .ThenBy(c => c.Priority);

        // Crossings within 1e-5 of currentZ fall into neither list, so a surface the basepoint
        // already sits on is not chosen.
        var below = crossings
            .Where(c => c.Z < currentZ - 1e-5)
            .OrderByDescending(c => c.Z)
            .ThenBy(c => c.Priority);

        var aboveCeiling = FindExteriorCeiling(above);
        var belowCeiling = FindExteriorCeiling(below);

        // The ceiling above the luminaire is taken, and one below only when there is none above,
        // so a luminaire low in a room does not drop below its own floor slab.
        var targetSurface = aboveCeiling ?? belowCeiling;

        if (!targetSurface.HasValue)
            return false;

        // E.g. a ceiling crossing at Z 3.0 with a SuspensionLength of 0.5 gives targetZ 2.5.
        targetZ = targetSurface.Value - SuspensionLength;
        return true;
    }

    /// <summary>
    /// Walks crossings nearest first and returns the Z of the first downward-facing one not
    /// immediately followed by an upward-facing one within SeamMergeTolerance, passing over
    /// upward-facing ones. E.g. ascending Z 3.000 down, 3.005 up, 3.200 down returns 3.200, since
    /// the first two are skipped as a pair. Returns null when none qualifies.
    /// </summary>
    private static double? FindExteriorCeiling(IEnumerable<SurfaceCrossing> orderedCrossings)
    {
        var ordered = Dedupe(orderedCrossings.ToList());

        var index = 0;
        while (index < ordered.Count)
        {
            var current = ordered[index];
            if (!current.NormalDown)
            {
                index++;
                continue;
            }

            if (index + 1 < ordered.Count)
            {
                var next = ordered[index + 1];
                if (!next.NormalDown && Math.Abs(next.Z - current.Z) <= SeamMergeTolerance)
                {
                    index += 2;
                    continue;
                }
            }

            return current.Z;
        }

        return null;
    }

    /// <summary>
    /// Drops a crossing when the last kept one has the same orientation and a Z within 1e-5, as
    /// when the line passes through an edge shared by two triangles; this works only because the
    /// input is already sorted by Z.
    /// </summary>
    private static List<SurfaceCrossing> Dedupe(List<SurfaceCrossing> ordered)
    {
        var result = new List<SurfaceCrossing>();
        foreach (var crossing in ordered)
        {
            if (result.Count > 0)
            {
                var last = result[^1];
                if (last.NormalDown == crossing.NormalDown &&
                    Math.Abs(last.Z - crossing.Z) <= 1e-5)
                {
                    continue;
                }
            }

            result.Add(crossing);
        }
        return result;
    }

    private static bool TryVerticalLineHitPolygon(
        XYZ location,
        IList<XYZ> polygonVertices,
        XYZ planePoint,
        XYZ planeNormal,
        out double hitZ)
    {
        hitZ = 0;
        // A plane with a near-zero normal Z is vertical and has no single height at a given X/Y.
        if (polygonVertices.Count < 3 || Math.Abs(planeNormal.Z) <= 1e-6)
            return false;

        // Solves the plane equation n·(p − planePoint) = 0 for z at the location's X/Y; e.g.
        // planePoint (0,0,3), normal (0.6,0,0.8) and location X 1, Y 0 give 3 − 0.6/0.8 = 2.25.
        var intersectionZ = planePoint.Z - (
            planeNormal.X * (location.X - planePoint.X) +
            planeNormal.Y * (location.Y - planePoint.Y)) / planeNormal.Z;

        var intersectionPoint = new XYZ(location.X, location.Y, intersectionZ);
        // Polygon and hit point are projected into the plane's own 2D frame, and the hit counts
        // when it lies inside or on the boundary with zero tolerance, so a point on a shared edge
        // matches both triangles.
        var projectedPoints = polygonVertices.ProjectPolygonOntoPlane(planePoint, planeNormal).ToArray();
        var projectedPoint = TwoD.ProjectPointOntoPlane(intersectionPoint, polygonVertices, planePoint, planeNormal);

        if (!TwoD.IsPointInOrOnPolygon(projectedPoints, projectedPoint, 0))
            return false;

        hitZ = intersectionZ;
        return true;
    }

    /// <summary>
    /// A mesh passes if its category is a ceiling category or if any triangle faces downward;
    /// Execute uses the result only to stop early when none pass.
    /// </summary>
    private IEnumerable<Mesh> FilterCeilingMeshes(Mesh[] meshes, HashSet<Guid> ceilingCategoryIds)
    {
        foreach (var mesh in meshes)
        {
            if (ceilingCategoryIds.Contains(mesh.RevitCategoryId))
            {
                yield return mesh;
                continue;
            }

            if (HasDownwardFacingTriangle(mesh))
                yield return mesh;
        }
    }

    private bool HasDownwardFacingTriangle(Mesh mesh)
    {
        for (var index = 0; index + 2 < mesh.Indices.Length; index += 3)
        {
            var normal = GetTriangleNormal(mesh, index);
            // Downward means the normal points at least 60 degrees below horizontal, the same
            // threshold used for crossings.
            if (normal.Z <= -HorizontalNormalThreshold)
                return true;
        }
        return false;
    }

    private XYZ GetTriangleNormal(Mesh mesh, int triangleIndex)
    {
        var idx0 = mesh.Indices[triangleIndex];
        var idx1 = mesh.Indices[triangleIndex + 1];
        var idx2 = mesh.Indices[triangleIndex + 2];

        var v0 = mesh.Vertices[idx0];
        var v1 = mesh.Vertices[idx1];
        var v2 = mesh.Vertices[idx2];

        // The normal follows the right-hand rule on the order v0, v1, v2, so vertex winding
        // decides whether a face counts as upward or downward.
        var cross = XYZ.CrossProduct(v1 - v0, v2 - v0);
        // Degenerate triangles get an upward normal, so they never count as downward-facing.
        if (cross.Magnitude <= 1e-5)
            return new XYZ(0, 0, 1);

        return XYZ.Normalize(cross);
    }
}
