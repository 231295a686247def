/*
 * Reads and edits product definitions and the inserts that place them in an IProjectData store.
 * Static queries take the store as a parameter, and instance methods use the one passed to the
 * constructor. The reads filter definitions by the active scene or by a given scene, count inserts
 * per definition, group inserts by room and sum wattage. The edits (copy, remove, symbol update)
 * collect their work in an EntityChange and commit it through CommitChange, and alternate handling
 * is passed on to ProductDefinitionFactory. GetAllLocations supplies the inserts for every count,
 * location list and room lookup, so copies produced by arrangements are included everywhere.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.AlternateProducts;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Entity.Products.Luminaire;
using DomainData.Project;
using System;
using DomainData.Scene;
using Utilities.Strings;

namespace DomainLogic.Services;

/// <summary>
/// Holds the project store for the instance methods; the static methods never touch this instance.
/// </summary>
public class ProductSchedule(IProjectData data)
{
    private readonly IProjectData data = data;

    /// <summary>
    /// Gets an array of active placeable luminaires, not including the revit luminaires.
    /// </summary>
    public static BaseProductDefinition[] GetActivePlaceableLuminaires(IProjectData data)
    {
        // Revit luminaires are removed and the rest sorted by label before any scene filtering, so
        // the returned array keeps label order.
        List<BaseProductDefinition> allEntities =
            data.GetEntityType<BaseProductDefinition>()
            .Where(x => !x.HasProperty<RevitLuminaire>())
            .OrderBy(x => x.Label, new CompoundStringCompare())
            .ToList();

        SceneController sceneController = new(data);
        // With no scenes at all, every non-Revit definition counts as active.
        if (!sceneController.HasScenes())
        {
            // data that has not been converted and doesnt have scenes yet, or convert non-scene revit projects.
            return allEntities.ToArray();
        }

        SceneDefinition? selectedScene = sceneController.GetActiveScene();
        // When scenes exist but none is active, the list is empty and so is the result, unlike
        // GetActiveSceneSchedule, which then falls back to all definitions.
        List<Guid> active = selectedScene?.IncludedLuminaireDefinitionSettings.Keys.ToList() ?? [];

        return allEntities.Where(x => active.Contains(x.Id)).ToArray();
    }

    /// <summary>
    /// Gets an array of scene luminaires, not including the revit luminaires.
    /// </summary>
    public static BaseProductDefinition[] GetSceneLuminaires(IProjectData data, Guid SceneId)
    {
        List<BaseProductDefinition> allEntities =
            data.GetEntityType<BaseProductDefinition>()
            .Where(x => !x.HasProperty<RevitLuminaire>())
            .OrderBy(x => x.Label, new CompoundStringCompare())
            .ToList();

        // An unknown scene id gives an empty array; whether the project has scenes is not checked
        // here.
        SceneDefinition? selectedScene = data.GetEntity<SceneDefinition>(SceneId);
        if (selectedScene == null)
            return [];

        List<Guid> active = selectedScene.IncludedLuminaireDefinitionSettings.Keys.ToList() ?? [];

        return allEntities.Where(x => active.Contains(x.Id)).ToArray();
    }

    /// <summary>
    /// Gets an array of active luminaires.
    /// </summary>
    public static BaseProductDefinition[] GetActiveLuminaires(IProjectData data)
    {
        // Same filtering as GetActivePlaceableLuminaires, but Revit luminaires are kept.
        List<BaseProductDefinition> allEntities = data.GetEntityType<BaseProductDefinition>().OrderBy(x => x.Label, new CompoundStringCompare()).ToList();

        SceneController sceneController = new(data);
        if (!sceneController.HasScenes())
        {
            // data that has not been converted and doesnt have scenes yet, or convert non-scene revit projects.
            return allEntities.ToArray();
        }

        SceneDefinition? selectedScene = sceneController.GetActiveScene();
        List<Guid> active = selectedScene?.IncludedLuminaireDefinitionSettings.Keys.ToList() ?? [];

        return allEntities.Where(x => active.Contains(x.Id)).ToArray();
    }

    /// <summary>
    /// Every definition gets an entry, with 0 when it has no inserts; inserts whose definition id
    /// matches no stored definition are left out.
    /// </summary>
    public Dictionary<BaseProductDefinition, int> GetSchedule()
    {
        Dictionary<BaseProductDefinition, int> schedule = [];
        BaseProductDefinition[] productDefinitions = data.GetEntityType<BaseProductDefinition>().ToArray();
        // The grouping is deferred, so each FirstOrDefault below regroups the insert array, while
        // GetAllLocations itself runs once because it returns an array.
        IEnumerable<IGrouping<Guid, ProductInsert>> locationGroups = GetAllLocations(data).GroupBy(x => x.ProductDefinitionId);
        foreach (BaseProductDefinition def in productDefinitions)
        {
            // Example: two plain inserts of definition A plus one copy from an arrangement of an A
            // insert give A a count of 3.
            schedule[def] = locationGroups.FirstOrDefault(x => x.Key == def.Id)?.Count() ?? 0;
        }
        return schedule;
    }

    public Dictionary<BaseProductDefinition, int> GetActiveSceneSchedule()
    {
        Dictionary<BaseProductDefinition, int> schedule = [];
        BaseProductDefinition[] productDefinitions = data.GetEntityType<BaseProductDefinition>().ToArray();
        IEnumerable<IGrouping<Guid, ProductInsert>> locationGroups = GetAllLocations(data).GroupBy(x => x.ProductDefinitionId);
        SceneController scenes = new(data);
        SceneDefinition? activeScene = scenes.GetActiveScene();
        // With no active scene every definition id is used, which makes the result the same as
        // GetSchedule.
        List<Guid> activeDefinitions = activeScene?.IncludedLuminaireDefinitionSettings.Keys.ToList()
            ?? [.. productDefinitions.Select(x => x.Id)];
        // Definitions outside the active scene get no key at all rather than a count of 0.
        foreach (BaseProductDefinition def in productDefinitions)
        {
            //only update selected products
            if (activeDefinitions.Contains(def.Id))
                schedule[def] = locationGroups.FirstOrDefault(x => x.Key == def.Id)?.Count() ?? 0;
        }
        return schedule;
    }

    public static ProductInsert[] GetAllSceneLocations(IProjectData data, Guid sceneId)
    {
        // Only calcable, non-Revit definitions included in the given scene qualify; an unknown
        // scene yields no locations.
        Guid[] definitions = [.. GetSceneLuminaires(data, sceneId)
            .Where(x => x.IsCalcable)
            .Select(x => x.Id)];
        return [.. GetAllLocations(data).Where(x => definitions.Contains(x.ProductDefinitionId))];
    }

    public static ProductInsert[] GetAllCalcableLocations(IProjectData data)
    {
        // Uses the active scene's definitions, or all non-Revit ones when the project has no
        // scenes, and keeps only calcable ones.
        Guid[] definitions = [.. GetActivePlaceableLuminaires(data)
            .Where(x => x.IsCalcable)
            .Select(x => x.Id)];
        return [.. GetAllLocations(data).Where(x => definitions.Contains(x.ProductDefinitionId))];
    }

    public static ProductInsert[] GetAllLocations(IProjectData data)
    {
        // Starts from the inserts stored directly in the project.
        List<ProductInsert> products = [.. data.GetEntityType<ProductInsert>()];
        // consider Edited luminaires as valid
        foreach (DomainData.Arrangement.Arrangement arr in data.GetEntityType<DomainData.Arrangement.Arrangement>().ToArray())
        {
            // Only arrangements whose source is a ProductInsert add instances, and of those
            // instances only ProductInserts are kept.
            if (arr.Source is ProductInsert)
            {
                foreach (IDrawingEntity instance in arr.GetInstances())
                {
                    if (instance is ProductInsert pi)
                    {
                        products.Add(pi);
                    }
                }
            }
        }
        return [.. products];
    }

    // Removal
    public void RemoveProducts(Guid[] ids)
    {
        // Track each removal
        EntityChange changeSet = new();
        // All per-id removals are merged into this one change set, so the batch is committed once.
        changeSet.Label = "Remove Products";
        foreach (Guid id in ids)
        {
            // An id with no stored definition returns null and adds nothing.
            EntityChange? idRemovals = RemoveProductWorker(id);
            if (idRemovals != null)
            {
                changeSet.MergeChange(idRemovals);
            }
        }
        // When no id matched a definition, nothing is committed.
        if (changeSet.HasChanges) { data.CommitChange(changeSet); }
    }
    public void RemoveProduct(Guid id)
    {
        // A single removal commits the worker's own set, labelled "Remove Product".
        EntityChange? removals = RemoveProductWorker(id);
        if (removals != null)
        {
            data.CommitChange(removals);
        }
    }

    public void CopyProduct(Guid[] ids)
    {
        // One change set gathers every copy so the batch is committed together.
        EntityChange changeSet = new("Copy Product Definition");

        foreach (Guid id in ids)
        {
            BaseProductDefinition? productDefinition = data.GetEntity<BaseProductDefinition>(id);
            // A missing id leaves the whole method, so copies tracked for earlier ids are not
            // committed.
            if (productDefinition == null)
                return;
            // The duplicate then gets its own symbol built from itself and a label derived from
            // the source.
            BaseProductDefinition newProduct = (BaseProductDefinition)productDefinition.Duplicate();

            //new symbol
            newProduct.Symbol = SymbolFactory.CreateSymbol(newProduct);
            //new label
            newProduct.Label = productDefinition.Label + " Copy";
            // Taken labels come from the definitions stored in the project at this point.
            HashSet<string> exists = [.. data.GetEntityType<BaseProductDefinition>().Select(x => x.Label)];
            string baseLabel = newProduct.Label;
            int i = 1;
            // Example: copying "Lamp" tries "Lamp Copy"; if that exists it tries "Lamp Copy 1",
            // then "Lamp Copy 2", until a free label is found.
            while (exists.Contains(newProduct.Label))
            {
                newProduct.Label = $"{baseLabel} {i}";
                i++;
            }

            //notify modified
            changeSet.TrackAdded(newProduct);
        }

        // Committed without a HasChanges check, so an empty id array still commits an empty set.
        data.CommitChange(changeSet);
    }

    /// <summary>
    /// Collects the definition, its directly stored inserts, and the arrangements whose source
    /// insert uses it, for removal together; null when the definition is not found.
    /// </summary>
    private EntityChange? RemoveProductWorker(Guid id)
    {
        List<ProductInsert> instances = data.GetDrawingEntityType<ProductInsert>(x => x is ProductInsert pi && pi.ProductDefinitionId == id).ToList();
        List<DomainData.Arrangement.Arrangement> arrangements = data.GetEntityType<DomainData.Arrangement.Arrangement>().Where(x => x.Source is ProductInsert pi && pi.ProductDefinitionId == id).ToList();
        BaseProductDefinition? productDefinition = data.GetEntity<BaseProductDefinition>(id);
        if (productDefinition == null)
            return null;
        // The definition goes first in the removal list, followed by its inserts and then the
        // arrangements.
        List<IEntity> removalTargets = [productDefinition];
        removalTargets.AddRange(instances);
        removalTargets.AddRange(arrangements);

        EntityChange removalSet = new() { Label = "Remove Product" };
        removalSet.TrackRemoved(removalTargets);
        return removalSet;
    }

    /// <summary>
    /// Updates a product symbol to match the latest shape from the product properties. Creates an undo state.
    /// </summary>
    public void UpdateProductSymbol(
        Guid id,
        List<BaseProductProperties> productProperties,
        IEnumerable<Guid>? removedPropertyIds = null,
        string? updatedCatalog = null,
        string? updatedDescription = null)
    {
        EntityChange changeSet = new();
        changeSet.Label = "Updated Luminaire";

        BaseProductDefinition? product = data.GetEntity<BaseProductDefinition>(id);
        if (product == null)
            return;

        if (removedPropertyIds != null)
        {
            // Removals run before the merge below, so an id that is both removed and supplied in
            // productProperties ends up present again, as the supplied object.
            var removed = removedPropertyIds.Distinct().ToHashSet();
            if (removed.Count > 0)
            {
                product.Properties.RemoveAll(p => removed.Contains(p.Id));
            }
        }

        // Merge-in provided core properties (replace by Id). We intentionally do NOT
        // remove properties that weren't included in the callers list to avoid nuking
        // properties the caller didn't know about (subproducts, config, etc.).
        foreach (var newProp in productProperties)
        {
            // Matching by Id replaces the property in place and keeps its position; properties
            // with a new Id are appended at the end.
            var existing = product.Properties.FirstOrDefault(p => p.Id == newProp.Id);
            if (existing != null)
            {
                // replace existing instance with same Id
                var idx = product.Properties.FindIndex(p => p.Id == newProp.Id);
                product.Properties[idx] = newProp;
            }
            else
            {
                product.Properties.Add(newProp);
            }
        }

        // Update catalog / description only when explicitly provided (don't overwrite
        // with a null/absent value).
        if (updatedCatalog != null)
            product.Catalog = updatedCatalog;
        if (updatedDescription != null)
            product.Description = updatedDescription;

        //new symbol
        product.Symbol = SymbolFactory.CreateSymbol(product);
        //new photometric web
        product.PhotometricWeb = SymbolFactory.CreatePhotometricWeb(product);

        // keep all alternates for the same catalog number updated
        foreach (BaseProductDefinition productDefinition in product.GetProperty<AlternateProductOptions>()?.AlternateProducts ?? [])
        {
            // only update the same catalog number, not sync all alternates.
            if (productDefinition.Catalog == product.Catalog)
            {
                // remove old props
                productDefinition.Properties.RemoveAll(prop =>
                    prop is BasePhotometricData ||
                    prop is BaseLuminaire ||
                    prop is SubProduct);
                // Alternates receive duplicates of the caller's properties, not of the product's
                // merged list.
                List<BaseProductProperties> updated = [];
                // create new subproducts
                Dictionary<Guid, Guid> subs = [];
                // Sub-products are duplicated first so each original id maps to its copy's id; for
                // example a luminaire property parented to sub-product S is reparented to S's
                // duplicate in the alternate.
                foreach (SubProduct prop in productProperties.OfType<SubProduct>())
                {
                    SubProduct newProp = (SubProduct)prop.Duplicate();
                    subs[prop.Id] = newProp.Id;
                    updated.Add(newProp);
                }
                // write updated properties except parented properties
                foreach (BaseProductProperties prop in productProperties.Where(p => p is not SubProduct))
                {
                    BaseProductProperties newProp = (BaseProductProperties)prop.Duplicate();
                    // A parent id that is not one of the supplied sub-products keeps its original
                    // value.
                    if ((newProp.ParentPropertyId != null) && subs.TryGetValue(newProp.ParentPropertyId.Value, out Guid newId))
                    {
                        newProp.ParentPropertyId = newId;
                    }
                    updated.Add(newProp);
                }

                // add updates to definitions
                productDefinition.Properties.AddRange(updated);
            }
        }

        //notify modified
        changeSet.TrackChanged(new List<IEntity>() { product });
        // Only the main product is listed as changed in the committed set.
        data.CommitChange(changeSet);
    }

    /// <summary>
    /// Every room gets an entry, empty when nothing falls inside it, and an insert inside
    /// overlapping regions is listed under each of them.
    /// </summary>
    public Dictionary<Region, ProductInsert[]> GetProductsByRoom()
    {
        Dictionary<Region, ProductInsert[]> lookup = [];
        // Get all our rooms
        Region[] rooms = RoomSchedule.GetAllRooms(data);

        // Fetch all our instances
        ProductInsert[] instances = GetAllLocations(data);

        // Each test point sits 0.1 below the insert's base point on Z.
        XYZ dropLocation = new(0, 0, -0.1);

        foreach (Region room in rooms)
        {
            List<ProductInsert> productsInRoom = [];
            foreach (ProductInsert insert in instances)
            {
                // check if the insert (at luminaire height, not floor) is inside the region. 
                if (room.IsPointInside(insert.Basepoint + dropLocation))
                {
                    productsInRoom.Add(insert);
                }
            }
            lookup[room] = [.. productsInRoom];
        }
        return lookup;

    }

    #region Wattage

    /// <summary>
    /// Gets a dictionary of product wattage values, keyed by definition id.
    /// </summary>
    /// <remarks>turned into a method to facilitate unit testing</remarks>
    public Dictionary<Guid, double> GetAllProductWattage()
    {
        // Keyed by definition Id, so a repeated Id would keep the last wattage seen.
        IEnumerable<BaseProductDefinition> definitions = data.GetEntityType<BaseProductDefinition>();
        Dictionary<Guid, double> wattsLookup = [];
        foreach (BaseProductDefinition def in definitions)
        {
            wattsLookup[def.Id] = def.Wattage;
        }
        return wattsLookup;
    }

    #endregion

    #region Alternates

    public void AddAlternateIES(BaseProductDefinition productDefinition, ProductFiles files)
    {
        // Adding the alternate is left to the factory, built on this same project store.
        ProductDefinitionFactory factory = new(data);
        factory.AddAlternate(productDefinition, files);
    }

    /// <summary>
    /// Removes the alternate and returns the parent product
    /// </summary>
    public BaseProductDefinition? RemoveAlternate(Guid productId, Guid alternateId)
    {
        // Returns null for an unknown product; otherwise returns the same definition object that
        // was passed to the factory.
        BaseProductDefinition? product = data.GetEntity<BaseProductDefinition>(productId);
        if (product == null)
            return null;

        RemoveAlternate(product, alternateId);
        return product;
    }

    /// <summary>
    /// Removes a specified alternate product from the given product definition.
    /// </summary>
    public void RemoveAlternate(BaseProductDefinition productDefinition, Guid alternateId)
    {
        // A fresh factory is built per call on the shared project store.
        ProductDefinitionFactory factory = new(data);
        factory.RemoveAlternate(productDefinition, alternateId);
    }

    /// <summary>
    /// Selects specified alternate product as new parent, returns new parent
    /// </summary>
    public BaseProductDefinition? SelectAlternate(Guid productId, Guid alternateId)
    {
        // Returns the definition object fetched by productId after the factory call, or null when
        // it is not found.
        BaseProductDefinition? product = data.GetEntity<BaseProductDefinition>(productId);
        if (product == null)
            return null;

        SelectAlternate(product, alternateId);
        return product;
    }

    /// <summary>
    /// Selects specified alternate product as new parent
    /// </summary>
    public void SelectAlternate(BaseProductDefinition productDefinition, Guid alternateId)
    {
        ProductDefinitionFactory factory = new(data);
        // The third argument is passed as false on every call from this class.
        factory.SelectAlternate(productDefinition, alternateId, false);
    }

    #endregion

    #region Static Methods
    /// <summary>
    /// Calculate Watttage for inserts
    /// </summary>
    public static double CalcWattage(ProductInsert[] inserts, Dictionary<Guid, double> wattsLookup)
    {
        // Inserts whose definition is absent from the lookup add nothing; for example two inserts
        // at 40 W and one unknown insert sum to 80.
        double watts = 0;
        foreach (ProductInsert insert in inserts)
        {
            if (wattsLookup.TryGetValue(insert.ProductDefinitionId, out double value))
            {
                watts += value;
            }
        }
        return watts;
    }
    #endregion
}
