/*
 * Copies engine-side results into Warp model objects in place. Reflectances go onto materials
 * matched by visual id. Spatial elements are stored on the document, either mapped from an interop
 * list or given ids from the document's spatial elements matched by Guid.
 */
using Turbolift.WarpClasses;
using SydeRa.Interop;
using Turbolift.EngineClasses;

namespace Turbolift
{
    public static class ToEngineProcessing
    {
        public static void UpdateMaterialReflectances(List<WarpMaterial> materials, Dictionary<Guid, float> reflectances)
        {
            // ToDictionary throws if two materials share a VisualId.
            var materialDict = materials.ToDictionary(m => m.VisualId, m => m);

            foreach (var kvp in reflectances)
            {
                // Reflectance entries whose key matches no material are skipped.
                if (materialDict.TryGetValue(kvp.Key, out var material))
                {
                    material.CalculatedReflectance = kvp.Value;
                }
            }
        }

        public static void UpdateEngineSpatialData(WarpRevitDocument warpDocument, EngineSpatialElementList spatialData)
        {
            warpDocument.EngineSpatialElements = MapEngineSpatialElements(spatialData);
        }

        public static void UpdateEngineSpatialData(WarpRevitDocument warpDocument, List<WarpEngineSpatialElement> engineSpatialData)
        {
            // Throws on duplicate spatial-element Guids. Engine elements with no matching Guid
            // keep their own Id and LevelId.
            var spatialElementDict = warpDocument.SpatialElements.ToDictionary(se => se.Guid, se => se);

            foreach (var engineElement in engineSpatialData)
            {
                if (spatialElementDict.TryGetValue(engineElement.Guid, out var spatialElement))
                {
                    engineElement.Id = spatialElement.Id;
                    engineElement.LevelId = spatialElement.RevitLevelId;
                }
            }

            // The passed list itself is stored, so later changes the caller makes to it show up in
            // the document.
            warpDocument.EngineSpatialElements = engineSpatialData;
        }

        private static List<WarpEngineSpatialElement> MapEngineSpatialElements(EngineSpatialElementList interopList)
        {
            var result = new List<WarpEngineSpatialElement>();

            // Each interop element becomes one Warp element, in the same order, with its vertices
            // converted by EngineInterop.MapThreeD.
            foreach (var element in interopList.engineSpatialElements)
            {
                var mappedElement = new WarpEngineSpatialElement
                {
                    Id = element.Id,
                    LevelId = element.levelID,
                    IsBaseClosed = element.isBaseClosed,
                    IsTopClosed = element.isTopClosed,
                    ZTop = element.zTop,
                    Polygon = new WarpPolygon
                    {
                        Verts = element.Verts.Select(EngineInterop.MapThreeD).ToArray()
                    }
                };
                result.Add(mappedElement);
            }

            return result;
        }
    }
}
