/*
 * Copies engine results onto the Warp document model. Reflectances go onto the materials with a
 * matching visual id. Engine spatial elements arrive either as an interop list, which becomes new
 * Warp objects, or as Warp objects that take Id and LevelId from the document's spatial element
 * with the same Guid. Either spatial path replaces the document's EngineSpatialElements list
 * wholesale.
 */
using System.Collections.Generic;
using System.Linq;
using Bratavel.EngineClasses;
using Bratavel.WarpClasses;
using SydeRa.Interop;

namespace Bratavel;

public static class ToEngineProcessing
{
    public static void UpdateMaterialReflectances(List<WarpMaterial> materials, Dictionary<System.Guid, float> reflectances)
    {
        // ToDictionary throws if two materials share a VisualId, and reflectances whose Guid
        // matches no material are skipped.
        Dictionary<System.Guid, WarpMaterial> lookup = materials.ToDictionary(m => m.VisualId, m => m);
        foreach (KeyValuePair<System.Guid, float> reflectance in reflectances)
        {
            if (lookup.TryGetValue(reflectance.Key, out WarpMaterial material))
            {
                material.CalculatedReflectance = reflectance.Value;
            }
        }
    }

    public static void UpdateEngineSpatialData(WarpRevitDocument warpDocument, EngineSpatialElementList spatialData)
    {
        // Drops any earlier engine elements in favour of a new list built from the interop data.
        warpDocument.EngineSpatialElements = MapEngineSpatialElements(spatialData);
    }

        public static void UpdateEngineSpatialData(
            WarpRevitDocument warpDocument,
            List<WarpEngineSpatialElement> engineSpatialData)
        {
            // Create a dictionary mapping each WarpSpatialElement.Guid to the WarpSpatialElement itself.
            Dictionary<System.Guid, WarpSpatialElement> completeMap = warpDocument.SpatialElements.ToDictionary(
                se => se.Guid, 
                se => se);

            // Iterate through each engine spatial element in the provided list.
            foreach (WarpEngineSpatialElement engineSE in engineSpatialData)
            {
                // Try to find the corresponding WarpSpatialElement using the dictionary.
                if (completeMap.TryGetValue(engineSE.Guid, out WarpSpatialElement warpSE))
                {
                    // Elements whose Guid is not in the document keep their existing Id and
                    // LevelId, and a repeated document Guid makes the ToDictionary above throw.
                    engineSE.Id = warpSE.Id;
                    engineSE.LevelId = warpSE.RevitLevelId;
                    
                }
            }

            // Assign the updated list to the property in the WarpRevitDocument.
            warpDocument.EngineSpatialElements = engineSpatialData;
        }

    private static List<WarpEngineSpatialElement> MapEngineSpatialElements(EngineSpatialElementList interopList)
    {
        var engineSpatialElementList = new List<WarpEngineSpatialElement>();
        
        foreach (var spatialElement in interopList.engineSpatialElements)
        {
            // Guid is not assigned in this initializer, and each vertex is converted separately
            // with MapThreeD.
            var spatialElementData = new WarpEngineSpatialElement
            {
                Id = spatialElement.Id,
                LevelId = spatialElement.levelID,
                IsBaseClosed = spatialElement.isBaseClosed,
                IsTopClosed = spatialElement.isTopClosed,
                ZTop = spatialElement.zTop,
                Polygon = new WarpPolygon
                    { Verts = spatialElement.Verts.Select(EngineInterop.MapThreeD).ToArray() }
            };
            engineSpatialElementList.Add(spatialElementData);
        }

        return engineSpatialElementList;
    }
}
