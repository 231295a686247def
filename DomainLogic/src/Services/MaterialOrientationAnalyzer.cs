using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.GeometryMath;
using DomainData.Project;

namespace DomainLogic.Services;

/// <summary>
/// Sorts lighting-relevant meshes into ceiling, floor, wall or other, using the Revit category
/// first and area-weighted normals only for standalone meshes.
/// </summary>
public class MaterialOrientationAnalyzer
{
    private readonly IProjectData data;

    /// <summary>
    /// Override material ids this analyzer may treat as its own; a mesh with any other override
    /// material is left out of the result.
    /// </summary>
    public HashSet<Guid> AutoOverrideIds { get; set; } = [];
    /// <summary>
    /// Reset at the start of every Analyze call, so it only counts normal-based classifications
    /// from the latest run.
    /// </summary>
    public int NormalFallbackCount { get; private set; }

    public MaterialOrientationAnalyzer(IProjectData data)
    {
        this.data = data;
    }

    public List<MeshClassification> Analyze()
    {
        // Resetting here keeps the count from adding up across repeated runs on the same instance.
        NormalFallbackCount = 0;
        List<MeshClassification> classifications = [];

        // ToDictionary throws if two materials share an Id.
        Dictionary<Guid, Material> materials = data.GetEntityType<Material>().ToDictionary(m => m.Id, m => m);
        // With no materials, no mesh can pass ShouldClassifyMesh, so an empty result is returned
        // straight away.
        if (materials.Count == 0)
            return classifications;

        // Load all geometry
        List<Mesh> allMeshes = data.GetEntityType<Mesh>().ToList();
        List<BlockDefinition> blockDefinitions = data.GetEntityType<BlockDefinition>().ToList();
        List<BlockInsert> blockInserts = data.GetEntityType<BlockInsert>().ToList();

        // Look up categories for category-based classification
        Dictionary<Guid, Category> categories = data.GetEntityType<Category>().ToDictionary(c => c.Id, c => c);

        // Build a lookup: blockDefId -> CategoryId of its first insert that has one
        Dictionary<Guid, Guid> blockDefIdToCategoryId = blockInserts
            .Where(b => b.BlockDefinitionId.HasValue)
            .GroupBy(b => b.BlockDefinitionId!.Value)
            .ToDictionary(g => g.Key, g =>
                g.Select(b => b.RevitCategoryId).FirstOrDefault(id => id != Guid.Empty));

        // Phase 1: Standalone Mesh entities
        foreach (Mesh mesh in allMeshes)
        {
            // Meshes without a qualifying material get no entry at all, not even
            // SurfaceType.Other.
            if (!ShouldClassifyMesh(mesh, materials))
                continue;

            // ClassifyMesh sets this only when it actually reaches the normal-based path, so it
            // must start false for each mesh.
            bool usedFallback = false;
            SurfaceType surfaceType = ClassifyMesh(mesh, mesh.RevitCategoryId, categories, ref usedFallback);
            if (usedFallback) NormalFallbackCount++;

            classifications.Add(new MeshClassification
            {
                MeshId = mesh.Id,
                SurfaceType = surfaceType,
                Source = usedFallback ? ClassificationSource.Normal : ClassificationSource.Category
            });
        }

        // Phase 2: BlockDefinition symbol Meshes
        foreach (BlockDefinition blockDef in blockDefinitions)
        {
            // Skip if no BlockInsert references this definition
            bool hasReference = blockInserts.Any(b => b.BlockDefinitionId == blockDef.Id);
            // An unreferenced definition is never drawn, so its symbol meshes are not classified.
            if (!hasReference)
                continue;


            // Determine category from the BlockInsert's RevitCategoryId, falling back to BlockDefinition's own
            Guid blockInsertCategoryId = blockDefIdToCategoryId.GetValueOrDefault(blockDef.Id);
            // The insert's category wins; the definition's own category is used only when no
            // insert carries a non-empty one.
            Guid effectiveCategoryId = blockInsertCategoryId != Guid.Empty ? blockInsertCategoryId : blockDef.RevitCategoryId;

            foreach (var entity in blockDef.Symbol)
            {
                if (entity is not Mesh mesh)
                    continue;
                // A definition used by several inserts is visited once here, so each symbol mesh
                // gets one entry, tagged with BlockDefinitionId.
                if (!ShouldClassifyMesh(mesh, materials))
                    continue;

                // Block symbols: use category only (normals may be invalid in symbol-local coords)
                SurfaceType surfaceType;
                // Unlike ClassifyMesh, there is no normal fallback, so Excluded or unmapped
                // categories end up as Other.
                if (effectiveCategoryId != Guid.Empty && categories.TryGetValue(effectiveCategoryId, out Category? cat))
                    surfaceType = MapKnownCategory(cat.NamedCategory) ?? SurfaceType.Other;
                else
                    surfaceType = SurfaceType.Other;

                classifications.Add(new MeshClassification
                {
                    MeshId = mesh.Id,
                    SurfaceType = surfaceType,
                    Source = ClassificationSource.Category,
                    BlockDefinitionId = blockDef.Id
                });
            }
        }

        return classifications;
    }

    /// <summary>
    /// Determines if a mesh has been assigned a user material and is not exempt.
    /// 1. RevitMaterialId set, known and not transmissive → classify
    /// 2. RevitMaterialId set but unknown or transmissive → skip
    /// 3. OverrideMaterialId set but not auto-created → skip
    /// 4. Neither material → skip
    /// </summary>
    private bool ShouldClassifyMesh(Mesh mesh, Dictionary<Guid, Material> materials)
    {
        // With a Revit material set, opaque and known is required; the override check below still
        // applies afterwards.
        if (mesh.RevitMaterialId != Guid.Empty)
        {
            // Branch 1/2: Has Revit material reference — skip if unknown or transmissive
            if (!materials.TryGetValue(mesh.RevitMaterialId, out Material? revitMat))
                return false;
            // Transmissive surfaces such as glass are never given an orientation class.
            if (revitMat.VisualReflectance.Transmittance > 0)
                return false;
        }
        else if (mesh.OverrideMaterialId == Guid.Empty)
        {
            // Branch 4: Neither material — skip
            return false;
        }

        // Branch 3: OverrideMaterialId set but not auto-created → skip
        if (mesh.OverrideMaterialId != Guid.Empty && !AutoOverrideIds.Contains(mesh.OverrideMaterialId))
            return false;

        // Reached when the Revit material is opaque and known with no foreign override, or when
        // only an auto-created override is set.
        return true;
    }

    /// <summary>
    /// Classifies a mesh's orientation using category first, then normal-based fallback.
    /// </summary>
    private SurfaceType ClassifyMesh(Mesh mesh, Guid categoryId, Dictionary<Guid, Category> categories, ref bool usedNormalFallback)
    {
        // Try category first
        if (categoryId != Guid.Empty && categories.TryGetValue(categoryId, out Category? category))
        {
            // A null result means the category gives no answer, and classification moves on to
            // normals.
            SurfaceType? catType = MapKnownCategory(category.NamedCategory);
            if (catType.HasValue)
                return catType.Value;
        }

        // Category unknown → fall back to normal-based classification
        return ClassifyByNormals(mesh, ref usedNormalFallback);
    }

    /// <summary>
    /// Returns null only for Excluded and for values not listed; every other category maps to a
    /// fixed type.
    /// </summary>
    private static SurfaceType? MapKnownCategory(Category.KnownCategory knownCategory)
    {
        switch (knownCategory)
        {
            case Category.KnownCategory.Shade:
                return SurfaceType.Ceiling;
            case Category.KnownCategory.Glazing:
                return SurfaceType.Ceiling;
            case Category.KnownCategory.Light:
                return SurfaceType.Floor;
            case Category.KnownCategory.Zone:
                return SurfaceType.Wall;
            case Category.KnownCategory.Obstructions:
                return SurfaceType.Other;
            case Category.KnownCategory.RoomSeparation:
                return SurfaceType.Other;
            case Category.KnownCategory.Furniture:
                return SurfaceType.Other;
            case Category.KnownCategory.Site:
                return SurfaceType.Other;
            case Category.KnownCategory.Generic:
                return SurfaceType.Other;
            case Category.KnownCategory.WindowShade:
                return SurfaceType.Other;
            case Category.KnownCategory.Planting:
                return SurfaceType.Other;
            case Category.KnownCategory.Other:
                return SurfaceType.Other;
            case Category.KnownCategory.Excluded:
            default:
                // Null, not Other, so the caller can still try the normals.
                return null;                        // excluded or unknown → try normals
        }
    }

    /// <summary>
    /// Classifies a mesh's primary surface orientation based on area-weighted vertex normals.
    /// Thresholds: avgNz &lt; -0.5 → Ceiling, avgNz &gt; +0.7 → Floor, otherwise Wall.
    /// </summary>
    private static SurfaceType ClassifyByNormals(Mesh mesh, ref bool usedNormalFallback)
    {
        // No normals means Other without setting the fallback flag, so the fallback counter is not
        // raised.
        if (mesh.Normals == null || mesh.Normals.Length == 0)
            return SurfaceType.Other;

        // Set before the area check, so degenerate geometry still counts as a normal fallback.
        usedNormalFallback = true;

        double weightedNzSum = 0;
        double totalAreaSum = 0;

        // If mesh has face indices, iterate per-triangle for area-weighted Nz
        if (mesh.Indices != null && mesh.Indices.Length >= 3 && mesh.Vertices != null && mesh.Vertices.Length > 0)
        {
            // The i + 2 bound drops a trailing partial triangle when the index count is not a
            // multiple of 3.
            for (int i = 0; i + 2 < mesh.Indices.Length; i += 3)
            {
                int i0 = mesh.Indices[i], i1 = mesh.Indices[i + 1], i2 = mesh.Indices[i + 2];
                // Only indices that are too large are skipped; a negative index would throw.
                if (i0 >= mesh.Vertices.Length || i1 >= mesh.Vertices.Length || i2 >= mesh.Vertices.Length)
                    continue;

                // Triangle area from vertex positions
                double area = ThreeD.TriangleArea(mesh.Vertices[i0], mesh.Vertices[i1], mesh.Vertices[i2]);

                // Average vertex normal Z for this triangle
                double triNzSum = 0;
                int triNzCount = 0;
                // Normals may be shorter than Vertices; only the vertices that have a normal add
                // to the triangle's average Z.
                if (i0 < mesh.Normals.Length) { triNzSum += mesh.Normals[i0].Z; triNzCount++; }
                if (i1 < mesh.Normals.Length) { triNzSum += mesh.Normals[i1].Z; triNzCount++; }
                if (i2 < mesh.Normals.Length) { triNzSum += mesh.Normals[i2].Z; triNzCount++; }

                if (triNzCount > 0)
                {
                    double triNz = triNzSum / triNzCount;
                    // Weighting by area keeps many small triangles from outweighing one large
                    // face. For example, Nz 1.0 over area 3 and Nz 0 over area 1 gives an average
                    // of 0.75, which is Floor.
                    weightedNzSum += triNz * area;
                    totalAreaSum += area;
                }
            }
        }

        // Covers meshes without indices or vertices and meshes whose triangles all have zero area,
        // which would otherwise divide by zero.
        if (totalAreaSum <= 0)
            return SurfaceType.Other;

        double weightedAvgNz = weightedNzSum / totalAreaSum;

        // The thresholds are not symmetric: below -0.5 counts as Ceiling, but Floor needs more
        // than 0.7, so for example 0.6 is Wall.
        if (weightedAvgNz < -0.5)
            return SurfaceType.Ceiling;
        if (weightedAvgNz > 0.7)
            return SurfaceType.Floor;

        return SurfaceType.Wall;
    }
}
