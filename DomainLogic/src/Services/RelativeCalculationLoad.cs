/*
 * Measures how a project's geometry load is spread over categories and materials, and turns the
 * category figures into suggested calculation settings. CalculateLoad and ByMaterial read meshes,
 * block definitions and block inserts from the project data. They sum mesh index counts and areas
 * per key, then divide each sum by the total so the values become shares. RecommendCalcSetting
 * takes the category shares from CalculateLoad and gives selected known categories a setting when
 * their share passes a threshold. Nothing is cached; each call reads the project again.
 */
using System.Numerics;

using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace DomainLogic.Services;

public class RelativeCalculationLoad
{
    private readonly DomainData.Project.IProjectData data;

    public RelativeCalculationLoad(DomainData.Project.IProjectData project)
    {
        this.data = project;
    }

    /// <summary>
    /// Returns each category's share of the summed index count and of the summed area. Meshes and
    /// inserts with an empty or unknown category stay out of the totals, so the returned shares add
    /// up to about 1 when the totals are positive. Example: category A with 300 indices and B with
    /// 100 give 0.75 and 0.25.
    /// </summary>
    public Dictionary<Guid, CategoryLoad> CalculateLoad()
    {
        var resultCat = new Dictionary<Guid, CategoryLoad>();
        var resultBlock = new Dictionary<Guid, CategoryLoad>();

        var catAll = this.data.GetEntityType<DomainData.Entity.RevitProperties.Category>().ToList();

        // With no categories there is nothing to key results by, so an empty dictionary is
        // returned before any geometry is read.
        if (catAll.Count == 0)
            return resultCat;

        var engineMesh = this.data.GetEntityType<Mesh>().ToList();
        var blockDefAll = this.data.GetEntityType<BlockDefinition>().ToList();
        var blockInsAll = this.data.GetEntityType<BlockInsert>().ToList();

        float polyCountNoCategory = 0;
        float polyAreaNoCategory = 0;

        foreach (var c in catAll)
        {
            // Every category gets an entry up front, so categories with no geometry still appear
            // with zero load.
            resultCat[c.Id] = new CategoryLoad(c.Id);
        }

        //Polycount all non block meshes
        foreach (var refMesh in engineMesh)
        {
            // Index count stands in for polygon count; a mesh whose category is empty or unknown
            // goes to no category.
            if (refMesh.RevitCategoryId != Guid.Empty && resultCat.ContainsKey(refMesh.RevitCategoryId))
            {
                resultCat[refMesh.RevitCategoryId].RelativePolygonCount += refMesh.Indices.Length;
                resultCat[refMesh.RevitCategoryId].RelativePolygonArea += (float)refMesh.Area();
            }
            else
            {
                polyCountNoCategory += refMesh.Indices.Length;
                polyAreaNoCategory += (float)refMesh.Area();
            }
        }

        int polyDefCount = 0;
        float polyDefArea = 0;
        //Polycount all block definitions
        foreach (var def in blockDefAll)
        {
            // Totals are reset for each definition, so each entry holds the load of one insert of
            // that definition.
            polyDefCount = 0;
            polyDefArea = 0;
            foreach (var g in def.Symbol)
            {
                if (g is Mesh refMesh)
                {
                    polyDefCount += refMesh.Indices.Length;
                    polyDefArea += (float)refMesh.Area();
                }
            }
            resultBlock[def.Id] = new CategoryLoad(def.Id);
            resultBlock[def.Id].RelativePolygonCount = polyDefCount;
            resultBlock[def.Id].RelativePolygonArea = polyDefArea;
        }

        //Polycount all block inserts, and replace with value from block definition
        foreach (var ins in blockInsAll)
        {
            // An insert adds its definition's full totals to the insert's own category, so a
            // definition placed five times counts five times; the categories of meshes inside the
            // definition are not consulted.
            if (ins.BlockDefinitionId != null && resultBlock.ContainsKey(ins.BlockDefinitionId.Value)
             && ins.RevitCategoryId != Guid.Empty && resultCat.ContainsKey(ins.RevitCategoryId))
            {
                resultCat[ins.RevitCategoryId].RelativePolygonCount += resultBlock[ins.BlockDefinitionId.Value].RelativePolygonCount;
                resultCat[ins.RevitCategoryId].RelativePolygonArea += resultBlock[ins.BlockDefinitionId.Value].RelativePolygonArea;
            }
            else if (ins.BlockDefinitionId != null && resultBlock.ContainsKey(ins.BlockDefinitionId.Value))
            {
                //Noncategory block
                polyCountNoCategory += resultBlock[ins.BlockDefinitionId.Value].RelativePolygonCount;
                polyAreaNoCategory += resultBlock[ins.BlockDefinitionId.Value].RelativePolygonArea;
            }
        }

        // Totals cover only category entries, with insert loads already added, so they match what
        // is divided below.
        float totalPolyCount = resultCat.Select(x => x.Value.RelativePolygonCount).Sum();
        float totalAreaCount = resultCat.Select(x => x.Value.RelativePolygonArea).Sum();

        var keyList = resultCat.Keys.ToList();
        foreach (var key in keyList)
        {
            // When the count total is zero, every share is set to 0 and no division happens.
            if (totalPolyCount > 0)
            {
                resultCat[key].RelativePolygonCount = resultCat[key].RelativePolygonCount / totalPolyCount;
            }
            else
            {
                resultCat[key].RelativePolygonCount = 0;
            }

            // Without a positive area total, area values stay as raw sums rather than shares.
            if (totalAreaCount > 0)
            {
                resultCat[key].RelativePolygonArea = resultCat[key].RelativePolygonArea / totalAreaCount;
            }
        }

        return resultCat;
    }

    /// <summary>
    /// Expects the shares from CalculateLoad; categories that meet no rule get no entry. Example:
    /// Walls at a 0.15 count share get BuildAuto, Doors at 0.15 get DisplayOnly, Doors at 0.05 get
    /// nothing.
    /// </summary>
    public Dictionary<Guid, Category.CalculationSetting> RecommendCalcSetting(Dictionary<Guid, CategoryLoad> load)
    {
        var resultCat = new Dictionary<Guid, Category.CalculationSetting>();

        var catList = this.data.GetEntityType<DomainData.Entity.RevitProperties.Category>().ToList();

        if (catList.Count == 0)
            return resultCat;

        foreach (var cat in catList)
        {
            if (load.ContainsKey(cat.Id) && load[cat.Id].RelativePolygonCount > 0.1f)
            {
                if (cat.NamedCategory == Category.KnownCategory.Walls || cat.NamedCategory == Category.KnownCategory.Windows)
                {
                    resultCat[cat.Id] = Category.CalculationSetting.BuildAuto;
                }
                else if (cat.NamedCategory == Category.KnownCategory.Doors || cat.NamedCategory == Category.KnownCategory.Curtain_Panels || cat.NamedCategory == Category.KnownCategory.Furniture || cat.NamedCategory == Category.KnownCategory.Entourage)
                {
                    resultCat[cat.Id] = Category.CalculationSetting.DisplayOnly;
                }
            }
            // Runs after the count check and names different categories, so Floors or Roofs get
            // BuildAuto from the area share alone.
            if (load.ContainsKey(cat.Id) && load[cat.Id].RelativePolygonArea > 0.2f)
            {
                if (cat.NamedCategory == Category.KnownCategory.Floors || cat.NamedCategory == Category.KnownCategory.Roofs)
                {
                    resultCat[cat.Id] = Category.CalculationSetting.BuildAuto;
                }
            }
        }

        return resultCat;
    }


    /// <summary>
    /// Same share calculation as CalculateLoad, keyed by material, with plain and override
    /// materials both usable as keys.
    /// </summary>
    public Dictionary<Guid, CategoryLoad> ByMaterial()
    {
        var resultMat = new Dictionary<Guid, CategoryLoad>();

        var matList = this.data.GetEntityType<Material>().ToList();
        var overrideAll = this.data.GetEntityType<OverrideMaterial>().ToList();

        var commonList = matList.Cast<IMaterial>().ToList();
        commonList.AddRange(overrideAll.Cast<IMaterial>());

        if (commonList.Count == 0)
            return resultMat;

        var engineMesh = this.data.GetEntityType<Mesh>().ToList();
        var blockDefAll = this.data.GetEntityType<BlockDefinition>().ToList();
        var blockInsAll = this.data.GetEntityType<BlockInsert>().ToList();

        float polyCountNoCategory = 0;
        float polyAreaNoCategory = 0;

        foreach (var c in commonList)
        {
            resultMat[c.Id] = new CategoryLoad(c.Id);
        }

        //Polycount all non block meshes
        foreach (var refMesh in engineMesh)
        {
            // An override material takes precedence; the mesh's own material is used only when the
            // override is empty or unknown.
            if (refMesh.OverrideMaterialId != Guid.Empty && resultMat.ContainsKey(refMesh.OverrideMaterialId))
            {
                resultMat[refMesh.OverrideMaterialId].RelativePolygonCount += refMesh.Indices.Length;
                resultMat[refMesh.OverrideMaterialId].RelativePolygonArea += (float)refMesh.Area();
            }
            else if (refMesh.RevitMaterialId != Guid.Empty && resultMat.ContainsKey(refMesh.RevitMaterialId))
            {
                resultMat[refMesh.RevitMaterialId].RelativePolygonCount += refMesh.Indices.Length;
                resultMat[refMesh.RevitMaterialId].RelativePolygonArea += (float)refMesh.Area();
            }
            else
            {
                polyCountNoCategory += refMesh.Indices.Length;
                polyAreaNoCategory += (float)refMesh.Area();
            }
        }

        // Number of inserts per definition; inserts without a definition are grouped under
        // Guid.Empty.
        var insCount = blockInsAll.GroupBy(x => x.BlockDefinitionId).ToDictionary(x => x.Key ?? Guid.Empty, x => x.Count());

        //Polycount all block definitions
        foreach (var def in blockDefAll)
        {
            // A definition that is never inserted keeps a count of zero, so its meshes add
            // nothing.
            int insertCount = 0;
            if (insCount.ContainsKey(def.Id))
            {
                insertCount = insCount[def.Id];
            }
            foreach (var g in def.Symbol)
            {
                if (g is Mesh refMesh)
                {
                    // Material comes from each mesh inside the definition, scaled by the insert
                    // count: a 36-index mesh in a definition inserted 4 times adds 144.
                    if (refMesh.OverrideMaterialId != Guid.Empty && resultMat.ContainsKey(refMesh.OverrideMaterialId))
                    {
                        resultMat[refMesh.OverrideMaterialId].RelativePolygonCount += refMesh.Indices.Length * insertCount;
                        resultMat[refMesh.OverrideMaterialId].RelativePolygonArea += (float)refMesh.Area() * insertCount;
                    }
                    else if (refMesh.RevitMaterialId != Guid.Empty && resultMat.ContainsKey(refMesh.RevitMaterialId))
                    {
                        resultMat[refMesh.RevitMaterialId].RelativePolygonCount += refMesh.Indices.Length * insertCount;
                        resultMat[refMesh.RevitMaterialId].RelativePolygonArea += (float)refMesh.Area() * insertCount;
                    }
                    else
                    {
                        polyCountNoCategory += refMesh.Indices.Length * insertCount;
                        polyAreaNoCategory += (float)refMesh.Area() * insertCount;
                    }
                }
            }            
        }

        // Normalization follows CalculateLoad: counts become shares or 0, areas become shares only
        // when the area total is positive.
        float totalPolyCount = resultMat.Select(x => x.Value.RelativePolygonCount).Sum();
        float totalAreaCount = resultMat.Select(x => x.Value.RelativePolygonArea).Sum();

        var keyList = resultMat.Keys.ToList();
        foreach (var key in keyList)
        {
            if (totalPolyCount > 0)
            {
                resultMat[key].RelativePolygonCount = resultMat[key].RelativePolygonCount / totalPolyCount;
            }
            else
            {
                resultMat[key].RelativePolygonCount = 0;
            }

            if (totalAreaCount > 0)
            {
                resultMat[key].RelativePolygonArea = resultMat[key].RelativePolygonArea / totalAreaCount;
            }
        }       

        return resultMat;
    }


    /// <summary>
    /// Load entry for one key; the id may be a category, material or block definition id. Values
    /// hold raw sums while being built and shares after normalization.
    /// </summary>
    public class CategoryLoad
    {
        public CategoryLoad(Guid id)
        {
            this.CategoryId = id;
            this.RelativePolygonCount = 0;
            this.RelativePolygonArea = 0;

        }
        public Guid CategoryId { get; init; }
        public float RelativePolygonCount { get; set; }
        public float RelativePolygonArea { get; set; }
    }
}
