/*
 * Converts values between the SydeRa interop types and the Warp document model, and writes engine
 * calculation results back into a WarpDesignerDocument. UpdateFromEngineResults first resets every
 * calc grid to Uncalculated. It then finds each result's grid by Guid and stores only Total
 * Illuminance point values, under a key taken from the active scene. Grids that receive a total
 * result become Calculated; all others stay Uncalculated. UUID conversions are delegated to
 * UuidConverter.
 */
using Serilog;
using System;
using Turbolift.WarpClasses;
using System.Linq;

namespace WarpBridge.Engine
{
    internal static class EngineInterop
    {
        internal static WarpXYZ MapThreeD(SydeRa.Interop.ThreeD threeD)
        {
            return new WarpXYZ { X = threeD.X, Y = threeD.Y, Z = threeD.Z };
        }

        internal static SydeRa.Interop.Uuid MapGuid(Guid guid)
        {
            return UuidConverter.MapGuid(guid);
        }

        internal static Guid MapUuid(SydeRa.Interop.Uuid uuid)
        {
            return UuidConverter.MapUuid(uuid);
        }
        internal static SydeRa.Interop.Uuid MapBytesToUuid(byte[] bytes)
        {
            return UuidConverter.MapBytesToUuid(bytes);
        }

        internal static void UpdateFromEngineResults(WarpDesignerDocument warpDocument, SydeRa.Interop.CalcResults calcGridResults)
        {
            // Use active scene's id as the key for Total Illuminance values
            Guid? activeScene = warpDocument.ActiveScene;
            // When ActiveScene is null or matches no scene definition, the key falls back to the
            // "Total Illuminance" label from MapCalcSubType, so values are still stored under a
            // fixed string.
            string activeSceneString = warpDocument.SceneDefinitions.FirstOrDefault(x => x.Id == activeScene)?.Id.ToString() ??
                MapCalcSubType(SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeTotal);

            // Clear status for all calc grids
            warpDocument.CalcGrids.ForEach(x => x.CalcStatus = CalcStatus.Uncalculated);

            // Now for the calculation results
            foreach (var calcGridResult in calcGridResults.calcGridResults)
            {
                // Map from Uuid to Guid and then a Dictionary to find what we are looking for
                var guid = MapUuid(calcGridResult.calcGridUUID);
                // The lookup is rebuilt for each result; ToDictionary throws if two calc grids
                // share a Guid.
                var dict = warpDocument.CalcGrids.ToDictionary(x => x.Guid, x => x);

                // is it there?
                if (!dict.ContainsKey(guid))
                {
                    // A missing grid aborts the whole update after all statuses were already
                    // reset, so grids handled earlier keep their new values while later ones stay
                    // Uncalculated.
                    throw new ArgumentOutOfRangeException($"Calc Grid {guid} not found");
                }

                // Is it there, really?
                var calcGrid = dict[guid];
                if (calcGrid == null)
                {
                    throw new NullReferenceException($"Calc Grid {guid} exists but is null");
                }

                // Direct and interreflected results map to their own types but are not stored; an
                // unknown subtype throws here.
                PointValueTypes subType = MapCalcSubTypeToPointValueTypes(calcGridResult.calcSubType);

                // Save data only for Total Illuminance
                if (subType == PointValueTypes.TotalIlluminance)
                {
                    // Save it for now
                    for (int i = 0; i < calcGridResult.Values?.Length; i++)
                    {
                        // Store the value under the active scene's id
                        calcGrid.CalcPoints[i].SetValue(activeSceneString, calcGridResult.Values[i]);
                    }
                    // Values are matched to CalcPoints by position. A null Values array skips the
                    // loop, because comparing with null is false, yet the grid is still marked
                    // Calculated.
                    calcGrid.CalcStatus = CalcStatus.Calculated;
                }
            }
        }

        /// <summary>
        /// Gives the display label for a subtype; the update only uses the Total label, as the
        /// fallback scene key.
        /// </summary>
        private static string MapCalcSubType(SydeRa.Interop.CalcGridCalcSubType calcSubType)
        {
            switch (calcSubType)
            {
                case SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeDirect:
                    return "Direct Illuminance";

                case SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeInterreflected:
                    return "Indirect Illuminance";

                case SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeTotal:
                    return "Total Illuminance";

                default:
                    throw new Exception($"Unknown CalcGridCalcSubType: {calcSubType}");
            }
        }
        private static PointValueTypes MapCalcSubTypeToPointValueTypes(SydeRa.Interop.CalcGridCalcSubType calcSubType)
        {
            switch (calcSubType)
            {
                case SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeDirect:
                    return PointValueTypes.DirectIlluminance;

                case SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeInterreflected:
                    return PointValueTypes.IndirectIlluminance;

                case SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeTotal:
                    return PointValueTypes.TotalIlluminance;

                default:
                    throw new Exception($"Unknown CalcGridCalcSubType: {calcSubType}");
            }
        }


    }
}
