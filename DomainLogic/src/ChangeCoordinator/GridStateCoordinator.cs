/*
 * Decides, for each incoming entity change, which calculation grids and paths must be marked
 * stale-dirty so their results are recalculated. WatchChange first gives newly added grids and
 * paths a parent room, then ignores changes to entity kinds that cannot affect results. It then
 * either dirties every stale-clean area (project-wide edits, no rooms, an illuminance unit switch,
 * or a changed point outside all rooms) or dirties only areas whose first calculation point lies
 * in a room containing a changed location. Product edits are resolved per scene when scene
 * definitions exist. The global illuminance unit in Units is kept in step with the project
 * settings, both at construction and when settings arrive in a change.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using static DomainData.Project.Units;
using static DomainData.DrawingEntity.CalcGrid;

namespace DomainLogic.ChangeCoordinator;

//We use a IChangeCoordinator so we are not constantly checking if calculated grids are done
public class GridStateCoordinator : IChangeCoordinator
{
    /// <summary>
    /// Project store queried for grids, paths, rooms, settings, scenes and product locations; every
    /// area state change goes through entities read from it or carried by the change.
    /// </summary>
    private readonly IProjectData data;

    public GridStateCoordinator(IProjectData data)
    {
        this.data = data;

        // Aligns Units with the stored settings before any change is watched; with no
        // ProjectSettings entity the unit is left as it is.
        var persistedIlluminanceUnit = GetPersistedIlluminanceUnit();
        if (persistedIlluminanceUnit.HasValue)
            Units.SetIlluminanceUnit(persistedIlluminanceUnit.Value);
    }

    public IEntityChange WatchChange(IEntityChange change)
    {
        // Each added grid or path gets the first room containing its first calculation point,
        // searched over existing rooms plus regions added in the same change, so a grid drawn
        // together with its room can still be matched.
        if (change.GetAdded().OfType<CalcGrid>().Any() || change.GetAdded().OfType<CalcPath>().Any())
        {
            var regions = Services.RoomSchedule.GetAllRooms(data).ToList();
            regions.AddRange(change.GetAdded().OfType<Region>().ToList());
            var addedAreas = new List<ICalcArea>();
            addedAreas.AddRange(change.GetAdded().OfType<CalcGrid>().ToList());
            addedAreas.AddRange(change.GetAdded().OfType<CalcPath>().ToList());
            var affectedAreas = UpdateParentRegion([.. addedAreas], [.. regions]);
            change.TrackAdded([.. affectedAreas.Cast<IEntity>()]);
        }

        // Changes that touch none of the watched entity kinds leave every area state untouched.
        if (!HasChange(change))
            return change;

        // The unit is applied before the stale-clean check below, so Units follows the settings
        // even when no area can be dirtied.
        var illuminanceUnitChanged = ApplyIlluminanceUnitChange(change);
        if (illuminanceUnitChanged)
        {
            // Areas already stale-dirty are not dirtied again but are put into the change so their
            // display refreshes in the new unit.
            TrackStaleCalcAreasForDisplayRefresh(change);
        }

        // Only stale-clean areas can be dirtied; when there are none, nothing further can change.
        if (GetCalcAreas(CalculationState.StaleClean).Length == 0)
            return change;

        var alRegions = Services.RoomSchedule.GetAllRooms(data).ToArray();

        // Without rooms no changed location can be tied to a room, so every area is dirtied.
        if (HasProjectWideChange(change) || alRegions.Length == 0 || illuminanceUnitChanged)
        {
            DirtyAllGrids(change);
            return change;
        }

        if (HasLocalChange(change))
        {
            var pts = GetChangeLocations(change);

            // Null means a point fell outside every room or every room was hit, and both cases
            // dirty everything.
            var affectedrooms = CheckPtsInRegions(pts, alRegions);

            if (affectedrooms is null)
            {
                DirtyAllGrids(change);
                return change;
            }

            var grids = GridsInRegions(GetCalcAreas(CalculationState.StaleClean), affectedrooms);

            // Geometry changes affect every scene, so all per-scene states of these areas are
            // dirtied.
            DirtyGrids(change, grids, true);

            // With scenes, product edits are resolved per scene, because each scene has its own
            // product locations and included areas, so an area can go stale in one scene and stay
            // clean in another.
            var scenedefs = data.GetEntityType<DomainData.Scene.SceneDefinition>();

            if (scenedefs.Any())
            {
                foreach (var scene in scenedefs)
                {
                    var sceneLocations = Services.ProductSchedule.GetAllSceneLocations(data, scene.Id);
                    // The geometry points are already handled above; from here the points come
                    // from product edits only, and a scene none of whose products changed is
                    // skipped.
                    pts = GetProductChangeLocations(change, sceneLocations);

                    if (pts.Length == 0)
                        continue;

                    affectedrooms = CheckPtsInRegions(pts, alRegions);

                    if (affectedrooms is null)
                    {
                        DirtyAllGrids(change);
                        return change;
                    }

                    // Only areas the scene includes are candidates, so a product change never
                    // dirties an area outside that scene.
                    grids = GridsInRegions(GetCalcAreas(CalculationState.StaleClean).Where(x => scene.IncludedCalcAreas.Contains(x.Id)).ToArray(), affectedrooms);

                    DirtyGrids(change, grids, scene.Id);
                }
            }
            else
            {
                // Without scenes every calculable product location is used, and the areas' single
                // top-level state is dirtied.
                pts = GetProductChangeLocations(change, Services.ProductSchedule.GetAllCalcableLocations(data));

                if (pts.Length == 0)
                    return change;

                affectedrooms = CheckPtsInRegions(pts, alRegions);

                if (affectedrooms is null)
                {
                    DirtyAllGrids(change);
                    return change;
                }

                grids = GridsInRegions(GetCalcAreas(CalculationState.StaleClean), affectedrooms);

                DirtyGrids(change, grids);
            }
        }





        return change;
    }

    /// <summary>
    /// Gathers grids and paths whose top-level State equals the given one, grids first, from the
    /// store rather than from the change.
    /// </summary>
    ICalcArea[] GetCalcAreas(CalculationState state)
        => [.. data.GetEntityType<CalcGrid>().Where(x => x.State == state).Cast<ICalcArea>(), .. data.GetEntityType<CalcPath>().Where(x => x.State == state).Cast<ICalcArea>()];

    /// <summary>
    /// Prefers the instance already in the change's changed list with the same Id, so the state is
    /// written to the object the change carries; otherwise the store's instance is edited. Areas
    /// not stale-clean are skipped, so calling this twice on one area tracks it only once.
    /// </summary>
    static void DirtyGrids(IEntityChange change, ICalcArea[] grids, bool AllStates = false)
    {
        foreach (var area in grids)
        {
            if (change.GetChanged().FirstOrDefault(x => x.Id == area.Id) is ICalcArea updated && updated.State == CalculationState.StaleClean)
            {
                if (AllStates)
                {
                    updated.SetAllScenesState(CalculationState.StaleDirty);
                }
                else
                {
                    updated.State = CalculationState.StaleDirty;
                }

                change.TrackChanged([updated]);
            }
            else if (area is ICalcArea CG && CG.State == CalculationState.StaleClean)
            {
                if (AllStates)
                {
                    CG.SetAllScenesState(CalculationState.StaleDirty);
                }
                else
                {
                    CG.State = CalculationState.StaleDirty;
                }


                change.TrackChanged([area]);
            }
        }
    }

    /// <summary>
    /// Per-scene counterpart: it tests the state for one scene and calls SetStaleStatePerScene,
    /// leaving the states of other scenes as they are.
    /// </summary>
    static void DirtyGrids(IEntityChange change, ICalcArea[] grids, Guid sceneId)
    {
        foreach (var area in grids)
        {
            if (change.GetChanged().FirstOrDefault(x => x.Id == area.Id) is ICalcArea updated && updated.GetSceneState(sceneId) == CalculationState.StaleClean)
            {
                updated.SetStaleStatePerScene(sceneId);

                change.TrackChanged([updated]);
            }
            else if (area.GetSceneState(sceneId) == CalculationState.StaleClean)
            {
                area.SetStaleStatePerScene(sceneId);

                change.TrackChanged([area]);
            }
        }
    }

    void DirtyAllGrids(IEntityChange change)
    {
        var calcareas = GetCalcAreas(CalculationState.StaleClean);
        DirtyGrids(change, calcareas, true);
    }

    void TrackStaleCalcAreasForDisplayRefresh(IEntityChange change)
    {
        // Ids of anything already added, changed or removed are excluded so no entity is tracked a
        // second time.
        var changedIds = change.GetAdded()
            .Concat(change.GetChanged())
            .Concat(change.GetRemoved())
            .Select(x => x.Id)
            .ToHashSet();

        var calcAreasToRefresh = GetCalcAreas(CalculationState.StaleDirty)
            .Where(x => !changedIds.Contains(x.Id))
            .Cast<IEntity>()
            .ToList();

        change.TrackChanged(calcAreasToRefresh);
    }

    static bool HasChange(IEntityChange change)
    {
        // Product definitions, scene definitions, scene settings and categories count only when
        // changed; the other kinds count when added, changed or removed. Project settings pass
        // this filter so a unit switch is seen.
        if (ChangeHas<Mesh>(change) ||
            ChangeHas<BlockInsert>(change) ||
            ChangeHas<ProductInsert>(change) ||
            ChangeHas<Material>(change) ||
            ChangeHas<DomainData.Arrangement.Arrangement>(change) ||
            UpdatedHas<BaseProductDefinition>(change) ||
            UpdatedHas<DomainData.Scene.SceneDefinition>(change) ||
            UpdatedHas<DomainData.Scene.SceneSettings>(change) ||
            UpdatedHas<Category>(change) ||
            ChangeHas<ProjectSettings>(change))
            return true;

        return false;
    }

    static bool ChangeHas<T>(IEntityChange change)
        => change.ChangeHas<T>();

    static bool UpdatedHas<T>(IEntityChange change)
        => change.GetChanged().OfType<T>().Any();

    // Some edits affect rooms across the whole project.
    static bool HasProjectWideChange(IEntityChange change)
    {
        // Materials, scene definitions and categories are not tied to a location, so they dirty
        // every area instead of a room-based subset.
        if (ChangeHas<Material>(change) ||
            UpdatedHas<DomainData.Scene.SceneDefinition>(change) ||
            UpdatedHas<Category>(change))
            return true;

        return false;
    }

    bool ApplyIlluminanceUnitChange(IEntityChange change)
    {
        // Added settings take precedence over changed ones; a change with neither leaves the unit
        // alone.
        var settings = change.GetAdded().OfType<ProjectSettings>().FirstOrDefault()
            ?? change.GetChanged().OfType<ProjectSettings>().FirstOrDefault();

        if (settings is null)
            return false;

        // The comparison is against the settings still held in data, so it detects a switch only
        // while data holds the previous value; with nothing stored, previous is null and any
        // settings count as a change.
        var previousIlluminanceUnit = GetPersistedIlluminanceUnit();
        var illuminanceUnitChanged = settings.IlluminanceUnit != previousIlluminanceUnit;

        Units.SetIlluminanceUnit(settings.IlluminanceUnit);
        return illuminanceUnitChanged;
    }

    IlluminanceUnit? GetPersistedIlluminanceUnit()
        => data.GetEntityType<ProjectSettings>().FirstOrDefault()?.IlluminanceUnit;

    static bool HasLocalChange(IEntityChange change)
    {
        // Kinds that can be tied to positions; scene settings or project settings alone lead to no
        // room-based dirtying.
        if (ChangeHas<Mesh>(change) ||
            ChangeHas<BlockInsert>(change) ||
            ChangeHas<ProductInsert>(change) ||
            ChangeHas<DomainData.Arrangement.Arrangement>(change) ||
            UpdatedHas<BaseProductDefinition>(change))
            return true;

        return false;
    }

    /// <summary>
    /// Collects visible block-insert base points and, for visible meshes, edge vertices plus the
    /// bounding-box centre, from changed, added and removed entities alike. Hidden entities add no
    /// point, and Distinct drops repeated points.
    /// </summary>
    static XYZ[] GetChangeLocations(IEntityChange change)
    {
        var locations = new List<XYZ>();

        var blockInserts = change.GetChanged().OfType<BlockInsert>().ToList();
        blockInserts.AddRange(change.GetAdded().OfType<BlockInsert>());
        blockInserts.AddRange(change.GetRemoved().OfType<BlockInsert>());
        foreach (var insert in blockInserts)
        {
            if (insert.IsVisible)
                locations.Add(insert.Basepoint);
        }

        var meshes = change.GetChanged().OfType<Mesh>().ToList();
        meshes.AddRange(change.GetAdded().OfType<Mesh>());
        meshes.AddRange(change.GetRemoved().OfType<Mesh>());
        foreach (var mesh in meshes)
        {
            if (mesh.IsVisible)
            {
                locations.AddRange(mesh.GetEdgeVertices());
                locations.Add(mesh.BoundingBox().Center);
            }
        }

        return [.. locations.Distinct()];
    }

    /// <summary>
    /// Collects points for product edits, limited to definitions used by the given inserts.
    /// Example: inserts of definitions A and B are given; a changed definition A yields the base
    /// points of visible A inserts, while a changed insert of definition C adds nothing. Points are
    /// not deduplicated.
    /// </summary>
    static XYZ[] GetProductChangeLocations(IEntityChange change, ProductInsert[] productInserts)
    {
        var locations = new List<XYZ>();
        var productIds = productInserts.Select(x => x.ProductDefinitionId).Distinct().ToArray();

        var products = change.GetChanged().OfType<BaseProductDefinition>().ToList();
        products.AddRange(change.GetAdded().OfType<BaseProductDefinition>());
        products.AddRange(change.GetRemoved().OfType<BaseProductDefinition>());
        foreach (var product in products)
        {
            foreach (var insert in productInserts.Where(x => x.ProductDefinitionId == product.Id))
            {
                if (insert.IsVisible)
                    locations.Add(insert.Basepoint);
            }
        }

        var productInsertChanges = change.GetChanged().OfType<ProductInsert>().ToList();
        productInsertChanges.AddRange(change.GetAdded().OfType<ProductInsert>());
        productInsertChanges.AddRange(change.GetRemoved().OfType<ProductInsert>());
        foreach (var insert in productInsertChanges)
        {
            if (insert.IsVisible && productIds.Contains(insert.ProductDefinitionId))
                locations.Add(insert.Basepoint);
        }

        var arrangements = change.GetChanged().OfType<DomainData.Arrangement.Arrangement>().ToList();
        arrangements.AddRange(change.GetAdded().OfType<DomainData.Arrangement.Arrangement>());
        arrangements.AddRange(change.GetRemoved().OfType<DomainData.Arrangement.Arrangement>());
        foreach (var arrangement in arrangements)
        {
            if (!arrangement.IsVisible)
                continue;

            // Arrangements count only when their source is a product insert of a listed
            // definition; then every instance base point is added with no per-instance visibility
            // check.
            if (arrangement.Source is not ProductInsert arrSource || !productIds.Contains(arrSource.ProductDefinitionId))
                continue;

            foreach (var instance in arrangement.GetInstances())
            {
                if (instance is ProductInsert insert)
                    locations.Add(insert.Basepoint);
            }
        }

        return locations.ToArray();
    }

    /// <summary>
    /// Assigns each point to the first region containing it in 2D. Example: with three rooms,
    /// points in A and B give [A, B]; one more point in C hits every room and returns null, as does
    /// any point outside all rooms. No points give an empty array, which dirties nothing.
    /// </summary>
    static Region[]? CheckPtsInRegions(XYZ[] pts, Region[] regions)
    {
        HashSet<Region> found = [];
        bool match = false;

        foreach (var pt in pts)
        {
            match = false;

            foreach (var region in regions)
            {
                if (region.IsPointInside2D(pt))
                {
                    match = true;
                    found.Add(region);
                    break;
                }
            }

            if (!match)
                return null;

            if (regions.Length == found.Count)
                return null; //dirty all if count of actual rooms <= count of affected rooms
        }

        return [.. found];
    }

    /// <summary>
    /// An area counts as inside a room when its first calculation point is; areas with no
    /// calculation points are never selected.
    /// </summary>
    static ICalcArea[] GridsInRegions(ICalcArea[] grids, Region[] regions)
    {
        List<ICalcArea> gridsAffected = [];

        var regionlist = regions.ToList();

        foreach (var grid in grids)
        {
            foreach (var region in regionlist)
            {
                var locs = grid.GetCalcPointLocations();
                if (locs.Length == 0)
                    continue;

                var pt = locs[0];

                if (region.IsPointInside2D(pt))
                {
                    gridsAffected.Add(grid);
                    break;
                }
            }
        }

        return [.. gridsAffected];
    }

    /// <summary>
    /// Writes ParentRegionId from the first region containing the area's first calculation point;
    /// areas with no points, or outside every region, keep their previous ParentRegionId.
    /// </summary>
    static ICalcArea[] UpdateParentRegion(ICalcArea[] grids, Region[] regions)
    {
        List<ICalcArea> gridsAffected = [];

        foreach (var grid in grids)
        {
            var locs = grid.GetCalcPointLocations();
            foreach (var region in regions)
            {
                if (locs.Length == 0)
                    continue;
                if (region.IsPointInside2D(locs[0]))
                {
                    grid.ParentRegionId = region.Id;
                    break;
                }
            }
        }


        return [.. gridsAffected];
    }
}
