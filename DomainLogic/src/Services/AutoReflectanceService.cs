/*
 * Assigns shared reflectance override materials to meshes based on the surface type an analyzer
 * gives each mesh, and can undo that assignment. ApplyOverrides classifies meshes and creates or
 * reuses one override per surface type, reusing an existing "Auto - " override of the same name.
 * It points standalone and block-definition meshes at those overrides, then regenerates
 * illuminance-driven arrangements. ResetOverrides sends those meshes back to their Revit material
 * or to an "unassigned" override and removes the Auto overrides. Both methods gather every edit
 * into one EntityChange and commit it once at the end, and block definitions are tracked together
 * with their inserts through TrackBlockDefChanged.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using System.Drawing;

namespace DomainLogic.Services;

public class AutoReflectanceService
{
    /// <summary>
    /// Project store read for entities and written through CommitChange.
    /// </summary>
    private readonly IProjectData data;

    public AutoReflectanceService(IProjectData data)
    {
        this.data = data;
    }

    /// <summary>
    /// Returns false and commits nothing when the analyzer classifies no meshes, or when only Other
    /// surfaces remain and the thresholds exclude them; otherwise commits one change and returns
    /// true.
    /// </summary>
    public bool ApplyOverrides(ReflectanceThresholds thresholds)
    {
        // 1. Find existing Auto overrides
        var existingNames = data.GetEntityType<OverrideMaterial>()
            .Where(m => m.Name.StartsWith("Auto - "))
            .ToDictionary(m => m.Name, m => m);

        // 2. Find "unassigned" settings materials
        var unassignedSettings = data.GetEntityType<OverrideMaterial>()
            .Where(m => m.Name.Contains("unassigned", StringComparison.OrdinalIgnoreCase))
            .ToList();

        // 3. Run MaterialOrientationAnalyzer
        var analyzer = new MaterialOrientationAnalyzer(data);
        // Existing Auto overrides and every material whose name contains "unassigned", in any
        // case, are placed in AutoOverrideIds before Analyze runs.
        analyzer.AutoOverrideIds = new HashSet<Guid>(
            existingNames.Values.Select(m => m.Id));
        foreach (var ua in unassignedSettings)
        {
            analyzer.AutoOverrideIds.Add(ua.Id);
        }
        var classifications = analyzer.Analyze();

        if (classifications.Count == 0)
        {
            return false;
        }

        // Filter out "Other" if IncludeOther is false
        if (!thresholds.IncludeOther)
        {
            classifications = classifications
                .Where(c => c.SurfaceType != SurfaceType.Other)
                .ToList();
        }

        // Checked a second time because the Other filter can empty a list that was not empty.
        if (classifications.Count == 0)
        {
            return false;
        }

        // 4. Create EntityChange
        var change = new EntityChange()
        {
            ApplyChangeWatchers = false,
            Label = "Auto-Assign Reflectance"
        };

        // Get distinct surface types from classifications
        var distinctSurfaceTypes = classifications
            .Select(c => c.SurfaceType)
            .Distinct();

        // Create/get OverrideMaterials keyed by SurfaceType
        var overrideBySurfaceType = new Dictionary<SurfaceType, OverrideMaterial>();
        // Overrides created in this run are tracked as added, and reused ones as changed; together
        // they form the changed-materials hint for layout regeneration.
        var newOverrides = new List<OverrideMaterial>();
        var existingOverridesToUpdate = new List<OverrideMaterial>();

        foreach (var st in distinctSurfaceTypes)
        {
            var name = AutoOverrideNames.ForSurfaceType(st);
            // Reflectance is truncated to a whole percent: a threshold of 0.857 gives 85, so the
            // reuse path stores 0.85f and the constructor receives 85.
            var defaultRef = (int)(thresholds.GetReflectance(st) * 100);
            // Reuse happens only when an Auto override's full name equals the generated name;
            // duplicate Auto names would already have made ToDictionary throw.
            if (existingNames.TryGetValue(name, out var existing))
            {
                // Update existing override: set UserReflectance directly and refresh color
                existing.VisualReflectance.UserReflectance = defaultRef / 100f;
                existing.Color = GetAutoColor(st);
                // Every distinct surface type gets an entry here, so the lookups in steps 5 and 6
                // cannot miss.
                overrideBySurfaceType[st] = existing;
                existingOverridesToUpdate.Add(existing);
            }
            else
            {
                // Create new override with its reflectance and color
                var mat = new OverrideMaterial(name, defaultRef)
                {
                    Color = GetAutoColor(st),
                };
                overrideBySurfaceType[st] = mat;
                newOverrides.Add(mat);
            }
        }

        // Track new overrides for add
        if (newOverrides.Count > 0)
        {
            change.TrackAdded(newOverrides.ToArray());
        }

        // Track existing overrides for change (reflectance + color updated)
        if (existingOverridesToUpdate.Count > 0)
        {
            change.TrackChanged(existingOverridesToUpdate.ToArray());
        }

        // 5. Apply to standalone meshes
        var changedMeshes = new List<Mesh>();
        // Meshes without a BlockDefinitionId are standalone; a mesh id that no longer resolves is
        // skipped.
        foreach (var classification in classifications.Where(c => c.BlockDefinitionId == null))
        {
            var mesh = data.GetEntity<Mesh>(classification.MeshId);
            if (mesh == null)
            {
                continue;
            }
            var nmat = overrideBySurfaceType[classification.SurfaceType];
            mesh.OverrideMaterialId = nmat.Id;
            // The mesh colour copies the override's VisualColor so the display follows the new
            // assignment.
            mesh.Color = nmat.VisualColor;
            changedMeshes.Add(mesh);
        }

        if (changedMeshes.Count > 0)
        {
            change.TrackChanged(changedMeshes.ToArray());
        }

        // 6. Apply to BlockDefinitions
        foreach (var group in classifications
            .Where(c => c.BlockDefinitionId != null)
            .GroupBy(c => c.BlockDefinitionId!.Value))
        {
            var blockDef = data.GetEntity<BlockDefinition>(group.Key);
            if (blockDef == null)
            {
                continue;
            }

            // Build lookup: mesh ID → classification
            var meshToClassification = group.ToDictionary(c => c.MeshId, c => c);

            // Only classified meshes of this symbol are reassigned, and the block is tracked only
            // if at least one was; ToDictionary above throws if a mesh id appears twice in the
            // group.
            bool anyMeshChanged = false;
            foreach (var entity in blockDef.Symbol)
            {
                if (entity is not Mesh mesh)
                {
                    continue;
                }

                if (!meshToClassification.TryGetValue(mesh.Id, out var cls))
                {
                    continue;
                }

                var nmat = overrideBySurfaceType[cls.SurfaceType];
                mesh.OverrideMaterialId = nmat.Id;
                mesh.Color = nmat.VisualColor;
                anyMeshChanged = true;
            }

            if (anyMeshChanged)
            {
                TrackBlockDefChanged(change, blockDef);
            }
        }

        // 7. Regenerate smart layouts with the new/updated OverrideMaterials and changed Meshes
        var changedMaterials = newOverrides.Concat(existingOverridesToUpdate).ToArray();
        // changedMeshes holds only standalone meshes, not meshes edited inside block definitions.
        // Regeneration runs after every assignment and before the commit, so arrangements join the
        // same change.
        RegenerateSmartLayouts(change, changedMaterials, changedMeshes);

        // Commit
        data.CommitChange(change);
        return true;
    }

    /// <summary>
    /// Regenerate arrangements that have calculated lux values,
    /// passing a RoomReflectanceInferrer as a generation hint.
    /// </summary>
    private void RegenerateSmartLayouts(IEntityChange change,
        IEnumerable<IMaterial> changedMaterials,
        IEnumerable<Mesh> changedMeshes)
    {
        // Only arrangements whose settings request a positive average illuminance are regenerated;
        // all others are left untouched.
        var arrangements = data.GetDrawingEntityType<Arrangement>(
            x => x is Arrangement a && a.Settings.AverageIlluminance > 0).ToArray();
        if (arrangements.Length == 0)
        {
            return;
        }
        // One inferrer, built from the changed materials and meshes, is shared by every
        // arrangement regenerated here.
        var inferrer = new RoomReflectanceInferrer(data, changedMaterials, changedMeshes);

        foreach (var arrangement in arrangements)
        {
            arrangement.Generate(data, inferrer: inferrer);
            change.TrackChanged(arrangement);
        }
    }

    /// <summary>
    /// Returns false when no "Auto - " override exists; otherwise it removes all of them and
    /// returns true, even if no mesh used them.
    /// </summary>
    public bool ResetOverrides()
    {
        var autoOverrides = data.GetEntityType<OverrideMaterial>()
            .Where(m => m.Name.StartsWith("Auto - "))
            .ToList();

        if (autoOverrides.Count == 0)
        {
            return false;
        }

        var change = new EntityChange()
        {
            ApplyChangeWatchers = false,
            Label = "Reset Auto Reflectances"
        };

        var autoIds = new HashSet<Guid>(autoOverrides.Select(m => m.Id));
        // Fallback target for meshes without a usable Revit material; the first name match is
        // used, and it may be null.
        var unassignedMat = data.GetEntityType<OverrideMaterial>()
            .FirstOrDefault(m => m.Name.Contains("unassigned", StringComparison.OrdinalIgnoreCase));

        // Revit materials indexed by Id for the lookups in RestoreMeshMaterial.
        var revitMaterials = data.GetEntityType<Material>()
            .ToDictionary(m => m.Id);

        // Restore block definition meshes
        var blockDefs = data.GetEntityType<BlockDefinition>().ToList();
        // Every block definition is scanned, since any symbol mesh may point at an Auto override.
        foreach (var blockDef in blockDefs)
        {
            bool changed = false;
            foreach (var entity in blockDef.Symbol)
            {
                if (entity is Mesh mesh && autoIds.Contains(mesh.OverrideMaterialId))
                {
                    RestoreMeshMaterial(mesh, unassignedMat, revitMaterials);
                    changed = true;
                }
            }

            if (changed)
            {
                TrackBlockDefChanged(change, blockDef);
            }
        }

        // Standalone meshes: remove Auto overrides
        var changedMeshes = data.GetEntityType<Mesh>()
            .Where(m => autoIds.Contains(m.OverrideMaterialId))
            .ToList();

        foreach (var mesh in changedMeshes)
        {
            RestoreMeshMaterial(mesh, unassignedMat, revitMaterials);
        }

        if (changedMeshes.Count > 0)
        {
            change.TrackChanged(changedMeshes.ToArray());
            // Layouts are regenerated only when standalone meshes changed, and with no changed
            // materials because the Auto overrides are being removed rather than edited.
            RegenerateSmartLayouts(change, Array.Empty<IMaterial>(), changedMeshes);
        }

        // Track removed OverrideMaterials
        change.TrackRemoved(autoOverrides.ToArray());

        // The removal is tracked after all meshes have been pointed away from the Auto overrides,
        // and everything commits as one change.
        data.CommitChange(change);
        return true;
    }

    /// <summary>
    /// Three outcomes: a known Revit material clears the override and takes that material's colour;
    /// with no usable Revit material but an unassigned override, that override and its colour are
    /// assigned; with neither, the override is cleared and the colour falls back to gray.
    /// </summary>
    private void RestoreMeshMaterial(Mesh mesh, OverrideMaterial? unassignedMat,
        Dictionary<Guid, Material> revitMaterials)
    {
        revitMaterials.TryGetValue(mesh.RevitMaterialId, out var revMat);

        // A Guid.Empty id counts as having no Revit material.
        if (mesh.RevitMaterialId == Guid.Empty || revMat == null)
        {
            // No valid revit material → restore to "unassigned" settings
            if (unassignedMat != null)
            {
                mesh.OverrideMaterialId = unassignedMat.Id;
                mesh.Color = unassignedMat.VisualColor;
                return;
            }
        }

        // Clear override → use mesh's revit material
        mesh.OverrideMaterialId = Guid.Empty;
        mesh.Color = revMat?.VisualColor ?? Color.Gray;
    }

    /// <summary>
    /// Track a BlockDefinition change and also track all BlockInserts referencing it
    /// so the grid refreshes the visible instances.
    /// </summary>
    private void TrackBlockDefChanged(EntityChange changed, BlockDefinition blockDef)
    {
        // Inserts are found by definition id among all BlockInserts in the project data.
        var inserts = data.GetEntityType<BlockInsert>()
            .Where(b => b.BlockDefinitionId == blockDef.Id)
            .ToArray();

        // Force each insert to observe the modified definition BEFORE tracking.
        foreach (var insert in inserts)
        {
            insert.BlockDefinition = blockDef;
        }

        // Track inserts first, then the definition
        changed.TrackChanged(inserts);
        changed.TrackChanged([blockDef]);
    }

    /// <summary>
    /// Get color for an auto override surface type.
    /// </summary>
    private static Color GetAutoColor(SurfaceType surfaceType)
    {
        // Fixed opaque colours per surface type; Other and any type without its own arm share the
        // last colour.
        return surfaceType switch
        {
            SurfaceType.Ceiling => Color.FromArgb(255, 195, 205, 220),
            SurfaceType.Wall => Color.FromArgb(255, 140, 145, 140),
            SurfaceType.Floor => Color.FromArgb(255, 80, 70, 60),
            _ => Color.FromArgb(255, 130, 140, 115)
        };
    }
}
