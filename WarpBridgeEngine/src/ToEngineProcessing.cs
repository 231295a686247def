/*
 * Puts engine spatial data on a WarpRevitDocument, either by mapping an interop list into new
 * elements or by taking a given list and filling each element's Id and level from the document's
 * spatial element with the same Guid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Turbolift.WarpClasses;
using SydeRa.Interop;

namespace WarpBridge.Engine
{
    internal static class ToEngineProcessing
    {
        internal static void UpdateEngineSpatialData (
            WarpRevitDocument warpDocument,
            EngineSpatialElementList spatialData)
        {
            warpDocument.EngineSpatialElements = MapEngineSpatialElements(spatialData);
        }
        internal static void UpdateEngineSpatialData(
            WarpRevitDocument warpDocument,
            List<WarpEngineSpatialElement> engineSpatialData)
        {
            // ToDictionary throws ArgumentException when two document spatial elements share a
            // Guid.
            Dictionary<Guid, WarpSpatialElement> warpSpatialDict = warpDocument.SpatialElements.ToDictionary(se => se.Guid, se => se);
            foreach (WarpEngineSpatialElement engineSpatialElement in engineSpatialData)
            {
                // An element with no matching Guid is kept as it is, not dropped.
                if (warpSpatialDict.TryGetValue(engineSpatialElement.Guid, out WarpSpatialElement warpSpatialElement))
                {
                    // Update WarpEngineSpatialElement properties from corresponding WarpSpatialElement
                    engineSpatialElement.Id = warpSpatialElement.Id;
                    engineSpatialElement.LevelId = warpSpatialElement.RevitLevelId;
                }
            }
            // The list passed in becomes the document's list, so the caller and the document share
            // the same list and elements.
            warpDocument.EngineSpatialElements = engineSpatialData;
        }
        // Interop data maps to internal classes

        private static List<WarpEngineSpatialElement> MapEngineSpatialElements(EngineSpatialElementList interopList)
        {
            var list = new List<WarpEngineSpatialElement>();
            // Keeps the order of the interop list, and each vertex is converted through
            // EngineInterop.MapThreeD.
            foreach (var item in interopList.engineSpatialElements)
            {
                var internalItem = new WarpEngineSpatialElement
                {
                    Id = item.Id,
                    LevelId = item.levelID,
                    IsBaseClosed = item.isBaseClosed,
                    IsTopClosed = item.isTopClosed,
                    ZTop = item.zTop,
                    Polygon = new WarpPolygon
                    {
                        Verts = item.Verts
                                    .Select(EngineInterop.MapThreeD)
                                    .ToArray()
                    }
                };
                list.Add(internalItem);
            }
            return list;
        }

    }
}
