/*
 * Converts the add-in's Warp document model into the protobuf messages the lighting engine reads,
 * and writes engine results back. ToEngineProjectContainer walks a Revit document into levels,
 * materials, element geometry, spatial elements and categories, sharing one ProjectMap so material
 * and internal IDs agree. ToEngineCalculationScenario maps photometry first, then luminaires, calc
 * grids, one localized spatial region and the calc mode. Coordinates pass through MapThreeD, which
 * rejects values that don't fit a float, and faces through MapFace, which falls back to a triangle
 * mesh for unsupported types. UpdateFromEngineResults stores total illuminance on calc points;
 * FromRenderingOutput serializes a rendering into a blob.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ProtoBuf;
using Serilog;
using Turbolift.WarpClasses;
using SydeRa.Interop;
using Edge = SydeRa.Interop.Edge;
using Mesh = SydeRa.Interop.Mesh;
#pragma warning disable CS0162

namespace Turbolift.EngineClasses;

/// <summary>
///     Handles all interoperation with the WarpEngine API using protobuf-net
/// </summary>
public static class EngineInterop
{
    /// <summary>
    /// Narrows each double coordinate to float and throws OverflowException when any component ends
    /// up NaN or infinite. For example, an X of 1e39 is beyond float's range of about 3.4e38, so it
    /// casts to positive infinity and throws. A value of 1e-50 silently becomes 0, and a NaN input
    /// also throws. Every vertex, normal, boundary point and calc point sent to the engine goes
    /// through this check, so one bad coordinate aborts the mapping unless a caller catches it, as
    /// MapLuminaireDefinitions does.
    /// </summary>
    internal static ThreeD MapThreeD(WarpXYZ warpXYZ)
    {
        // check for overflow
        var check = new ThreeD
        {
            X = (float)warpXYZ.X,
            Y = (float)warpXYZ.Y,
            Z = (float)warpXYZ.Z
        };

        // Now check if any of the floats are not a number or infinity
        if (float.IsNaN(check.X) ||
            float.IsInfinity(check.X) ||
            float.IsNaN(check.Y) ||
            float.IsInfinity(check.Y) ||
            float.IsNaN(check.Z) ||
            float.IsInfinity(check.Z))
            throw new OverflowException("Overflow occurred while converting WarpXYZ to ThreeD.");

        return check;
    }

    /// <summary>
    /// Reverse direction: float components widen to the double-based WarpXYZ exactly, so no check
    /// is needed.
    /// </summary>
    internal static WarpXYZ MapThreeD(ThreeD threeD)
    {
        return new WarpXYZ { X = threeD.X, Y = threeD.Y, Z = threeD.Z };
    }

    /// <summary>
    /// Same narrowing as MapThreeD but without the finite check, so an out-of-range component
    /// arrives as float infinity instead of throwing; for example, 1e40 becomes +Infinity.
    /// MapExtents relies on this for model extents.
    /// </summary>
    static ThreeD MapThreeD_ToInfinity(WarpXYZ warpXYZ)
    {
        return new ThreeD
        {
            X = (float)warpXYZ.X,
            Y = (float)warpXYZ.Y,
            Z = (float)warpXYZ.Z
        };
    }

    /// <summary>
    /// Copies BasisX, BasisY, BasisZ and Origin into M1 to M4 in that order, each through the
    /// checked MapThreeD, so a non-finite transform component throws.
    /// </summary>
    static TransformationMatrix MapTransform(WarpTransform warpTransform)
    {
       return new TransformationMatrix
        {
            M1 = MapThreeD(warpTransform.BasisX),
            M2 = MapThreeD(warpTransform.BasisY),
            M3 = MapThreeD(warpTransform.BasisZ),
            M4 = MapThreeD(warpTransform.Origin)
        };
    }

    /// <summary>
    /// Builds a rotation about the Z axis with cosine and sine in the first two basis vectors. At
    /// 90 degrees BasisX is roughly (0, 1, 0) and BasisY roughly (-1, 0, 0), with tiny
    /// floating-point residue instead of exact zeros. Origin is left at its default.
    /// </summary>
    static WarpTransform RotateZ(double rotationAngleInDegrees)
    {
        // Degrees to radians, so 180 degrees gives π.
        var radians = rotationAngleInDegrees * (Math.PI / 180);
        return new WarpTransform
        {
            BasisX = new WarpXYZ(Math.Cos(radians), Math.Sin(radians), 0),
            BasisY = new WarpXYZ(-Math.Sin(radians), Math.Cos(radians), 0),
            BasisZ = new WarpXYZ(0, 0, 1)
        };
    }

    /// <summary>
    ///     Explicit layout struct to overlay a Guid over two 64-bit fields
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct GuidMap
    {
        /// <summary>
        /// The Guid's 16 bytes are overlaid by two ulongs, so writing one view and reading the
        /// other reinterprets the same bits in the machine's byte order without any per-byte
        /// copying.
        /// </summary>
        [FieldOffset(0)] public Guid guid;
        /// <summary>
        /// Shares offset 0 with guid: the first eight bytes of its in-memory layout.
        /// </summary>
        [FieldOffset(0)] public ulong Low64;
        /// <summary>
        /// Offset 8: the remaining eight bytes of the Guid.
        /// </summary>
        [FieldOffset(8)] public ulong High64;
    }

    /// <summary>
    /// Splits a Guid into the engine's two-part Uuid through the overlay. MapUuid reverses it, so
    /// MapUuid(MapGuid(g)) returns g, which lets engine IDs be looked up in dictionaries keyed by
    /// document Guids.
    /// </summary>
    public static Uuid MapGuid(Guid guid)
    {
        var map = new GuidMap { guid = guid };
        return new Uuid
        {
            Low64 = map.Low64,
            High64 = map.High64
        };
    }

    /// <summary>
    /// Rebuilds the Guid by writing both halves into the overlay and reading it back as a Guid.
    /// </summary>
    public static Guid MapUuid(Uuid uuid)
    {
        var map = new GuidMap()
        {
            Low64 = uuid.Low64,
            High64 = uuid.High64
        };
        return map.guid;
    }

    /// <summary>
    ///     Map a byte array onto the high and low parts of a Uuid
    /// </summary>
    public static Uuid MapBytesToUuid(byte[] bytes)
    {
        // Exactly 16 bytes are required; any other length, including an empty array, throws before
        // anything is read.
        if (bytes.Length != 16)
            throw new ArgumentException("Byte array must exactly 16 bytes long.", nameof(bytes));

        // BitConverter reads bytes 0-7 and 8-15 in the machine's byte order.
        return new Uuid
        {
            Low64 = BitConverter.ToUInt64(bytes, 0),
            High64 = BitConverter.ToUInt64(bytes, 8)
        };
    }

    /// <summary>
    /// Pairs each changed surface ID with the InternalID of the first material whose VisualId
    /// equals the dictionary's Guid. EngineHelpers.DefaultMaterialID is used when no material
    /// matches or the match yields no InternalID. A null dictionary returns an empty list, and
    /// numSurfaces is left at its initial value.
    /// </summary>
    public static SurfaceMapList MapSurfaceReflectanceChangeList(Dictionary<long, Guid>? changedSurfaces,
        List<WarpMaterial> materials)
    {
        var result = new SurfaceMapList();

        if (changedSurfaces != null)
        {
            foreach (var kvp in changedSurfaces)
            {
                var thisMap = new SurfaceMapEntry
                {
                    surfaceID = kvp.Key,
                    materialID = materials.FirstOrDefault(m => m.VisualId == kvp.Value)?.InternalID ?? EngineHelpers.DefaultMaterialID
                };
                result.surfaceMaps.Add(thisMap);
            }

            // The engine messages carry an explicit count beside each repeated field. Here and in
            // every mapper below, the count is set after the list is complete, so it equals the
            // number of entries actually added.
            result.numSurfaces = result.surfaceMaps.Count;
        }


        return result;
    }


    /// <summary>
    /// Assembles a calculation request from the designer document; throws for a null document.
    /// </summary>
    public static CalculationScenario ToEngineCalculationScenario(WarpDesignerDocument warpDesignerDocument,
        WarpRevitDocumentMetadata warpMetadata)
    {
        if (warpDesignerDocument == null) throw new ArgumentNullException(nameof(warpDesignerDocument));

        // Definitions must be assigned before MapLuminaires runs, because luminaire mapping reads
        // calcScenario.luminaireDefinitions to drop instances whose definition failed to map.
        var calcScenario = new CalculationScenario
        {
            luminaireDefinitions = MapLuminaireDefinitions(warpDesignerDocument.PhotometryDefinitions)
        };

        // PHOTOMETRY INSTANCES - THIS IS A CHANGE FROM WARPCAD!!!
        calcScenario.Luminaires = MapLuminaires(calcScenario, warpDesignerDocument);

        // CALC GRIDS + POINTS
        calcScenario.calcGrids = MapCalcGrids(warpDesignerDocument);

        // SPATIAL DATA - tested
        calcScenario.localCalcRegion = MapLocalizedCalcSpatialData(warpDesignerDocument.Faces);

        // CALC MODE
        calcScenario.calcMode = MapCalcMode(warpMetadata.CalcMode);

        return calcScenario;
    }

    /// <summary>
    /// Wraps all supplied faces in one space-type spatial element with Id and levelID 0, each
    /// mapped through MapSpatialFace without a ProjectMap. An empty face list returns null rather
    /// than an empty list, so localCalcRegion is then unset.
    /// </summary>
    static SpatialElementList MapLocalizedCalcSpatialData(List<IWarpFace> faces)
    {
        if (faces.Count > 0)
        {
            var result = new SpatialElementList();
            var space = SpatialElementType.SpatialelementTypeSpace;
            var spatial = new SpatialElement
            {
                spatialElementType = space,
                Id = 0,
                levelID = 0
            };

            foreach (var face in faces) spatial.Faces.Add(MapSpatialFace(face));

            spatial.numFaces = spatial.Faces.Count;

            result.spatialElements.Add(spatial);
            result.numSpatialElements = result.spatialElements.Count;

            return result;
        }

        return null;
    }

    private static CalcGridList MapCalcGrids(WarpDesignerDocument doc)
    {
        var result = new CalcGridList();
        var warpCalcGrids = doc.CalcGrids;
        var activeScene = doc.ActiveScene;
        var warpSceneDefinitions = doc.SceneDefinitions;
        // Scene filtering applies only when an active scene ID is set and at least one scene
        // exists. A grid is kept when filtering is off, when the active ID matches no scene, or
        // when that scene reports the grid's Guid as included. For example, an ActiveScene with an
        // empty SceneDefinitions keeps every grid.
        var isInSceneModeSet = activeScene.HasValue && warpSceneDefinitions.Any();
        var scene = isInSceneModeSet
            ? warpSceneDefinitions.FirstOrDefault(x => x.Id == activeScene)
            : null;
        foreach (var warpCalcGrid in warpCalcGrids)
            if (!isInSceneModeSet || scene == null || scene.InScene(warpCalcGrid.Guid))
                result.calcGrids.Add(MapCalcGrid(warpCalcGrid));

        result.numCalcGrids = result.calcGrids.Count;
        return result;
    }

    /// <summary>
    /// Calc points are sent in list order; UpdateFromEngineResults later writes result values back
    /// onto CalcPoints by that same position.
    /// </summary>
    private static CalcGrid MapCalcGrid(WarpCalcGrid warpCalcGrid)
    {
        var result = new CalcGrid();

        //BOUNDARY
        result.Uuid = MapGuid(warpCalcGrid.Guid);
        result.calculationType = MapCalculationType(warpCalcGrid.CalcType);
        result.Normal = MapThreeD(warpCalcGrid.Normal);
        result.boundaryType = MapBoundaryType(warpCalcGrid.BoundaryType);

        // Boundary vertices use the checked conversion, so one non-finite vertex throws for the
        // whole grid.
        foreach (var warpVert in warpCalcGrid.Verts) result.boundaryVerts.Add(MapThreeD(warpVert));

        result.numBoundaryVerts = result.boundaryVerts.Count;

        foreach (var warpCalcPoint in warpCalcGrid.CalcPoints) result.calcPoints.Add(MapCalcPoint(warpCalcPoint));

        result.numCalcPts = result.calcPoints.Count;
        return result;
    }

    static ThreeD MapCalcPoint(WarpCalcPoint warpCalcPoint)
    {
        return MapThreeD(warpCalcPoint.Location);
    }


    /// <summary>
    /// Only polygon and polyline boundaries have engine equivalents; any other enum value throws.
    /// </summary>
    internal static CalcGridBoundaryType MapBoundaryType(GridBoundaryType boundaryType)
    {
        return boundaryType switch
        {
            GridBoundaryType.POLYGON => CalcGridBoundaryType.CgBoundaryPolygon,
            GridBoundaryType.POLYLINE => CalcGridBoundaryType.CgBoundaryLine,
            _ => throw new ArgumentOutOfRangeException(nameof(boundaryType), boundaryType, null)
        };
    }

    /// <summary>
    /// The five calc types map one-to-one; an unlisted value throws rather than falling back to a
    /// default.
    /// </summary>
    static CalcGridCalcType MapCalculationType(GridCalcType calcType)
    {
        return calcType switch
        {
            GridCalcType.NORMAL => CalcGridCalcType.CgCalctypeNormal,
            GridCalcType.TVILLUMINANCE => CalcGridCalcType.CgCalctypeTvillum,
            GridCalcType.MAXILLUMINANCE => CalcGridCalcType.CgCalctypeMaxillum,
            GridCalcType.UGR => CalcGridCalcType.CgCalctypeUgr,
            GridCalcType.SPHERICAL => CalcGridCalcType.CgCalctypeSpherical,
            _ => throw new ArgumentOutOfRangeException(nameof(calcType), calcType, null)
        };
    }

    static LuminaireList MapLuminaires(CalculationScenario scenario, WarpDesignerDocument doc)
    {
        // Chooses the luminaire mapping by document version. Versions strictly above 1.0.2, such
        // as 1.0.3 or 1.1, use scene-aware mapping through luminaire definitions; 1.0.2 and below
        // use the flat mapping. A version string that System.Version cannot parse throws.
        var thisVersion = new Version(doc.Version);
        var scenarioBasedVersion = new Version("1.0.2");
        if (thisVersion > scenarioBasedVersion)
            return MapLuminairesInScene(scenario, doc);
        else
            return MapLuminaires_v1_0_2(scenario, doc.LuminaireInstances);
    }

    /// <summary>
    /// Expands each luminaire instance into one engine luminaire per photometry instance in its
    /// definition. An instance is skipped when scene filtering excludes its definition, or when its
    /// definition Guid is absent from doc.LuminaireDefinitions. A single photometry is skipped when
    /// its PhotometryGuid has no successfully mapped engine definition.
    /// </summary>
    static LuminaireList MapLuminairesInScene(CalculationScenario scenario, WarpDesignerDocument doc)
    {
        var warpLuminaireInstances = doc.LuminaireInstances;
        var warpPhotometryDefinitions = doc.LuminaireDefinitions;
        var activeScene = doc.ActiveScene;
        var warpSceneDefinitions = doc.SceneDefinitions;
        var isInSceneModeSet = activeScene.HasValue && warpSceneDefinitions.Any();
        var scene = isInSceneModeSet
            ? warpSceneDefinitions.FirstOrDefault(x => x.Id == activeScene)
            : null;
        // ToDictionary throws on duplicate Guids, so luminaire definitions must be unique.
        var luminaireDefinitions = warpPhotometryDefinitions.ToDictionary(x => x.Guid, x => x);
        // Converts engine Uuids back to Guids so photometry Guids can be checked against
        // definitions that survived MapLuminaireDefinitions.
        var mappedDefinitions = scenario.luminaireDefinitions.luminaireDefinitions.ToDictionary(x => MapUuid(x.Id), x => x);
        var result = new LuminaireList();
        foreach (var warpLuminaireInstance in warpLuminaireInstances)
        {
            if (!isInSceneModeSet || scene == null || scene.InScene(warpLuminaireInstance.LuminaireDefinitionGuid))
            {
                // The active scene's multiplier for this definition scales the output; with no
                // scene it is 1.
                var sceneMultiplier = scene?.IncludedLuminaireDefinitionSettings[warpLuminaireInstance.LuminaireDefinitionGuid].SceneMultiplier ?? 1f;
                if (luminaireDefinitions.ContainsKey(warpLuminaireInstance.LuminaireDefinitionGuid))
                {
                    foreach (var warpPhotometryInstance in luminaireDefinitions[
                                 warpLuminaireInstance.LuminaireDefinitionGuid].PhotometryInstances)
                    {
                        if (mappedDefinitions.ContainsKey(warpPhotometryInstance.PhotometryGuid))
                            result.Luminaires.Add(MapLuminaire(warpLuminaireInstance, warpPhotometryInstance, sceneMultiplier ));
                    }
                }
            }
        }


        result.numLuminaires = result.Luminaires.Count;
        return result;
    }
    /// <summary>
    /// Mapping for documents at version 1.0.2 and below. The instance's definition Guid serves
    /// directly as the photometry Guid, with an identity photometry transform. This gives one
    /// engine luminaire per instance whose definition was mapped, and the scene multiplier stays at
    /// its default of 1.
    /// </summary>
    static LuminaireList MapLuminaires_v1_0_2(CalculationScenario scenario, List<WarpLuminaireInstance> luminaireInstances)
    {
        // check for a match in the instances
        var mappedDefinitions = scenario.luminaireDefinitions.luminaireDefinitions.ToDictionary(x => MapUuid(x.Id), x => x);
        var result = new LuminaireList();
        foreach (var luminaireInstance in luminaireInstances)
        {
            if (mappedDefinitions.ContainsKey(luminaireInstance.LuminaireDefinitionGuid))
            {
                var luminaireDefinition = mappedDefinitions[luminaireInstance.LuminaireDefinitionGuid];
                var warpPhotometryInstance = new WarpPhotometryInstance
                {
                    Transform = WarpTransform.Identity(),
                    PhotometryGuid = luminaireInstance.LuminaireDefinitionGuid
                };
                result.Luminaires.Add(MapLuminaire(luminaireInstance, warpPhotometryInstance));
            }
        }
        result.numLuminaires = result.Luminaires.Count;
        return result;
    }

    /// <summary>
    /// Places the photometry in world space by combining the instance transform with the
    /// photometry's local transform via Multiply. Output is the light loss factor times the scene
    /// multiplier; for example, an LLF of 0.8 with a multiplier of 0.5 gives 0.4.
    /// </summary>
    static LuminaireInstance MapLuminaire(WarpLuminaireInstance warpLuminaireInstance,
        WarpPhotometryInstance warpPhotometryInstance, float sceneMultiplier = 1f)
    {
        return new LuminaireInstance
        {
            luminaireDefinitionUUID = MapGuid(warpPhotometryInstance.PhotometryGuid),
            transformationMatrix = MapTransform(warpLuminaireInstance.Transform.Multiply(warpPhotometryInstance.Transform)),
            outputMultiplier = warpLuminaireInstance.LLF  * sceneMultiplier
        };
    }


    /// <summary>
    /// Only direct and full calc modes exist here; anything else throws.
    /// </summary>
    static CalcMode MapCalcMode(WarpCalcMode warpCalcMode)
    {
        return warpCalcMode switch
        {
            WarpCalcMode.DIRECT => CalcMode.CalcModeDirect,
            WarpCalcMode.FULL => CalcMode.CalcModeFull,
            _ => throw new ArgumentOutOfRangeException(nameof(warpCalcMode), warpCalcMode, null)
        };
    }

    /// <summary>
    /// Each definition is mapped independently. Any exception, such as a non-quad face, mismatched
    /// intensity data or a non-finite coordinate, is logged and that definition is dropped. As a
    /// result, numLumDefs counts only successes, and luminaires that reference a dropped definition
    /// are later skipped.
    /// </summary>
    static LuminaireDefinitionList MapLuminaireDefinitions(List<WarpPhotometricData> warpPhotometricData)
    {
        var result = new LuminaireDefinitionList();

        foreach (var warpLuminaire in warpPhotometricData)
            try
            {
                result.luminaireDefinitions.Add(MapLuminaireDefinition(warpLuminaire));
            }
            catch
            {
                Log.Warning($"Error mapping warpLuminaire {warpLuminaire.Guid}");
            }

        result.numLumDefs = result.luminaireDefinitions.Count;
        return result;
    }

    /// <summary>
    /// Id goes through MapGuid so luminaire mapping can find the definition again by converting
    /// back with MapUuid.
    /// </summary>
    static LuminaireDefinition MapLuminaireDefinition(WarpPhotometricData warpPhotometricDatum)
    {
        return new LuminaireDefinition
        {
            Id = MapGuid(warpPhotometricDatum.Guid),
            luminousGeometry = MapLuminousGeometry(warpPhotometricDatum),
            Candela = MapDistribution(warpPhotometricDatum)
        };
    }

    static QuadList MapLuminousGeometry(WarpPhotometricData warpPhotometricData)
    {
        var result = new QuadList();
        // create a quad for each face in the luminaire
        foreach (var warpLuminaireFace in warpPhotometricData.Faces) result.Quads.Add(MapQuad(warpLuminaireFace));

        result.numQuads = result.Quads.Count;
        return result;
    }

    /// <summary>
    /// Engine quads need exactly four vertices. A triangular or five-sided face throws, and
    /// MapLuminaireDefinitions catches that.
    /// </summary>
    static Quad MapQuad(WarpLuminaireFace warpLuminaireFace)
    {
        var result = new Quad();

        if (warpLuminaireFace.Verts.Length == 4)
        {
            result.Vert1 = MapThreeD(warpLuminaireFace.Verts[0]);
            result.Vert2 = MapThreeD(warpLuminaireFace.Verts[1]);
            result.Vert3 = MapThreeD(warpLuminaireFace.Verts[2]);
            result.Vert4 = MapThreeD(warpLuminaireFace.Verts[3]);
        }
        else
        {
            throw new ArgumentOutOfRangeException(
                $"Luminaire face has {warpLuminaireFace.Verts.Length} vertices.");
        }

        return result;
    }
    
    /// <summary>
    /// Converts the flat intensity array into one CandelaAtAzimuth per psi angle. The array is
    /// theta-major, so the value for theta i and psi j sits at index i * numPsi + j. For example, 3
    /// thetas and 2 psis need 6 values, and azimuth j = 1 collects indices 1, 3 and 5.
    /// </summary>
    static CandelaDistribution MapDistribution(WarpPhotometricData warpPhotometricData)
    {
        var result = new CandelaDistribution();
        result.photometryType = MapPhotometryType(warpPhotometricData.PhotometricType);

        result.Thetas = warpPhotometricData.ThetaAngles;
        result.numTheta = result.Thetas.Length;

        result.Psis = warpPhotometricData.PsiAngles;
        result.numPsi = result.Psis.Length;

        // The product of the angle counts must equal the data length, so a missing or extra sample
        // throws before any indexing.
        if (result.numTheta * result.numPsi != warpPhotometricData.LuminousIntensityData.Length)
            throw new ArgumentOutOfRangeException("Luminous intensity data does not match theta and psi angles.");

        for (var j = 0; j < result.numPsi; j++)
        {
            var thisAz = new CandelaAtAzimuth();
            thisAz.Candelas = new float[result.numTheta];
            for (var i = 0; i < result.numTheta; i++)
            {
                var index = i * result.numPsi + j;
                thisAz.Candelas[i] = warpPhotometricData.LuminousIntensityData[index];
            }

            result.Candelas.Add(thisAz);
        }

        return result;
    }

    /// <summary>
    /// Codes other than 1, 2 and 3 throw.
    /// </summary>
    static PhotometryType MapPhotometryType(int warpPhotometryType)
    {
        // 1 = Type C, 2 = Type B, 3 = Type A
        return warpPhotometryType switch
        {
            1 => PhotometryType.PhotometryTypeC,
            2 => PhotometryType.PhotometryTypeB,
            3 => PhotometryType.PhotometryTypeA,
            _ => throw new ArgumentOutOfRangeException(nameof(warpPhotometryType), warpPhotometryType, null)
        };
    }


    /// <summary>
    /// Writes engine results back onto the document. Values are stored under the active scene's
    /// Guid string, or under the literal "Total Illuminance" when no scene matches ActiveScene.
    /// Every grid is first reset to NOTCALCULATED, so grids missing from the results stay that way.
    /// </summary>
    public static void UpdateFromEngineResults(WarpDesignerDocument warpDocument,
        CalcResults calcGridResults)
    {
        var activeScene = warpDocument.ActiveScene;
        var scene = warpDocument.SceneDefinitions.FirstOrDefault(x => x.Id == activeScene);
        var sceneId = scene?.Id.ToString() ?? MapCalcSubType(CalcGridCalcSubType.CgCalcsubtypeTotal);
        // reset all calc grids to not calculated first
        warpDocument.CalcGrids.ForEach(x => x.CalcStatus = CalcStatus.NOTCALCULATED);

        // iterate through the results and mark the calc grids as calculated
        foreach (var calcGridResult in calcGridResults.calcGridResults)
        {
            var id = MapUuid(calcGridResult.calcGridUUID);
            // Grids are looked up by Guid. A result whose grid is missing throws, and duplicate
            // grid Guids make ToDictionary throw.
            var grid = warpDocument.CalcGrids.ToDictionary(x => x.Guid, x => x);

            if (!grid.ContainsKey(id)) throw new ArgumentOutOfRangeException($"Calc Grid {id} not found");

            var thisCalcGrid = grid[id];
            if (thisCalcGrid == null) throw new NullReferenceException($"Calc Grid {id} exists but is null");

            // Only total-illuminance results are stored. Direct and interreflected results are
            // mapped but not written, so their grids stay NOTCALCULATED unless a total result for
            // the same grid also arrives.
            var type = MapCalcSubTypeToPointValueTypes(calcGridResult.calcSubType);
            if (type == PointValueTypes.TotalIlluminance)
            {
                // Values are matched to calc points by index. When Values is null, the lifted
                // comparison is false, so no point is written, yet the grid is still marked
                // CALCULATED below.
                for (var i = 0; i < calcGridResult.Values?.Length; i++)
                {
                    // if calcSubType is TOTAL_ILLUM, then set value for SceneId
                    thisCalcGrid.CalcPoints[i].SetValue(sceneId, calcGridResult.Values[i]);
                }

                thisCalcGrid.CalcStatus = CalcStatus.CALCULATED;
            }
        }
    }


    /// <summary>
    /// Display names for the sub-types; only the total name is used here, as the fallback result
    /// key when no scene is active.
    /// </summary>
    private static string MapCalcSubType(CalcGridCalcSubType calcSubType)
    {
        return calcSubType switch
        {
            CalcGridCalcSubType.CgCalcsubtypeDirect => "Direct Illuminance",
            CalcGridCalcSubType.CgCalcsubtypeInterreflected => "Indirect Illuminance",
            CalcGridCalcSubType.CgCalcsubtypeTotal => "Total Illuminance",
            _ => throw new Exception($"Unknown CalcGridCalcSubType: {calcSubType}")
        };
    }

    /// <summary>
    /// Unknown sub-types throw a plain Exception rather than being ignored.
    /// </summary>
    static PointValueTypes MapCalcSubTypeToPointValueTypes(CalcGridCalcSubType calcSubType)
    {
        return calcSubType switch
        {
            CalcGridCalcSubType.CgCalcsubtypeDirect => PointValueTypes.DirectIlluminance,
            CalcGridCalcSubType.CgCalcsubtypeInterreflected => PointValueTypes.IndirectIlluminance,
            CalcGridCalcSubType.CgCalcsubtypeTotal => PointValueTypes.TotalIlluminance,
            _ => throw new Exception($"Unknown CalcGridCalcSubType: {calcSubType}")
        };
    }


    /// <summary>
    /// Builds the engine project from a Revit document. One ProjectMap, seeded from the document's
    /// materials, is shared by material and geometry mapping, so face and mesh material IDs resolve
    /// through the same MaterialMap. Internal IDs come from its NextID as the geometry is walked.
    /// Object initializer members run in written order, so materials are mapped before geometry.
    /// </summary>
    public static ProjectContainer ToEngineProjectContainer(WarpRevitDocument warpRevitDocument)
    {
        if (warpRevitDocument == null) throw new ArgumentNullException(nameof(warpRevitDocument));

        var map = new ProjectMap(new MaterialMap(warpRevitDocument.Materials));

        return new ProjectContainer
        {
            Levels = MapLevels(warpRevitDocument.Levels),
            Materials = MapMaterials(warpRevitDocument.Materials, map),
            Geometry = MapGeometry(warpRevitDocument, map),
            spatialElements = MapSpatialElements(warpRevitDocument.SpatialElements),
            Categories = MapCategories(warpRevitDocument.Categories),
            callingProgram = "Revit",
            Version = warpRevitDocument.Metadata.Version,
            projectName = warpRevitDocument.Metadata.Title,
            debugFlag = MapDebugFlag(warpRevitDocument.Metadata.DebugFlag)
        };
    }

    /// <summary>
    /// Only debug and release flags exist; other values throw.
    /// </summary>
    static DebugFlag MapDebugFlag(WarpDebugFlag warpDebugFlag)
    {
        return warpDebugFlag switch
        {
            WarpDebugFlag.DEBUG => DebugFlag.DebugDebug,
            WarpDebugFlag.RELEASE => DebugFlag.DebugRelease,
            _ => throw new ArgumentOutOfRangeException(nameof(warpDebugFlag), warpDebugFlag, null)
        };
    }

    static CategoryList MapCategories(List<WarpCategory> warpCategories)
    {
        var result = new CategoryList();
        foreach (var warpCategory in warpCategories)
        {
            var category = new Category
            {
                Id = warpCategory.RevitId,
                Name = warpCategory.Name
            };
            result.Categories.Add(category);
        }

        result.numCategories = result.Categories.Count;
        return result;
    }

    /// <summary>
    /// Elevation is narrowed with Convert.ToSingle, with no finite check, unlike coordinates.
    /// </summary>
    static LevelList MapLevels(List<WarpLevel> warpLevels)
    {
        var result = new LevelList();
        foreach (var warpLevel in warpLevels)
        {
            var thisLevel = new Level
            {
                Id = warpLevel.RevitId,
                Elevation = Convert.ToSingle(warpLevel.Elevation)
            };
            result.Levels.Add(thisLevel);
        }

        result.numLevels = result.Levels.Count;
        return result;
    }

    static MaterialList MapMaterials(List<WarpMaterial> warpMaterials, ProjectMap map)
    {
        var result = new MaterialList();
        // The default material is always added first, ahead of the document's own, so the engine
        // list has at least one entry even for an empty material list.
        result.Materials.Add(MapMaterial(WarpUtilities.DefaultMaterial, map));
        foreach (var warpMaterial in warpMaterials) result.Materials.Add(MapMaterial(warpMaterial, map));

        result.numMaterials = result.Materials.Count;
        return result;
    }

    /// <summary>
    /// A missing Reflectance becomes -1. A missing Transmittance falls back to Transparency read as
    /// a percentage, so 40 becomes 0.4. Zero transmittance is tagged unspecified; otherwise the
    /// type is image-preserving or diffuse according to IsImagePreserving.
    /// </summary>
    static Material MapMaterial(WarpMaterial warpMaterial, ProjectMap map)
    {
        var material = new Material
        {
            Id = map.MaterialMap.GetEngineIdFromVisualId(warpMaterial.VisualId),
            Reflectance = warpMaterial.Reflectance ?? -1f,
            Transmittance = warpMaterial.Transmittance ?? (float)warpMaterial.Transparency / 100
        };

        // check for non renderable parameters
        if (material.Transmittance == 0)
            material.transmittanceType = TransmittanceType.TransmittanceTypeUnspecified;
        else
            material.transmittanceType = warpMaterial.IsImagePreserving
                ? TransmittanceType.TransmittanceTypeImagepreserving
                : TransmittanceType.TransmittanceTypeDiffuse;

        material.Color = MapColor(warpMaterial.Color);
        return material;
    }
    
    /// <summary>
    /// Scales 0-255 channels to 0-1, so 128 becomes about 0.502; alpha is not set.
    /// </summary>
    static Rgba MapColor(WarpColor warpColor)
    {
        return new Rgba
        {
            Red = warpColor.Red / 255f,
            Green = warpColor.Green / 255f,
            Blue = warpColor.Blue / 255f
        };
    }
    
    /// <summary>
    /// Element definitions are mapped before placed elements, both through MapElement with the
    /// shared map, so NextID values go to definition faces and meshes first.
    /// </summary>
    static Geometry MapGeometry(WarpRevitDocument warpRevitDocument, ProjectMap map)
    {
        var geometry = new Geometry
        {
            Units = MapUnits(warpRevitDocument.Metadata.Units),
            modelExtents = MapExtents(warpRevitDocument.Metadata)
        };
        foreach (var warpElementDefinition in warpRevitDocument.ElementDefinitions)
            geometry.elementDefinitions.Add(MapElement(warpElementDefinition, map));

        geometry.numDefinitions = geometry.elementDefinitions.Count;

        // MAP ELEMENTS
        foreach (var warpElement in warpRevitDocument.Elements) geometry.Elements.Add(MapElement(warpElement, map));

        geometry.numElements = geometry.Elements.Count;
        return geometry;
    }

    /// <summary>
    /// Faces go through MapSpatialFace without the ProjectMap, so they get internal and material ID
    /// 0 and consume no NextID.
    /// </summary>
    static SpatialElementList MapSpatialElements(List<WarpSpatialElement> warpSpatialElements)
    {
        var result = new SpatialElementList();
        foreach (var warpSpatialElement in warpSpatialElements)
        {
            var spatialElement = new SpatialElement
            {
                Id = warpSpatialElement.Id,
                levelID = warpSpatialElement.RevitLevelId,
                spatialElementType = MapSpatialElementType(warpSpatialElement.Type)
            };
            foreach (var warpPlanarFace in warpSpatialElement.Faces) spatialElement.Faces.Add(MapSpatialFace(warpPlanarFace));
            spatialElement.numFaces = spatialElement.Faces.Count;
            result.spatialElements.Add(spatialElement);
        }

        result.numSpatialElements = result.spatialElements.Count;
        return result;
    }

    /// <summary>
    /// OTHER maps to unspecified units instead of throwing; unlisted values throw.
    /// </summary>
    static UnitsOfLength MapUnits(WarpUnits warpUnits)
    {
        return warpUnits switch
        {
            WarpUnits.METERS => UnitsOfLength.UnitsLengthMeter,
            WarpUnits.FEET => UnitsOfLength.UnitsLengthFoot,
            WarpUnits.OTHER => UnitsOfLength.UnitsLengthUnspecified,
            _ => throw new ArgumentOutOfRangeException(nameof(warpUnits), warpUnits, null)
        };
    }

    /// <summary>
    /// The four Revit spatial kinds map one-to-one; any other value throws.
    /// </summary>
    static SpatialElementType MapSpatialElementType(WarpSpatialElementType warpSpatialType)
    {
        return warpSpatialType switch
        {
            WarpSpatialElementType.ROOM => SpatialElementType.SpatialelementTypeRoom,
            WarpSpatialElementType.AREA => SpatialElementType.SpatialelementTypeArea,
            WarpSpatialElementType.SPACE => SpatialElementType.SpatialelementTypeSpace,
            WarpSpatialElementType.ELECTRICALLOADAREA => SpatialElementType.SpatialelementTypeEla,
            _ => throw new ArgumentOutOfRangeException(nameof(warpSpatialType), warpSpatialType, null)
        };
    }

    /// <summary>
    /// Extents use the unchecked conversion, so huge bounds arrive as infinity instead of throwing.
    /// </summary>
    static Extents MapExtents(WarpRevitDocumentMetadata warpMetadata)
    {
        return new Extents
        {
            Min = MapThreeD_ToInfinity(warpMetadata.MinExtents),
            Max = MapThreeD_ToInfinity(warpMetadata.MaxExtents)
        };
    }


    /// <summary>
    /// Maps solids, instances and meshes in that order. Solids and meshes draw IDs and materials
    /// from the map, while instances only reference a definition by SymbolId together with a
    /// transform.
    /// </summary>
    static Element MapElement(WarpElement warpElement, ProjectMap map)
    {
        var element = new Element
        {
            Id = warpElement.Id,
            levelID = warpElement.RevitLevelId,
            categoryID = warpElement.CategoryId
        };
        foreach (var warpSolid in warpElement.Geometries.Solids) element.Solids.Add(MapSolid(warpSolid, map));

        element.numSolids = element.Solids.Count;

        foreach (var warpInstance in warpElement.Geometries.Instances)
            element.Instances.Add(MapInstance(warpInstance));

        element.numInstances = element.Instances.Count;

        foreach (var warpMesh in warpElement.Geometries.Meshes) element.Meshes.Add(MapMesh(warpMesh, map));

        element.numMesh = element.Meshes.Count;
        element.isRoomBounding = warpElement.IsRoomBounding;
        return element;
    }


    /// <summary>
    /// Mutates the source mesh. It receives the next internal ID and, when no material was chosen,
    /// the visual material resolved from its Revit material, so the document keeps the IDs that
    /// were sent to the engine.
    /// </summary>
    static Mesh MapMesh(WarpMesh warpMesh, ProjectMap map)
    {
        // RE-MAP THE INTERNAL ID and VISUAL ID
        warpMesh.InternalId = map.NextID;

        // Visual Map - Now only inside of the face
        if (warpMesh.ActiveMaterialID == Guid.Empty)
            warpMesh.ActiveMaterialID = map.MaterialMap.GetVisualIdFromRevitId(warpMesh.RevitMaterialId);

        return new Mesh
        {
            materialID = map.MaterialMap.GetEngineIdFromVisualId(warpMesh.ActiveMaterialID),
            meshFace = MapMeshFace(warpMesh),
            internalID = warpMesh.InternalId.GetValueOrDefault()
        };
    }

    static ElementInstance MapInstance(WarpInstance warpInstance)
    {
        return new ElementInstance
        {
            elementDefinitionID = warpInstance.SymbolId,
            transformationMatrix = MapTransform(warpInstance.Transform)
        };
    }

    static Solid MapSolid(WarpSolid warpSolid, ProjectMap map)
    {
        var solid = new Solid();
        foreach (var warpFace in warpSolid.Faces) solid.Faces.Add(MapGeometricFace(warpFace, map));

        solid.numFaces = solid.Faces.Count;
        return solid;
    }

    /// <summary>
    /// Spatial faces accept only planar native faces, so any other face, including a cylindrical
    /// one, becomes a mesh. With no map, its internal and material IDs are 0.
    /// </summary>
    static SpatialFace MapSpatialFace(IWarpFace warpFace)
    {
        var supportedSpatialFaceTypes = new List<WarpFaceType> { WarpFaceType.PLANAR };

        var supportedCurveTypesForFaceboundaries = new List<WarpCurveType>
            { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
        var face = MapFace(warpFace, supportedSpatialFaceTypes, supportedCurveTypesForFaceboundaries, null);
        // check if type is Planar or Mesh
        var geometricFace = new SpatialFace();
        if (face.faceType == FaceType.FaceTypePlanar)
        {
            geometricFace.spatialFaceType = SpatialFaceType.SpatialfaceTypePlanar;
            geometricFace.planarFace = face.nonMeshFace;
        }
        else if (face.faceType == FaceType.FaceTypeMesh)
        {
            geometricFace.spatialFaceType = SpatialFaceType.SpatialfaceTypeMesh;
            geometricFace.meshFace = face.meshFace;
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(face.faceType), face.faceType, null);
        }
        return geometricFace;
    }

    /// <summary>
    /// Element faces accept planar and cylindrical native faces bounded by lines, arcs or ellipses,
    /// and draw their IDs from the shared map.
    /// </summary>
    static Face MapGeometricFace(IWarpFace warpFace, ProjectMap map)
    {
        var supportedFaceTypes = new List<WarpFaceType> { WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL };

        var supportedCurveTypesForFaceboundaries = new List<WarpCurveType>
            { WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
        return MapFace(warpFace, supportedFaceTypes, supportedCurveTypesForFaceboundaries, map);
    }

    /// <summary>
    /// A face is sent natively only when its type is in the allowed list and every curve in every
    /// loop has an allowed type; otherwise its tessellated Mesh is sent. For example, a planar face
    /// with one boundary curve that isn't a line, arc or ellipse goes as a mesh.
    /// </summary>
    static Face MapFace(IWarpFace warpFace, List<WarpFaceType> supportedFaceTypes,
        List<WarpCurveType> supportedCurveTypes, ProjectMap? map)
    {
        // Overwrites any earlier InternalId on the source face; without a map it becomes null, so
        // internalID below is 0.
        warpFace.InternalId = map?.NextID;

        // Visual Map - Now only inside of the face
        if (warpFace.ActiveMaterialID == Guid.Empty && map != null)
            warpFace.ActiveMaterialID = map.MaterialMap.GetVisualIdFromRevitId(warpFace.RevitMaterialId);

        var result = new Face
        {
            materialID = map?.MaterialMap.GetEngineIdFromVisualId(warpFace.ActiveMaterialID) ?? 0,
            internalID = warpFace.InternalId.GetValueOrDefault()
        };

        if (supportedFaceTypes.Contains(warpFace.Type) &&
            !warpFace.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type))))
        {
            // The type enum and the runtime class must agree; a supported type on any other class
            // throws.
            if (warpFace is WarpPlanarFace)
            {
                result.faceType = FaceType.FaceTypePlanar;
                result.nonMeshFace = MapNonMeshFace(warpFace);
            }
            else if (warpFace is WarpCylindricalFace)
            {
                result.faceType = FaceType.FaceTypeCylindrical;
                result.nonMeshFace = MapNonMeshFace(warpFace);
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(warpFace), warpFace, null);
            }
        }
        else
        {
            result.faceType = FaceType.FaceTypeMesh;
            result.meshFace = MapMeshFace(warpFace.Mesh);
        }

        return result;
    }

    /// <summary>
    /// Only planar faces carry a normal; cylindrical faces get a zero vector.
    /// </summary>
    private static NonMeshFace MapNonMeshFace(IWarpFace warpFace)
    {
        var planarFaceStruct = new NonMeshFace();

        if (warpFace is WarpPlanarFace planarFace)
            planarFaceStruct.Normal = MapThreeD(planarFace.Normal);
        else
            planarFaceStruct.Normal = new ThreeD { X = 0, Y = 0, Z = 0 };

        foreach (var warpEdgeLoop in warpFace.Loops) planarFaceStruct.edgeLoops.Add(MapEdgeLoop(warpEdgeLoop));

        planarFaceStruct.numEdgeLoops = planarFaceStruct.edgeLoops.Count;

        return planarFaceStruct;
    }

    private static EdgeLoop MapEdgeLoop(WarpEdgeLoop warpEdgeLoop)
    {
        var result = new EdgeLoop();
        foreach (var warpCurve in warpEdgeLoop.Curves)
            result.Edges.Add(MapEdge(warpCurve));

        result.numEdges = result.Edges.Count;

        return result;
    }

    /// <summary>
    /// Each of line, arc and ellipse fills only its own variant field next to edgeType, and radii
    /// are narrowed with Convert.ToSingle. Any other curve class throws.
    /// </summary>
    private static Edge MapEdge(IWarpCurve warpEdge)
    {
        var edge = new Edge();

        edge.isBound = warpEdge.IsBound;

        if (warpEdge is WarpLine warpLine)
        {
            edge.edgeType = EdgeType.EdgeTypeLine;

            edge.edgeTypeLine = new EdgeStartEnd
            {
                Start = MapThreeD(warpLine.StartPoint),
                End = MapThreeD(warpLine.EndPoint)
            };
        }
        else if (warpEdge is WarpArc warpArc)
        {
            edge.edgeType = EdgeType.EdgeTypeArc;

            edge.edgeTypeArc = new EdgeArc
            {
                Center = MapThreeD(warpArc.Center),
                Radius = Convert.ToSingle(warpArc.Radius),
                Normal = MapThreeD(warpArc.Normal),
                startEnd = new EdgeStartEnd
                {
                    Start = MapThreeD(warpArc.StartPoint),
                    End = MapThreeD(warpArc.EndPoint)
                }
            };
        }
        else if (warpEdge is WarpEllipse warpEllipse)
        {
            edge.edgeType = EdgeType.EdgeTypeEllipse;

            edge.edgeTypeEllipse = new EdgeEllipse
            {
                Center = MapThreeD(warpEllipse.Center),
                radiusX = Convert.ToSingle(warpEllipse.RadiusX),
                radiusY = Convert.ToSingle(warpEllipse.RadiusY),
                Normal = MapThreeD(warpEllipse.Normal),
                xDirVector = MapThreeD(warpEllipse.XDirection),
                yDirVector = MapThreeD(warpEllipse.YDirection),
                startEnd = new EdgeStartEnd
                {
                    Start = MapThreeD(warpEllipse.StartPoint),
                    End = MapThreeD(warpEllipse.EndPoint)
                }
            };
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(warpEdge), warpEdge.GetType(), "Unsupported Edge type");
        }

        return edge;
    }

    /// <summary>
    /// A null mesh yields an empty MeshFace with its counts left unset, so a face without
    /// tessellation still maps.
    /// </summary>
    private static MeshFace MapMeshFace(WarpMesh warpMeshFace)
    {
        var result = new MeshFace();
        if (warpMeshFace != null)
        {
            foreach (var vert in warpMeshFace.Vertices) result.Verts.Add(MapThreeD(vert));

            result.numVerts = result.Verts.Count;

            foreach (var warpTriangle in warpMeshFace.Triangles) result.Triangles.Add(MapTriangle(warpTriangle));

            result.numTriangles = result.Triangles.Count;
        }

        return result;
    }

    /// <summary>
    /// Exactly three indices are required. Each goes through Convert.ToInt32, which throws
    /// OverflowException for a numeric value outside the Int32 range.
    /// </summary>
    private static TriangleIndex MapTriangle(WarpTriangle warpTriangle)
    {
        var triangle = new TriangleIndex();

        if (warpTriangle.Indices.Count != 3)
            throw new ArgumentOutOfRangeException(nameof(warpTriangle.Indices), warpTriangle.Indices,
                "Triangle must have 3 indices");

        triangle.V1 = Convert.ToInt32(warpTriangle.Indices[0]);
        triangle.V2 = Convert.ToInt32(warpTriangle.Indices[1]);
        triangle.V3 = Convert.ToInt32(warpTriangle.Indices[2]);

        return triangle;
    }

    /// <summary>
    /// Serializes the rendering with protobuf-net into a memory stream, then wraps the bytes with a
    /// type description and Size equal to the byte count.
    /// </summary>
    public static WarpBlob FromRenderingOutput(RenderingOutput rendering)
    {
        // generate the blob
        byte[] blob;
        using (var memoryStream = new MemoryStream())
        {
            Serializer.Serialize(memoryStream, rendering);
            blob = memoryStream.ToArray();
        }


        var result = new WarpBlob
        {
            Description = "WarpEngine.Interop.RenderingOutput",
            Size = blob.Length,
            Blob = blob
        };

        return result;
    }
}
