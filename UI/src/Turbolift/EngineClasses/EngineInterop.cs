/*
 * Converts the program's Warp document model into SydeRa.Interop engine messages, and writes
 * engine results back into that model. ToEngineProjectContainer builds the building model: levels,
 * materials, element geometry, spatial elements and categories. It threads one ProjectMap through
 * material and geometry mapping so that faces and meshes get engine material ids and internal ids.
 * ToEngineCalculationScenario builds photometry definitions, luminaires, calc grids and an
 * optional local region, filtered by the document's active scene. UpdateFromEngineResults runs
 * afterwards, matches result grids to document grids by Guid and writes total-illuminance values
 * point by point. Guids cross the boundary as two 64-bit halves through MapGuid and MapUuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Serilog;
using Turbolift.WarpClasses;

namespace Turbolift.EngineClasses
{
    public static class EngineInterop
    {
        /// <summary>
        /// Overlays a Guid's 16 bytes with two ulongs at offsets 0 and 8. Writing one view and
        /// reading the other splits or rebuilds the Guid without copying bytes one by one. Low64 is
        /// the first 8 bytes of the Guid's in-memory layout and High64 is the last 8.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        struct GuidMap
        {
            [FieldOffset(0)]
            public Guid guid;
            [FieldOffset(0)]
            public ulong Low64;
            [FieldOffset(8)]
            public ulong High64;
        }

        #region Mapping

        /// <summary>
        /// Narrows each double coordinate to float for the engine. A value beyond float range
        /// becomes infinity after the cast; for example X = 1e39 turns into +∞. A NaN input stays
        /// NaN. Either case on any axis throws OverflowException rather than sending a non-finite
        /// point. Every vertex, normal, calc point and transform row in this file goes through this
        /// check, except model extents.
        /// </summary>
        internal static SydeRa.Interop.ThreeD MapThreeD(WarpXYZ warpXYZ)
        {
            var threeD = new SydeRa.Interop.ThreeD
            {
                X = (float)warpXYZ.X,
                Y = (float)warpXYZ.Y,
                Z = (float)warpXYZ.Z,
            };

            // Overflow checks
            bool isOverflow = float.IsNaN(threeD.X) || float.IsInfinity(threeD.X) ||
                              float.IsNaN(threeD.Y) || float.IsInfinity(threeD.Y) ||
                              float.IsNaN(threeD.Z) || float.IsInfinity(threeD.Z);

            if (isOverflow)
            {
                throw new OverflowException("Overflow occurred while converting WarpXYZ to ThreeD.");
            }

            return threeD;
        }

        /// <summary>
        /// Reverse mapping from engine floats back to doubles. Widening float to double is exact,
        /// so no range check is needed here.
        /// </summary>
        internal static WarpXYZ MapThreeD(SydeRa.Interop.ThreeD threeD)
        {
            var warpXYZ = new WarpXYZ
            {
                X = threeD.X,
                Y = threeD.Y,
                Z = threeD.Z,
            };

            return warpXYZ;
        }

        /// <summary>
        /// Same narrowing as MapThreeD but without the finite check, so out-of-range or infinite
        /// coordinates pass through as ±∞ or NaN. MapExtents uses it so model extents can be
        /// unbounded without throwing.
        /// </summary>
        private static SydeRa.Interop.ThreeD MapThreeD_ToInfinity(WarpXYZ warpXYZ)
        {
            var threeD = new SydeRa.Interop.ThreeD
            {
                X = (float)warpXYZ.X,
                Y = (float)warpXYZ.Y,
                Z = (float)warpXYZ.Z,
            };

            return threeD;
        }

        /// <summary>
        /// Packs the three basis vectors and the origin into rows M1 to M4, in that order. Each
        /// goes through the checked MapThreeD, so a transform with any non-finite component throws
        /// OverflowException.
        /// </summary>
        private static SydeRa.Interop.TransformationMatrix MapTransform(WarpTransform warpTransform)
        {
            var matrix = new SydeRa.Interop.TransformationMatrix();
            matrix.M1 = MapThreeD(warpTransform.BasisX);
            matrix.M2 = MapThreeD(warpTransform.BasisY);
            matrix.M3 = MapThreeD(warpTransform.BasisZ);
            matrix.M4 = MapThreeD(warpTransform.Origin);
            return matrix;
        }

        /// <summary>
        /// Builds a rotation about Z with basis X = (cos, sin, 0) and Y = (−sin, cos, 0). For 90
        /// degrees, radians is π/2, giving X ≈ (0, 1, 0) and Y ≈ (−1, 0, 0); the zero terms are
        /// tiny floating-point residues from Math.Cos rather than exact zeros. Origin is left as
        /// the WarpTransform constructor sets it.
        /// </summary>
        private static WarpTransform RotateZ(double rotationAngleInDegrees)
        {
            double radians = rotationAngleInDegrees * (Math.PI / 180);

            WarpXYZ Rx = new WarpXYZ(Math.Cos(radians), Math.Sin(radians), 0);
            WarpXYZ Ry = new WarpXYZ(-Math.Sin(radians), Math.Cos(radians), 0);
            WarpXYZ Rz = new WarpXYZ(0, 0, 1);

            var warpTransform = new WarpTransform();
            warpTransform.BasisX = Rx;
            warpTransform.BasisY = Ry;
            warpTransform.BasisZ = Rz;
            return warpTransform;
        }

        #endregion

        #region Interop

        /// <summary>
        /// Writes the Guid into the overlay and reads back both halves. MapUuid is its exact
        /// inverse, so a Guid sent to the engine and returned in results maps back to the same
        /// value.
        /// </summary>
        public static SydeRa.Interop.Uuid MapGuid(Guid guid)
        {
            GuidMap map = new GuidMap();
            map.guid = guid;

            var interopUuid = new SydeRa.Interop.Uuid
            {
                Low64 = map.Low64,
                High64 = map.High64
            };
            return interopUuid;
        }

        /// <summary>
        /// Rebuilds a Guid from the engine's two halves by writing them at offsets 0 and 8 and
        /// reading the Guid view. Lookups keyed by engine ids, such as photometry definitions and
        /// result grids, use it.
        /// </summary>
        public static Guid MapUuid(SydeRa.Interop.Uuid uuid)
        {
            GuidMap map = new GuidMap
            {
                High64 = uuid.High64,
                Low64 = uuid.Low64
            };
            return map.guid;
        }

        /// <summary>
        /// Splits 16 raw bytes into the two halves with BitConverter, which reads in the machine's
        /// byte order: bytes 0–7 become Low64 and bytes 8–15 become High64. Any other length throws
        /// ArgumentException before anything is read.
        /// </summary>
        public static SydeRa.Interop.Uuid MapBytesToUuid(byte[] bytes)
        {
            if (bytes.Length != 16)
            {
                throw new ArgumentException("Byte array must exactly 16 bytes long.", nameof(bytes));
            }

            var interopUuid = new SydeRa.Interop.Uuid
            {
                Low64 = BitConverter.ToUInt64(bytes, 0),
                High64 = BitConverter.ToUInt64(bytes, 8)
            };

            return interopUuid;
        }

        /// <summary>
        /// Builds one entry per changed surface. Each entry pairs the surface id with the
        /// InternalID of the first material whose VisualId equals the dictionary value; when no
        /// material matches, materialID is −1. Entries follow the dictionary's enumeration order. A
        /// null dictionary returns an empty list whose numSurfaces keeps its default, because the
        /// count is only set inside the null check.
        /// </summary>
        public static SydeRa.Interop.SurfaceMapList MapSurfaceReflectanceChangeList(Dictionary<long, Guid> changedSurfaces,
                                                                                           List<WarpMaterial> materials)
        {
            var surfaceMapList = new SydeRa.Interop.SurfaceMapList();
            if (changedSurfaces != null)
            {
                foreach (var kvp in changedSurfaces)
                {
                    var surfaceMapEntry = new SydeRa.Interop.SurfaceMapEntry
                    {
                        surfaceID = kvp.Key,
                        materialID = materials.FirstOrDefault(m => m.VisualId == kvp.Value)?.InternalID ?? -1,
                    };
                    surfaceMapList.surfaceMaps.Add(surfaceMapEntry);
                }

                surfaceMapList.numSurfaces = surfaceMapList.surfaceMaps.Count;
            }
            return surfaceMapList;
        }

        public static SydeRa.Interop.CalculationScenario ToEngineCalculationScenario(WarpDesignerDocument warpDesignerDocument,
                                                                                         WarpRevitDocumentMetadata warpMetadata)
        {
            if (warpDesignerDocument == null)
            {
                throw new ArgumentNullException(nameof(warpDesignerDocument));
            }

            var engineCalcScenario = new SydeRa.Interop.CalculationScenario();
            // Definitions must be mapped before luminaires, because MapLuminaires reads
            // scenario.luminaireDefinitions to build its photometry lookup. A definition that
            // failed to map is absent there, so luminaires using it are dropped.
            engineCalcScenario.luminaireDefinitions = MapLuminaireDefinitions(warpDesignerDocument.PhotometryDefinitions);
            engineCalcScenario.Luminaires = MapLuminaires(engineCalcScenario, warpDesignerDocument);
            engineCalcScenario.calcGrids = MapCalcGrids(warpDesignerDocument);
            engineCalcScenario.localCalcRegion = MapLocalizedCalcSpatialData(warpDesignerDocument.Faces);
            engineCalcScenario.calcMode = MapCalcMode(warpMetadata.CalcMode);

            return engineCalcScenario;
        }

        /// <summary>
        /// Wraps every face of the designer document in a single spatial element of type space,
        /// with Id 0 and level 0, to form a localized calculation region. Faces go through
        /// MapSpatialFace without a ProjectMap, so their material ids are 0. An empty face list
        /// returns null rather than an empty list, which leaves the scenario with no local region.
        /// </summary>
        private static SydeRa.Interop.SpatialElementList MapLocalizedCalcSpatialData(List<IWarpFace> faces)
        {
            if (faces.Count > 0)
            {
                var spatialElementList = new SydeRa.Interop.SpatialElementList();

                var spatialElement = new SydeRa.Interop.SpatialElement();
                spatialElement.spatialElementType = SydeRa.Interop.SpatialElementType.SpatialelementTypeSpace;
                spatialElement.Id = 0;
                spatialElement.levelID = 0;
                foreach (var item in faces)
                {
                    spatialElement.Faces.Add(MapSpatialFace(item));
                }
                spatialElement.numFaces = spatialElement.Faces.Count;
                spatialElementList.spatialElements.Add(spatialElement);
                spatialElementList.numSpatialElements = spatialElementList.spatialElements.Count;
                return spatialElementList;
            }
            return null;
        }

        private static SydeRa.Interop.CalcGridList MapCalcGrids(WarpDesignerDocument doc)
        {
            var calcGridList = new SydeRa.Interop.CalcGridList();
            var sourceCalcGrids = doc.CalcGrids;

            // Whether or not scene is active
            Guid? activeScene = doc.ActiveScene;
            var allScenes = doc.SceneDefinitions;
            // A scene counts as active only when ActiveScene has a value and at least one scene
            // exists. desiredScene is then the first scene with that Id, or null when none
            // matches.
            bool isSceneActive = activeScene.HasValue && allScenes.Any();
            var desiredScene = isSceneActive ? allScenes.FirstOrDefault(x => x.Id == activeScene) : null;

            foreach (var srcCalcGrid in sourceCalcGrids)
            {
                // A grid is skipped only when a matching scene was found and that scene does not
                // include the grid's Guid. If ActiveScene names a scene that does not exist, every
                // grid is sent, just as with no active scene.
                bool useRootLevelCalcGrid = isSceneActive && desiredScene != null && !desiredScene.InScene(srcCalcGrid.Guid);
                if (useRootLevelCalcGrid)
                {
                    continue;
                }

                calcGridList.calcGrids.Add(MapCalcGrid(srcCalcGrid));
            }
            calcGridList.numCalcGrids = calcGridList.calcGrids.Count;

            return calcGridList;
        }

        /// <summary>
        /// Copies id, calc type, normal and boundary type, then the boundary vertices and calc
        /// points in list order. numBoundaryVerts and numCalcPts are set from the filled lists
        /// afterwards. UpdateFromEngineResults later pairs the i-th returned value with the i-th
        /// document calc point, which lines up with this order.
        /// </summary>
        private static SydeRa.Interop.CalcGrid MapCalcGrid(WarpCalcGrid warpCalcGrid)
        {
            var calcGrid = new SydeRa.Interop.CalcGrid();
            calcGrid.Uuid = MapGuid(warpCalcGrid.Guid);
            calcGrid.calculationType = MapCalculationType(warpCalcGrid.CalcType);
            calcGrid.Normal = MapThreeD(warpCalcGrid.Normal);
            calcGrid.boundaryType = MapBoundaryType(warpCalcGrid.BoundaryType);

            foreach (var vert in warpCalcGrid.Verts)
            {
                calcGrid.boundaryVerts.Add(MapThreeD(vert));
            }
            calcGrid.numBoundaryVerts = calcGrid.boundaryVerts.Count;

            foreach (var calcPoint in warpCalcGrid.CalcPoints)
            {
                calcGrid.calcPoints.Add(MapCalcPoint(calcPoint));
            }
            calcGrid.numCalcPts = calcGrid.calcPoints.Count;

            return calcGrid;
        }

        /// <summary>
        /// A calc point is sent as its location only; any other point data stays in the document.
        /// </summary>
        private static SydeRa.Interop.ThreeD MapCalcPoint(WarpCalcPoint warpCalcPoint)
        {
            var interopThreeD = MapThreeD(warpCalcPoint.Location);
            return interopThreeD;
        }

        /// <summary>
        /// POLYGON and POLYLINE are the only accepted values; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static SydeRa.Interop.CalcGridBoundaryType MapBoundaryType(GridBoundaryType boundaryType)
        {
            switch (boundaryType)
            {
                case GridBoundaryType.POLYGON:
                    return SydeRa.Interop.CalcGridBoundaryType.CgBoundaryPolygon;
                case GridBoundaryType.POLYLINE:
                    return SydeRa.Interop.CalcGridBoundaryType.CgBoundaryLine;
                default:
                    throw new ArgumentOutOfRangeException(nameof(boundaryType), boundaryType, null);
            }
        }

        /// <summary>
        /// Each of the five grid calc types maps one-to-one; any other value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static SydeRa.Interop.CalcGridCalcType MapCalculationType(GridCalcType calcType)
        {
            switch (calcType)
            {
                case GridCalcType.NORMAL:
                    return SydeRa.Interop.CalcGridCalcType.CgCalctypeNormal;
                case GridCalcType.TVILLUMINANCE:
                    return SydeRa.Interop.CalcGridCalcType.CgCalctypeTvillum;
                case GridCalcType.MAXILLUMINANCE:
                    return SydeRa.Interop.CalcGridCalcType.CgCalctypeMaxillum;
                case GridCalcType.UGR:
                    return SydeRa.Interop.CalcGridCalcType.CgCalctypeUgr;
                case GridCalcType.SPHERICAL:
                    return SydeRa.Interop.CalcGridCalcType.CgCalctypeSpherical;
                default:
                    throw new ArgumentOutOfRangeException(nameof(calcType), calcType, null);
            }
        }

        private static SydeRa.Interop.LuminaireList MapLuminaires(SydeRa.Interop.CalculationScenario scenario, WarpDesignerDocument doc)
        {
            var docVersion = new Version(doc.Version);
            var dotnelVersionBefore = new Version("1.0.2");
            bool exportInASingleScene = docVersion > dotnelVersionBefore;
            
            return exportInASingleScene ? MapLuminairesInScene(scenario, doc) : MapLuminaires_v1_0_2(scenario, doc.LuminaireInstances);
        }

        /// <summary>
        /// Sends one engine luminaire per pair of document instance and photometry instance. Each
        /// instance's LuminaireDefinitionGuid selects its definition. Each photometry instance of
        /// that definition whose PhotometryGuid has a mapped engine definition yields one
        /// luminaire. An instance whose definition has three mapped photometries therefore produces
        /// three engine luminaires, and one whose definition is missing produces none.
        /// </summary>
        private static SydeRa.Interop.LuminaireList MapLuminairesInScene(SydeRa.Interop.CalculationScenario scenario, WarpDesignerDocument doc)
        {
            var luminaires            = doc.LuminaireInstances;     // Just the instances
            var luminaireDefinitions  = doc.LuminaireDefinitions;   // The instances and their associated photometries
            var photometricDefinition = scenario.luminaireDefinitions.luminaireDefinitions;
            
            // Whether or not scene is active
            Guid? activeScene = doc.ActiveScene;
            var allScenes = doc.SceneDefinitions;
            bool isSceneActive = activeScene.HasValue && allScenes.Any();
            var desiredScene = isSceneActive ? allScenes.FirstOrDefault(x => x.Id == activeScene) : null;

            // Lookup tables for luminaire definition and photometrics
            var luminaireDefinitionMap = luminaireDefinitions.ToDictionary(x => x.Guid, x => x);
            // Engine definition ids are turned back into Guids so they can be matched against
            // PhotometryGuid values.
            var photometricDefinitionMap = photometricDefinition.ToDictionary(x => MapUuid(x.Id), x => x);
            
            var interopLums = new SydeRa.Interop.LuminaireList();
            foreach (var lum in luminaires)
            {
                // Same scene filter as MapCalcGrids, applied to the instance's definition Guid.
                bool useRootLevelLum = isSceneActive && desiredScene != null && !desiredScene.InScene(lum.LuminaireDefinitionGuid);
                if (useRootLevelLum)
                {
                    continue;
                }

                // When a scene was found, the multiplier comes from that scene's settings indexed
                // by the definition Guid, so a definition that passes InScene is expected to have
                // an entry there. Without a scene the multiplier is 1.
                float sceneMultiplier = desiredScene?.IncludedLuminaireDefinitionSettings[lum.LuminaireDefinitionGuid].SceneMultiplier ?? 1.0f;

                bool hasLum = luminaireDefinitionMap.ContainsKey(lum.LuminaireDefinitionGuid);
                if (hasLum)
                {
                    var def = luminaireDefinitionMap[lum.LuminaireDefinitionGuid];

                    // Photometry instances whose Guid has no mapped definition are skipped one at
                    // a time, so a definition can yield fewer luminaires than it lists.
                    foreach (var photoInstance in def.PhotometryInstances)
                    {   
                        bool hasPhotometries = photometricDefinitionMap.ContainsKey(photoInstance.PhotometryGuid);

                        if (hasPhotometries)
                        {
                            var interopLum = MapLuminaire(lum, photoInstance, sceneMultiplier: sceneMultiplier);
                            interopLums.Luminaires.Add(interopLum);
                        }
                    }
                }
            }

            interopLums.numLuminaires = interopLums.Luminaires.Count;
            return interopLums;
        }

        /// <summary>
        /// Legacy documents have no photometry instances. The instance's LuminaireDefinitionGuid is
        /// looked up directly as a photometry id, and a synthetic photometry instance with an
        /// identity transform is built, so the composed transform in MapLuminaire equals the
        /// instance transform. Scenes are ignored on this path and the multiplier is always 1.
        /// </summary>
        private static SydeRa.Interop.LuminaireList MapLuminaires_v1_0_2(SydeRa.Interop.CalculationScenario scenario, List<WarpLuminaireInstance> luminaireInstances)
        {
            // Lookup table for faster finds
            var photometricDefinitionMap = scenario.luminaireDefinitions.luminaireDefinitions.ToDictionary(x => MapUuid(x.Id), x => x);

            var interopLums = new SydeRa.Interop.LuminaireList();
            foreach (var item in luminaireInstances)
            {
                bool hasPhotometries = photometricDefinitionMap.ContainsKey(item.LuminaireDefinitionGuid);
                if (hasPhotometries)
                {
                    var photometry = photometricDefinitionMap[item.LuminaireDefinitionGuid];
                    var photoInstance = new WarpPhotometryInstance();
                    photoInstance.Transform = WarpTransform.Identity();
                    photoInstance.PhotometryGuid = item.LuminaireDefinitionGuid;
                    
                    // HACK: Convert from old 1.0.2 format to 1.0.3 format. NOTE: this
                    // has conflict a bit with the scene definitions.
                    var interopLum = MapLuminaire(item, photoInstance, sceneMultiplier: 1.0f);
                    interopLums.Luminaires.Add(interopLum);
                }
            }
            interopLums.numLuminaires = interopLums.Luminaires.Count;
            return interopLums;
        }

        /// <summary>
        /// The engine luminaire references the photometry, not the luminaire definition, by Guid.
        /// Its matrix is the instance transform multiplied by the photometry transform, in that
        /// order. Its output multiplier is LLF times the scene multiplier; for example, 0.8 × 0.5
        /// gives 0.4.
        /// </summary>
        private static SydeRa.Interop.LuminaireInstance MapLuminaire(WarpLuminaireInstance warpLuminaireInstance,
                                                                         WarpPhotometryInstance warpPhotometryInstance,
                                                                         float sceneMultiplier = 1.0f)
        {
            var engineLum = new SydeRa.Interop.LuminaireInstance()
            {
                luminaireDefinitionUUID = MapGuid(warpPhotometryInstance.PhotometryGuid),
                transformationMatrix = MapTransform(warpLuminaireInstance.Transform.Multiply(warpPhotometryInstance.Transform)),
                outputMultiplier = warpLuminaireInstance.LLF * sceneMultiplier
            };
            return engineLum;
        }

        /// <summary>
        /// Only DIRECT and FULL are accepted; other values throw ArgumentOutOfRangeException.
        /// </summary>
        private static SydeRa.Interop.CalcMode MapCalcMode(WarpCalcMode warpCalcMode)
        {
            switch (warpCalcMode)
            {
                case WarpCalcMode.DIRECT:
                    return SydeRa.Interop.CalcMode.CalcModeDirect;
                case WarpCalcMode.FULL:
                    return SydeRa.Interop.CalcMode.CalcModeFull;
                default:
                    throw new ArgumentOutOfRangeException(nameof(warpCalcMode), warpCalcMode, null);
            }
        }

        /// <summary>
        /// Any exception while mapping one photometry is logged as a warning and that photometry is
        /// left out. Examples are a luminous face without four vertices or intensity data of the
        /// wrong length. numLumDefs counts only the definitions that mapped. Luminaires referencing
        /// a skipped photometry are later dropped by the lookups in MapLuminaires.
        /// </summary>
        private static SydeRa.Interop.LuminaireDefinitionList MapLuminaireDefinitions(List<WarpPhotometricData> warpPhotometricData)
        {
            var interopLumDefs = new SydeRa.Interop.LuminaireDefinitionList();

            foreach (var item in warpPhotometricData)
            {
                try
                {
                    interopLumDefs.luminaireDefinitions.Add(MapLuminaireDefinition(item));
                }
                catch
                {
                    Log.Warning($"Error mapping warpLuminaire {item.Guid}");
                }
            }
            interopLumDefs.numLumDefs = interopLumDefs.luminaireDefinitions.Count;
            return interopLumDefs;
        }

        /// <summary>
        /// The engine id is the photometric data's Guid, which is the key luminaires match through
        /// MapUuid.
        /// </summary>
        private static SydeRa.Interop.LuminaireDefinition MapLuminaireDefinition(WarpPhotometricData warpPhotometricDatum)
        {
            var interopLumDef = new SydeRa.Interop.LuminaireDefinition()
            {
                Id = MapGuid(warpPhotometricDatum.Guid),
                luminousGeometry = MapLuminousGeometry(warpPhotometricDatum),
                Candela = MapDistribution(warpPhotometricDatum)
            };

            return interopLumDef;
        }

        private static SydeRa.Interop.QuadList MapLuminousGeometry(WarpPhotometricData warpPhotometricData)
        {
            var interopQuadList = new SydeRa.Interop.QuadList();
            foreach (var item in warpPhotometricData.Faces)
            {
                interopQuadList.Quads.Add(MapQuad(item));
            }
            interopQuadList.numQuads = interopQuadList.Quads.Count;
            return interopQuadList;
        }

        /// <summary>
        /// A luminous face must have exactly four vertices, mapped in order to Vert1–Vert4. Any
        /// other count throws, and MapLuminaireDefinitions catches it.
        /// </summary>
        private static SydeRa.Interop.Quad MapQuad(WarpLuminaireFace warpLuminaireFace)
        {
            var interopQuad = new SydeRa.Interop.Quad();
            if (warpLuminaireFace.Verts.Length == 4)
            {
                interopQuad.Vert1 = MapThreeD(warpLuminaireFace.Verts[0]);
                interopQuad.Vert2 = MapThreeD(warpLuminaireFace.Verts[1]);
                interopQuad.Vert3 = MapThreeD(warpLuminaireFace.Verts[2]);
                interopQuad.Vert4 = MapThreeD(warpLuminaireFace.Verts[3]);
            }
            else
            {
                throw new ArgumentOutOfRangeException($"Luminaire face has {warpLuminaireFace.Verts.Length} vertices.");
            }
            return interopQuad;
        }

        private static SydeRa.Interop.CandelaDistribution MapDistribution(WarpPhotometricData warpPhotometricData)
        {
            var interopCandelaDistribution = new SydeRa.Interop.CandelaDistribution()
            {
                photometryType = MapPhotometryType(warpPhotometricData.PhotometricType),
                Thetas = warpPhotometricData.ThetaAngles,
                numTheta = warpPhotometricData.ThetaAngles.Length,
                Psis = warpPhotometricData.PsiAngles,
                numPsi = warpPhotometricData.PsiAngles.Length,
            };

            // The intensity array must hold exactly numTheta × numPsi values; for 3 thetas and 2
            // psis that is 6, and any other length throws.
            if (((interopCandelaDistribution.numTheta) * (interopCandelaDistribution.numPsi)) != warpPhotometricData.LuminousIntensityData.Length)
            {
                throw new ArgumentOutOfRangeException("Luminous intensity data does not match theta and psi angles.");
            }

            // One candela list per azimuth
            for (int i = 0; i < interopCandelaDistribution.numPsi; ++i)
            {
                var candelaAtAzimuth = new SydeRa.Interop.CandelaAtAzimuth();
                candelaAtAzimuth.Candelas = new float[interopCandelaDistribution.numTheta];
                for (int j = 0; j < interopCandelaDistribution.numTheta; ++j)
                {
                    // The source array is theta-major, with all psi values for one theta stored
                    // together, while the output groups by psi. With numPsi = 2 and data [a0..a5],
                    // psi 0 receives indices 0, 2 and 4, and psi 1 receives 1, 3 and 5. Each list
                    // holds one value per theta.
                    int index = j * interopCandelaDistribution.numPsi + i;
                    candelaAtAzimuth.Candelas[j] = warpPhotometricData.LuminousIntensityData[index];
                }
                interopCandelaDistribution.Candelas.Add(candelaAtAzimuth);
            }

            return interopCandelaDistribution;
        }

        /// <summary>
        /// The integer codes 1, 2 and 3 select types C, B and A respectively; any other code throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static SydeRa.Interop.PhotometryType MapPhotometryType(int warpPhotometryType)
        {
            switch (warpPhotometryType)
            {
                case 1:
                    return SydeRa.Interop.PhotometryType.PhotometryTypeC;
                case 2:
                    return SydeRa.Interop.PhotometryType.PhotometryTypeB;
                case 3:
                    return SydeRa.Interop.PhotometryType.PhotometryTypeA;
                default:
                    throw new ArgumentOutOfRangeException(nameof(warpPhotometryType), warpPhotometryType, null);
            }
        }

        /// <summary>
        /// Writes the engine's per-point results into the document grids under a scope key. The key
        /// is the active scene's Id as a string when that scene exists, and otherwise the "Total
        /// Illuminance" label. A result whose grid Guid is not in the document throws, after
        /// earlier results have already been applied.
        /// </summary>
        public static void UpdateFromEngineResults(WarpDesignerDocument warpDocument, SydeRa.Interop.CalcResults calcGridResults)
        {
            // Whether or not scene is active
            Guid? activeScene = warpDocument.ActiveScene;
            var allScenes = warpDocument.SceneDefinitions;
            // A null ActiveScene compares unequal to every Id, so desiredScene is null and the
            // fallback key is used even without a HasValue check.
            var desiredScene = allScenes.FirstOrDefault(x => x.Id == activeScene);

            string scopeId = desiredScene?.Id.ToString() ?? MapCalcSubType(SydeRa.Interop.CalcGridCalcSubType.CgCalcsubtypeTotal);

            // Reset calc grid statuses
            warpDocument.CalcGrids.ForEach(x => x.CalcStatus = CalcStatus.NOTCALCULATED);

            foreach (var cgResult in calcGridResults.calcGridResults)
            {
                // Map the uuid
                var uuid = MapUuid(cgResult.calcGridUUID);

                // ToDictionary throws on duplicate grid Guids in the document.
                var docCalcGrids = warpDocument.CalcGrids.ToDictionary(x => x.Guid, x => x);
                if (!docCalcGrids.ContainsKey(uuid))
                {
                    throw new ArgumentOutOfRangeException($"Calc Grid {uuid} not found");
                }

                // Grab the calc grid from the document
                var warpDocumentCalcGrid = docCalcGrids[uuid];
                if (warpDocumentCalcGrid == null)
                {
                    throw new NullReferenceException($"Calc Grid {uuid} exists but is null");
                }

                // Only total-illuminance results are stored; direct and interreflected results are
                // read but ignored. An unknown subtype throws from
                // MapCalcSubTypeToPointValueTypes.
                bool isTotalIlluminance = MapCalcSubTypeToPointValueTypes(cgResult.calcSubType) == PointValueTypes.TotalIlluminance;
                if (isTotalIlluminance)
                {
                    // Values[i] goes to the i-th document calc point, matching the order in which
                    // MapCalcGrid sent the points. When Values is null, the lifted comparison with
                    // null is false, so no point is written, yet the grid is still marked
                    // CALCULATED.
                    for (int i = 0; i < cgResult.Values?.Length; ++i)
                    {
                        var calcPt = warpDocumentCalcGrid.CalcPoints[i];
                        calcPt.SetValue(scopeId, cgResult.Values[i]);
                    }

                    warpDocumentCalcGrid.CalcStatus = CalcStatus.CALCULATED; // We loaded it, so it's recalculated Assuming that there's a value for each point
                }
            }
        }

        /// <summary>
        /// Gives the display label for a subtype; here only the total label is used, as the
        /// fallback scope key.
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
        
        /// <summary>
        /// One ProjectMap is shared by material and geometry mapping, so the engine material ids on
        /// faces and meshes come from the same MaterialMap as the ids in the material list. Object
        /// initializers run in written order, so materials are mapped before geometry takes
        /// internal ids from the map.
        /// </summary>
        public static SydeRa.Interop.ProjectContainer ToEngineProjectContainer(WarpRevitDocument warpRevitDocument)
        {
            if (warpRevitDocument == null)
            {
                throw new ArgumentNullException(nameof(warpRevitDocument));
            }

            ProjectMap map = new ProjectMap(new MaterialMap(warpRevitDocument.Materials));

            var engineProject = new SydeRa.Interop.ProjectContainer
            {
                callingProgram = "Revit",
                Version = warpRevitDocument.Metadata.Version,
                projectName = warpRevitDocument.Metadata.Title,
                debugFlag = MapDebugFlag(warpRevitDocument.Metadata.DebugFlag),
                Levels = MapLevels(warpRevitDocument.Levels),
                Materials = MapMaterials(warpRevitDocument.Materials, map),
                Geometry = MapGeometry(warpRevitDocument, map),
                spatialElements = MapSpatialElements(warpRevitDocument.SpatialElements),
                Categories = MapCategories(warpRevitDocument.Categories)
            };

            return engineProject;
        }

        private static SydeRa.Interop.DebugFlag MapDebugFlag(WarpDebugFlag warpDebugFlag)
        {
            switch (warpDebugFlag)
            {
                case WarpDebugFlag.DEBUG:
                    return SydeRa.Interop.DebugFlag.DebugDebug;
                case WarpDebugFlag.RELEASE:
                    return SydeRa.Interop.DebugFlag.DebugRelease;
                default:
                    throw new ArgumentOutOfRangeException(nameof(warpDebugFlag), warpDebugFlag, null);
            }
        }
        
        /// <summary>
        /// Copies each category's Revit id and name, then sets numCategories from the filled list;
        /// every list in this file follows the same count pattern.
        /// </summary>
        private static SydeRa.Interop.CategoryList MapCategories(List<WarpCategory> warpCategories)
        {
            var interopCategories = new SydeRa.Interop.CategoryList();
            foreach (var item in warpCategories)
            {
                var category = new SydeRa.Interop.Category 
                {
                    Id = item.RevitId,
                    Name = item.Name
                };
                interopCategories.Categories.Add(category);
            }
            interopCategories.numCategories = interopCategories.Categories.Count;
            return interopCategories;
        }
        
        /// <summary>
        /// Elevation is narrowed with Convert.ToSingle, without the finite check that MapThreeD
        /// applies.
        /// </summary>
        private static SydeRa.Interop.LevelList MapLevels(List<WarpLevel> warpLevels)
        {
            var interopLevels = new SydeRa.Interop.LevelList();
            foreach (var item in warpLevels)
            {
                var level = new SydeRa.Interop.Level
                {
                    Id = item.RevitId,
                    Elevation = Convert.ToSingle(item.Elevation)
                };
                interopLevels.Levels.Add(level);
            }
            interopLevels.numLevels = interopLevels.Levels.Count;
            return interopLevels;
        }

        /// <summary>
        /// The default material always comes first, followed by the document's materials in order,
        /// so the list has one more entry than warpRevitDocument.Materials.
        /// </summary>
        private static SydeRa.Interop.MaterialList MapMaterials(List<WarpMaterial> warpMaterials, ProjectMap map)
        {
            var interopMaterials = new SydeRa.Interop.MaterialList();
            interopMaterials.Materials.Add(MapMaterial(Turbolift.WarpClasses.WarpUtilities.DefaultMaterial, map));
            foreach (var item in warpMaterials)
            {
                interopMaterials.Materials.Add(MapMaterial(item, map));
            }
            interopMaterials.numMaterials = interopMaterials.Materials.Count;
            return interopMaterials;
        }

        /// <summary>
        /// A missing Reflectance is sent as −1. A missing Transmittance is derived from
        /// Transparency as a percentage; for example, 40 gives 0.4.
        /// </summary>
        private static SydeRa.Interop.Material MapMaterial(WarpMaterial warpMaterial, ProjectMap map)
        {
            var interopMaterial = new SydeRa.Interop.Material
            {
                Id = map.MaterialMap.GetEngineIdFromVisualId(warpMaterial.VisualId),
                Reflectance = warpMaterial.Reflectance ?? -1.0f,
                Transmittance = warpMaterial.Transmittance ?? (warpMaterial.Transparency / 100.0f),
            };

            // Transmittance type.
            if(interopMaterial.Transmittance == 0)
            {
                // Only a transmittance of exactly 0 is unspecified. Any non-zero value, however
                // small, is typed below from IsImagePreserving.
                interopMaterial.transmittanceType = SydeRa.Interop.TransmittanceType.TransmittanceTypeUnspecified;
            }
            else
            {
                interopMaterial.transmittanceType = warpMaterial.IsImagePreserving ? SydeRa.Interop.TransmittanceType.TransmittanceTypeImagePreserving : SydeRa.Interop.TransmittanceType.TransmittanceTypeScattered;
            }
            interopMaterial.Color = MapColor(warpMaterial.Color);
            return interopMaterial;
        }

        /// <summary>
        /// Scales 0–255 channels to 0–1; for example, 128 becomes about 0.502.
        /// </summary>
        private static SydeRa.Interop.Rgba MapColor(WarpColor warpColor)
        {
            var interopColor = new SydeRa.Interop.Rgba()
            {
                Red = warpColor.Red / 255.0f,
                Green = warpColor.Green / 255.0f,
                Blue = warpColor.Blue / 255.0f,
            };
            return interopColor;
        }

        /// <summary>
        /// Element definitions are mapped before elements, both with the shared map, so definition
        /// faces and meshes receive internal ids first. Extents use the unchecked mapping.
        /// </summary>
        private static SydeRa.Interop.Geometry MapGeometry(WarpRevitDocument warpRevitDocument, ProjectMap map)
        {
            var interopGeometry = new SydeRa.Interop.Geometry();
            interopGeometry.Units = MapUnits(warpRevitDocument.Metadata.Units);
            interopGeometry.modelExtents = MapExtents(warpRevitDocument.Metadata);

            foreach (var item in warpRevitDocument.ElementDefinitions)
            {
                interopGeometry.elementDefinitions.Add(MapElement(item, map));
            }
            interopGeometry.numDefinitions = interopGeometry.elementDefinitions.Count;

            foreach (var item in warpRevitDocument.Elements)
            {
                interopGeometry.Elements.Add(MapElement(item, map));
            }
            interopGeometry.numElements = interopGeometry.Elements.Count;

            return interopGeometry;
        }

        /// <summary>
        /// Copies each spatial element's id, level and type. Its faces go through MapSpatialFace
        /// without a ProjectMap, so they get material id 0 and internal id 0.
        /// </summary>
        private static SydeRa.Interop.SpatialElementList MapSpatialElements(List<WarpSpatialElement> warpSpatialElements)
        {
            var interopSpatialElements = new SydeRa.Interop.SpatialElementList();
            foreach (var item in warpSpatialElements)
            {
                var spatialElement = new SydeRa.Interop.SpatialElement
                {
                    Id = item.Id,
                    levelID = item.RevitLevelId,
                    spatialElementType = MapSpatialElementType(item.Type)
                };
                foreach (var face in item.Faces)
                {
                    spatialElement.Faces.Add(MapSpatialFace(face));
                }
                spatialElement.numFaces = spatialElement.Faces.Count;
                interopSpatialElements.spatialElements.Add(spatialElement);
            }
            interopSpatialElements.numSpatialElements = interopSpatialElements.spatialElements.Count;


            return interopSpatialElements;
        }

        /// <summary>
        /// METERS, FEET and OTHER map to meter, foot and unspecified; other values throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static SydeRa.Interop.UnitsOfLength MapUnits(WarpUnits warpUnits)
        {
            switch (warpUnits)
            {
                case WarpUnits.METERS:
                    return SydeRa.Interop.UnitsOfLength.UnitsLengthMeter;

                case WarpUnits.FEET:
                    return SydeRa.Interop.UnitsOfLength.UnitsLengthFoot;

                case WarpUnits.OTHER:
                    return SydeRa.Interop.UnitsOfLength.UnitsLengthUnspecified;

                default:
                    throw new ArgumentOutOfRangeException(nameof(warpUnits), warpUnits, null);
            }
        }

        /// <summary>
        /// The four spatial types map one-to-one; other values throw ArgumentOutOfRangeException.
        /// </summary>
        private static SydeRa.Interop.SpatialElementType MapSpatialElementType(WarpSpatialElementType warpSpatialType)
        {
            switch (warpSpatialType)
            {
                case WarpSpatialElementType.ROOM:
                    return SydeRa.Interop.SpatialElementType.SpatialelementTypeRoom;
                case WarpSpatialElementType.AREA:
                    return SydeRa.Interop.SpatialElementType.SpatialelementTypeArea;
                case WarpSpatialElementType.SPACE:
                    return SydeRa.Interop.SpatialElementType.SpatialelementTypeSpace;
                case WarpSpatialElementType.ELECTRICALLOADAREA:
                    return SydeRa.Interop.SpatialElementType.SpatialelementTypeEla;
                default:
                    throw new ArgumentOutOfRangeException(nameof(warpSpatialType), warpSpatialType, null);
            }
        }

        /// <summary>
        /// Uses MapThreeD_ToInfinity, so extents beyond float range arrive as ±∞ instead of
        /// throwing.
        /// </summary>
        private static SydeRa.Interop.Extents MapExtents(WarpRevitDocumentMetadata warpMetadata)
        {
            var interopExtents = new SydeRa.Interop.Extents();
            interopExtents.Min = MapThreeD_ToInfinity(warpMetadata.MinExtents);
            interopExtents.Max = MapThreeD_ToInfinity(warpMetadata.MaxExtents);
            return interopExtents;
        }

        /// <summary>
        /// Maps solids, then instances, then meshes. Solid faces and meshes take internal ids from
        /// the shared map, so within an element the ids follow this order.
        /// </summary>
        private static SydeRa.Interop.Element MapElement(WarpElement warpElement, ProjectMap map)
        {
            var element = new SydeRa.Interop.Element
            {
                Id = warpElement.Id,
                levelID = warpElement.RevitLevelId,
                categoryID = warpElement.CategoryId
            };

            foreach (var solid in warpElement.Geometries.Solids)
            {
                element.Solids.Add(MapSolid(solid, map));
            }
            element.numSolids = element.Solids.Count;

            foreach (var instance in warpElement.Geometries.Instances)
            {
                element.Instances.Add(MapInstance(instance));
            }
            element.numInstances = element.Instances.Count;

            foreach (var mesh in warpElement.Geometries.Meshes)
            {
                element.Meshes.Add(MapMesh(mesh, map));
            }
            element.numMesh = element.Meshes.Count;

            element.isRoomBounding = warpElement.IsRoomBounding;
            return element;
        }

        /// <summary>
        /// Stores map.NextID on the WarpMesh itself, so the document keeps the id the engine sees.
        /// An empty ActiveMaterialID is filled from the mesh's Revit material id through the
        /// MaterialMap and written back, so later mappings reuse it. A null InternalId is sent as
        /// 0.
        /// </summary>
        private static SydeRa.Interop.Mesh MapMesh(WarpMesh warpMesh, ProjectMap map)
        {
            warpMesh.InternalId = map.NextID;
            if (warpMesh.ActiveMaterialID == Guid.Empty)
            {
                warpMesh.ActiveMaterialID = map.MaterialMap.GetVisualIdFromRevitId(warpMesh.RevitMaterialId);
            }
            var mesh = new SydeRa.Interop.Mesh
            {
                materialID = map.MaterialMap.GetEngineIdFromVisualId(warpMesh.ActiveMaterialID),
                meshFace = MapMeshFace(warpMesh),
                internalID = warpMesh.InternalId ?? 0
            };
            return mesh;
        }

        /// <summary>
        /// References the element definition by SymbolId and places it with the checked transform
        /// mapping.
        /// </summary>
        private static SydeRa.Interop.ElementInstance MapInstance(WarpInstance warpInstance)
        {
            var instance = new SydeRa.Interop.ElementInstance
            {
                elementDefinitionID = warpInstance.SymbolId,
                transformationMatrix = MapTransform(warpInstance.Transform)
            };
            return instance;
        }

        private static SydeRa.Interop.Solid MapSolid(WarpSolid warpSolid, ProjectMap map)
        {
            var solid = new SydeRa.Interop.Solid();
            foreach (var face in warpSolid.Faces)
            {
                solid.Faces.Add(MapGeometricFace(face, map));
            }
            solid.numFaces = solid.Faces.Count;
            return solid;
        }

        /// <summary>
        /// Spatial faces keep exact geometry only when planar and bounded by lines, arcs and
        /// ellipses, and they are mapped without a ProjectMap. Any other face, including a
        /// cylindrical one, comes back from MapFace as a mesh. A face type other than planar or
        /// mesh from MapFace throws.
        /// </summary>
        private static SydeRa.Interop.SpatialFace MapSpatialFace(IWarpFace warpFace)
        {
            var supportedFaceTypes = new List<WarpFaceType>{ WarpFaceType.PLANAR };
            var supportedCurveTypes = new List<WarpCurveType>{ WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
            var face = MapFace(warpFace, supportedFaceTypes, supportedCurveTypes, null);

            var interopFace = new SydeRa.Interop.SpatialFace();
            if (face.faceType == SydeRa.Interop.FaceType.FaceTypePlanar)
            {
                interopFace.spatialFaceType = SydeRa.Interop.SpatialFaceType.SpatialfaceTypePlanar;
                interopFace.planarFace = face.nonMeshFace;
            }
            else if (face.faceType == SydeRa.Interop.FaceType.FaceTypeMesh)
            {
                interopFace.spatialFaceType = SydeRa.Interop.SpatialFaceType.SpatialfaceTypeMesh;
                interopFace.meshFace = face.meshFace;
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(face.faceType), face.faceType, null);
            }

            return interopFace;
        }

        /// <summary>
        /// Element faces keep exact geometry for planar and cylindrical faces with the same curve
        /// types, and use the shared map for material and internal ids.
        /// </summary>
        private static SydeRa.Interop.Face MapGeometricFace(IWarpFace warpFace, ProjectMap map)
        {
            var interopFace = new SydeRa.Interop.SpatialFace();
            var supportedFaceTypes = new List<WarpFaceType>{ WarpFaceType.PLANAR, WarpFaceType.CYLINDRICAL };
            var supportedCurveTypes = new List<WarpCurveType>{ WarpCurveType.LINE, WarpCurveType.ARC, WarpCurveType.ELLIPSE };
            var face = MapFace(warpFace, supportedFaceTypes, supportedCurveTypes, map);
            return face;
        }

        /// <summary>
        /// Writes map?.NextID into the face, so mapping without a map sets the face's InternalId to
        /// null. The material is resolved from RevitMaterialId only when no ActiveMaterialID is set
        /// and a map is given; with no map, the engine material id is 0.
        /// </summary>
        private static SydeRa.Interop.Face MapFace(IWarpFace warpFace, List<WarpFaceType> supportedFaceTypes, List<WarpCurveType> supportedCurveTypes, ProjectMap map)
        {
            warpFace.InternalId = map?.NextID;
            if (warpFace.ActiveMaterialID == Guid.Empty && map != null)
            {
                warpFace.ActiveMaterialID = map.MaterialMap.GetVisualIdFromRevitId(warpFace.RevitMaterialId);
            }

            var face = new SydeRa.Interop.Face
            {
                materialID = map != null ? map.MaterialMap.GetEngineIdFromVisualId(warpFace.ActiveMaterialID) : 0,
                internalID = warpFace.InternalId.GetValueOrDefault()
            };

            // isValidFace is true when the face type is outside the supported list or any loop has
            // an unsupported curve, and true sends the face down the mesh branch below. For
            // example, a planar face bounded by lines and one arc keeps exact geometry, while a
            // cylindrical face in the spatial path is meshed.
            bool isValidFace = !supportedFaceTypes.Contains(warpFace.Type) || warpFace.Loops.Any(loop => loop.Curves.Any(curve => !supportedCurveTypes.Contains(curve.Type)));
            if (!isValidFace)
            {
                // The exact branch picks the engine type from the face's runtime class, not from
                // warpFace.Type. A supported face of any other class throws.
                if (warpFace is WarpPlanarFace)
                {
                    face.faceType = SydeRa.Interop.FaceType.FaceTypePlanar;
                    face.nonMeshFace = MapNonMeshFace(warpFace);
                }
                else if (warpFace is WarpCylindricalFace)
                {
                    face.faceType = SydeRa.Interop.FaceType.FaceTypeCylindrical;
                    face.nonMeshFace = MapNonMeshFace(warpFace);
                }
                else
                {
                    throw new ArgumentOutOfRangeException(nameof(warpFace), warpFace, null);
                }
            }
            else
            {
                // Face is of an unsupported type -- just mesh it
                face.faceType = SydeRa.Interop.FaceType.FaceTypeMesh;
                // A null Mesh yields an empty mesh face through MapMeshFace.
                face.meshFace = MapMeshFace(warpFace.Mesh);
            }
            return face;
        }

        /// <summary>
        /// Only planar faces carry a normal; cylindrical and other faces are sent with the zero
        /// vector. Each loop becomes an edge loop, in order.
        /// </summary>
        private static SydeRa.Interop.NonMeshFace MapNonMeshFace(IWarpFace warpFace)
        {
            var interopNonMeshFace = new SydeRa.Interop.NonMeshFace();

            if (warpFace is WarpPlanarFace face)
            {
                interopNonMeshFace.Normal = MapThreeD(face.Normal);
            }
            else
            {
                interopNonMeshFace.Normal = new SydeRa.Interop.ThreeD {X = 0, Y = 0, Z = 0};
            }

            foreach (var item in warpFace.Loops)
            {
                interopNonMeshFace.edgeLoops.Add(MapEdgeLoop(item));
            }
            interopNonMeshFace.numEdgeLoops = interopNonMeshFace.edgeLoops.Count;

            return interopNonMeshFace;
        }

        private static SydeRa.Interop.EdgeLoop MapEdgeLoop(WarpEdgeLoop warpEdgeLoop)
        {
            var interopEdgeLoop = new SydeRa.Interop.EdgeLoop();
            foreach (var item in warpEdgeLoop.Curves)
            {
                interopEdgeLoop.Edges.Add(MapEdge(item));
            }
            interopEdgeLoop.numEdges = interopEdgeLoop.Edges.Count;
            return interopEdgeLoop;
        }

        /// <summary>
        /// The edge type is chosen by runtime class: line, arc or ellipse, and any other curve
        /// throws. Radii are narrowed with Convert.ToSingle, while points and vectors use the
        /// checked MapThreeD.
        /// </summary>
        private static SydeRa.Interop.Edge MapEdge(IWarpCurve warpEdge)
        {
            var interopEdge = new SydeRa.Interop.Edge();
            interopEdge.isBound = warpEdge.IsBound;

            if (warpEdge is WarpLine line)
            {
                interopEdge.edgeType = SydeRa.Interop.EdgeType.EdgeTypeLine;
                interopEdge.edgeTypeLine = new SydeRa.Interop.EdgeStartEnd
                {
                    Start = MapThreeD(line.StartPoint),
                    End = MapThreeD(line.EndPoint)
                };
            }
            else if (warpEdge is WarpArc arc)
            {
                interopEdge.edgeType = SydeRa.Interop.EdgeType.EdgeTypeArc;
                interopEdge.edgeTypeArc = new SydeRa.Interop.EdgeArc
                {
                    Center = MapThreeD(arc.Center),
                    Radius = Convert.ToSingle(arc.Radius),
                    Normal = MapThreeD(arc.Normal),
                    startEnd = new SydeRa.Interop.EdgeStartEnd
                    {
                        Start = MapThreeD(arc.StartPoint),
                        End = MapThreeD(arc.EndPoint)
                    }
                };
            }
            else if (warpEdge is WarpEllipse ellipse)
            {
                interopEdge.edgeType = SydeRa.Interop.EdgeType.EdgeTypeEllipse;
                interopEdge.edgeTypeEllipse = new SydeRa.Interop.EdgeEllipse
                {
                    Center = MapThreeD(ellipse.Center),
                    radiusX = Convert.ToSingle(ellipse.RadiusX),
                    radiusY = Convert.ToSingle(ellipse.RadiusY),
                    Normal = MapThreeD(ellipse.Normal),
                    xDirVector = MapThreeD(ellipse.XDirection),
                    yDirVector = MapThreeD(ellipse.YDirection),
                    startEnd = new SydeRa.Interop.EdgeStartEnd
                    {
                        Start = MapThreeD(ellipse.StartPoint),
                        End = MapThreeD(ellipse.EndPoint)
                    }
                };
            }
            else
            {
                throw new ArgumentOutOfRangeException(nameof(warpEdge), warpEdge.GetType(), "Unsupported Edge type");
            }

            return interopEdge;
        }

        /// <summary>
        /// A null mesh returns an empty MeshFace with its counts left at their defaults. Otherwise
        /// vertices and triangles keep their order, so triangle indices still point at the same
        /// vertices.
        /// </summary>
        private static SydeRa.Interop.MeshFace MapMeshFace(WarpMesh warpMeshFace)
        {
            var meshFace = new SydeRa.Interop.MeshFace();
            if (warpMeshFace != null)
            {
                foreach (var vertex in warpMeshFace.Vertices)
                {
                    meshFace.Verts.Add(MapThreeD(vertex));
                }
                meshFace.numVerts = meshFace.Verts.Count;

                foreach (var triangle in warpMeshFace.Triangles)
                {
                    meshFace.Triangles.Add(MapTriangle(triangle));
                }
                meshFace.numTriangles = meshFace.Triangles.Count;
            }
            return meshFace;
        }

        /// <summary>
        /// Each triangle must have exactly three indices. Convert.ToInt32 throws OverflowException
        /// for an index outside the int range.
        /// </summary>
        private static SydeRa.Interop.TriangleIndex MapTriangle(WarpTriangle warpTriangle)
        {
            var interopTriangle = new SydeRa.Interop.TriangleIndex();
            if (warpTriangle.Indices.Count != 3)
            {
                throw new ArgumentOutOfRangeException(nameof(warpTriangle.Indices), warpTriangle.Indices, "Triangle must have 3 indices");
            }
            interopTriangle.V1 = Convert.ToInt32(warpTriangle.Indices[0]);
            interopTriangle.V2 = Convert.ToInt32(warpTriangle.Indices[1]);
            interopTriangle.V3 = Convert.ToInt32(warpTriangle.Indices[2]);

            return interopTriangle;
        }

        /// <summary>
        /// Serializes the rendering output with protobuf-net into a byte array and wraps it in a
        /// WarpBlob. Size is the byte count, and Description holds a fixed type label.
        /// </summary>
        public static WarpBlob FromRenderingOutput(SydeRa.Interop.RenderingOutput rendering)
        {
            byte[] serializedBlob;
            using (var ms = new System.IO.MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(ms, rendering);
                serializedBlob = ms.ToArray();
            }

            var blob = new WarpBlob()
            {
                Description = "WarpEngine.Interop.RenderingOutput",
                Size = serializedBlob.Length,
                Blob = serializedBlob,
            };
            return blob;
        }
        #endregion
    }
}
