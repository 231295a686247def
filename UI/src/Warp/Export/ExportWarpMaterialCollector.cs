/*
 * Collects the Revit materials referenced by an exported element's geometry into a
 * WarpRevitDocument's material list. AddElementMaterials gathers distinct positive material ids
 * from solid faces and meshes and passes each one to AddMaterial. AddMaterial converts the
 * Material element, appends it, and then tries to attach rendering asset properties flattened by
 * ConvertAssetProperties. Failures are logged at debug level and skipped rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Microsoft.Extensions.Logging;
using Turbolift.WarpClasses;
using VelreBex.Export;

namespace Warp.Export;

internal sealed class ExportWarpMaterialCollector
{
    private readonly ILogger? logger;

    internal ExportWarpMaterialCollector(ILogger? logger)
    {
        this.logger = logger;
    }

    internal void AddElementMaterials(
        Document document,
        WarpElement warpElement,
        WarpRevitDocument warpDocument)
    {
        foreach (var materialId in GetElementMaterialIds(warpElement))
        {
            AddMaterial(document, Exporter.NewElementId(materialId), warpDocument);
        }
    }

    internal void AddMaterial(
        Document document,
        ElementId materialId,
        WarpRevitDocument warpDocument,
        Asset? asset = null)
    {
        if (document is null || warpDocument?.Materials is null || materialId == ElementId.InvalidElementId)
        {
            return;
        }

        var convertedMaterialId = Exporter.ConvertId(materialId);
        // Deduplication scans the collected list for the converted id, so a material shared by
        // many elements is added once, and the cost grows with the list.
        if (warpDocument.Materials.Any(material => material.RevitId == convertedMaterialId))
        {
            return;
        }

        try
        {
            if (document.GetElement(materialId) is not Material material)
            {
                return;
            }

            var warpMaterial = Exporter.ConvertMaterial(material);
            if (warpMaterial is null)
            {
                return;
            }

            // The material is added before asset enrichment, so a failure in the inner try still
            // keeps the base material, because that catch only logs.
            warpDocument.Materials.Add(warpMaterial);

            try
            {
                // An asset passed in by the caller wins; otherwise the material's appearance asset
                // is looked up, and a missing or non-appearance element leaves it null, which
                // skips enrichment.
                asset ??= material.AppearanceAssetId != ElementId.InvalidElementId &&
                    document.GetElement(material.AppearanceAssetId) is AppearanceAssetElement appearanceAssetElement
                    ? appearanceAssetElement.GetRenderingAsset()
                    : null;

                if (asset is not null)
                {
                    foreach (var parameter in ConvertAssetProperties(asset))
                    {
                        warpMaterial.MaterialAssetProperties.Add(parameter);
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogDebug(
                    ex,
                    "[EXPORT] Material {MaterialId} rendering asset enrichment failed; retaining base material",
                    convertedMaterialId);
            }
        }
        catch (Exception ex)
        {
            // This catch covers element lookup and conversion; the material is not added in that
            // case, so a later call with the same id tries again.
            logger?.LogDebug(ex, "[EXPORT] Skipping material {MaterialId} that failed to collect", convertedMaterialId);
        }
    }

    /// <summary>
    /// Ids keep first-seen order: face ids in solid order, then mesh ids. For example, faces 5, 7,
    /// 5 and meshes 7, 9 give [5, 7, 9]. Ids of zero or less are ignored, and a null element,
    /// geometry set or list counts as empty.
    /// </summary>
    internal static IReadOnlyList<long> GetElementMaterialIds(WarpElement warpElement)
    {
        var ids = new List<long>();
        var seen = new HashSet<long>();

        foreach (var solid in warpElement?.Geometries?.Solids ?? new List<WarpSolid>())
        {
            foreach (var face in solid?.Faces ?? new List<IWarpFace>())
            {
                if (face is not null &&
                    face.RevitMaterialId > 0 &&
                    seen.Add(face.RevitMaterialId))
                {
                    ids.Add(face.RevitMaterialId);
                }
            }
        }

        foreach (var mesh in warpElement?.Geometries?.Meshes ?? new List<WarpMesh>())
        {
            if (mesh?.RevitMaterialId > 0 && seen.Add(mesh.RevitMaterialId))
            {
                ids.Add(mesh.RevitMaterialId);
            }
        }

        return ids;
    }

    private static IReadOnlyList<WarpMaterialParameter> ConvertAssetProperties(Asset asset)
    {
        var parameters = new List<WarpMaterialParameter>();

        for (var index = 0; index < asset.Size; index++)
        {
            var assetProperty = asset.Get(index);
            // A rejected property is skipped together with all of its connected properties.
            if (!Exporter.GetPropertyAllowed(assetProperty))
            {
                continue;
            }

            var parameter = new WarpMaterialParameter
            {
                Property = Exporter.ConvertAssetProperty(assetProperty),
            };

            // The list is created only when connections exist; otherwise ConnectedProperties is
            // left unassigned.
            if (assetProperty.NumberOfConnectedProperties > 0)
            {
                parameter.ConnectedProperties = new List<WarpParameterData>();
            }

            for (var connectedIndex = 0; connectedIndex < assetProperty.NumberOfConnectedProperties; connectedIndex++)
            {
                var connectedProperty = assetProperty.GetConnectedProperty(connectedIndex);
                // A connected Asset is flattened: its allowed child properties are added, not the
                // asset itself. Any other non-null connected property is converted without the
                // allowance check.
                if (connectedProperty is Asset connectedAsset)
                {
                    for (var propertyIndex = 0; propertyIndex < connectedAsset.Size; propertyIndex++)
                    {
                        var connectedParameter = connectedAsset.Get(propertyIndex);
                        if (Exporter.GetPropertyAllowed(connectedParameter))
                        {
                            parameter.ConnectedProperties.Add(Exporter.ConvertAssetProperty(connectedParameter));
                        }
                    }
                }
                else if (connectedProperty is not null)
                {
                    parameter.ConnectedProperties.Add(Exporter.ConvertAssetProperty(connectedProperty));
                }
            }

            parameters.Add(parameter);
        }

        return parameters;
    }
}
