/*
 * Decides whether material edits are allowed. AllowChange compares two materials from the list
 * given to the constructor by transmittance and by diffuse-transmittance type. The static checks
 * gather every mesh that uses a given override material, top-level or inside a block definition's
 * symbol, and test those meshes against their Revit materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.RevitProperties;
using DomainData.Project;

namespace DomainLogic.Services;

public class MaterialsSwapLogic(List<IMaterial> revitMaterials)

{
    public bool AllowChange(Guid fromMaterialId, Guid toMaterialId)
    {
        IMaterial? fromMaterial = GetMaterial(fromMaterialId);
        IMaterial? toMaterial = GetMaterial(toMaterialId);

        // GetMaterial returns null for ids not in the constructor list, so an unknown material on
        // either side refuses the swap.
        if (fromMaterial == null || toMaterial == null)
            return false;

        // Transmissivity must match: opaque ↔ opaque or transmissive ↔ transmissive
        if (fromMaterial.VisualReflectance.Transmittance > 0 && toMaterial.VisualReflectance.Transmittance <= 0)
            return false;
        // Any transmittance above zero counts as transmissive, so 0.05 to 0 is refused above and 0
        // to 0.05 is refused here.
        if (fromMaterial.VisualReflectance.Transmittance <= 0 && toMaterial.VisualReflectance.Transmittance > 0)
            return false;

        // Diffuse type must match for transmissive materials
        if (fromMaterial.VisualReflectance.Transmittance > 0 && toMaterial.VisualReflectance.Transmittance > 0)
        {
            // Both sides are transmissive at this point, and their IsDiffuseTransmittance flags
            // must be equal in either direction.
            if (fromMaterial.VisualReflectance.IsDiffuseTransmittance && !toMaterial.VisualReflectance.IsDiffuseTransmittance)
                return false;
            if (!fromMaterial.VisualReflectance.IsDiffuseTransmittance && toMaterial.VisualReflectance.IsDiffuseTransmittance)
                return false;
        }

        return true;
    }

    private IMaterial? GetMaterial(Guid materialId)
    {
        return revitMaterials.FirstOrDefault(x => x.Id == materialId);
    }

    // Find meshes matching an override material id
    private static List<Mesh> GetMaterialsByOverride(Guid mat, IProjectData data)
    {
        List<Mesh> result = data.GetDrawingEntityType<Mesh>(x => x is Mesh m && m.OverrideMaterialId == mat).ToList();

        // Also check symbol Meshes inside BlockDefinitions
        foreach (BlockDefinition bd in data.GetEntityType<BlockDefinition>())
        {
            foreach (var e in bd.Symbol)
            {
                // A symbol mesh is added once per definition, however many inserts reference that
                // definition.
                if (e is Mesh m && m.OverrideMaterialId == mat)
                    result.Add(m);
            }
        }

        return result;
    }

    public static bool CanAddTransmittance(Guid mat, IProjectData data)
    {
        List<Mesh> meshes = GetMaterialsByOverride(mat, data);
        // An override that no mesh uses has nothing to contradict, so transmittance may be added.
        if (meshes.Count == 0)
            return true;

        foreach (Mesh m in meshes)
        {
            // No Revit material reference → cannot have transmittance
            if (m.RevitMaterialId == Guid.Empty)
                return false;

            // The Revit material must be transmissive
            Material? revitMat = data.GetEntity<Material>(m.RevitMaterialId);
            // A Revit id that resolves to no Material does not block; only a found material with
            // zero or negative transmittance does.
            if (revitMat != null && revitMat.VisualReflectance.Transmittance <= 0)
                return false;
        }

        return true;
    }

    public static bool CanEditDiffuse(Guid mat, IProjectData data)
    {
        List<Mesh> meshes = GetMaterialsByOverride(mat, data);
        // Diffuse editing is allowed only while no mesh, top-level or in a symbol, uses this
        // override.
        if (meshes.Count > 0)
            return false;
        return true;
    }
}
