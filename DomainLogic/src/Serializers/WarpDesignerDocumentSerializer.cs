/*
 * Converts a project's data into a WarpDesignerDocument. SerializeProject reads scenes, the calc
 * grids of one drawing, product definitions, luminaire locations, rooms, arrangements, materials,
 * settings, mesh material overrides and category overrides, and passes each entity to a ToWarp
 * overload or helper that copies its fields into a Warp type. Luminaire definitions must be added
 * before luminaire instances, because the instance conversion looks up each definition's ID and
 * LLF in the document's LuminaireDefinitions list. AddLuminaireDefinition converts photometry,
 * parsing IES bytes where present, builds components from luminaire blocks, and recurses one level
 * into alternate products. Block geometry becomes either mesh triangles or a six-face box solid.
 */
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.AlternateProducts;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.RevitProperties;
using DomainData.Project;
using DomainData.Scene;
using DomainLogic.Services;
using CYRINO.Photom;
using System.Linq;
using Turbolift.WarpClasses;
using System.Numerics;

namespace DomainLogic.Serializers
{
    /// <summary>
    /// Holds no fields, so every SerializeProject call fills a new WarpDesignerDocument and keeps
    /// no state between calls.
    /// </summary>
    internal class WarpDesignerDocumentSerializer : IWarpSerializer
    {
        /// <summary>
        /// Builds the whole document in a fixed order. Definitions come before instances, and
        /// scenes before grids, because later steps read what earlier steps produced. drawingId
        /// filters only the calc grids. When calcBoundary is given, its meshes become the
        /// document's Faces.
        /// </summary>
        public WarpDesignerDocument SerializeProject(IProjectData projectData, Guid drawingId, Region? calcBoundary = null)
        {
            var designerDoc = new WarpDesignerDocument();

            SceneController sceneManager = new SceneController(projectData); // instantiate scene manager
            SceneDefinition[] scenes = sceneManager.GetScenes(); // retrieve all scene definitions

            // Null when the scene controller reports no active scene.
            designerDoc.ActiveScene = sceneManager.GetActiveScene()?.Id;
            foreach (var scene in scenes)
            {
                // Scenes are converted on their own here. The same array is also passed to every
                // calc grid conversion below, so each grid point can carry one value per scene.
                designerDoc.SceneDefinitions.Add(ToWarp(scene));
            }

            // Only calc grids that belong to drawingId are exported. The other entity types below
            // are read for the whole project.
            var calcGridsVM = projectData.GetDrawingEntityType<CalcGrid>(drawingId);
            foreach (var calcGridVM in calcGridsVM)
            {
                // The grid conversion checks each scene's IncludedCalcAreas, so a grid that no
                // scene includes gets points with empty value maps.
                designerDoc.CalcGrids.Add(ToWarp(calcGridVM, scenes));
            }

            // grab all luminaire definitions form project
            var allExistingLuminaireDefinitions = projectData.GetEntityType<BaseProductDefinition>();

            // add luminaire definitions to document
            foreach (var productDefinition in allExistingLuminaireDefinitions)
            {
                // collect all Objects hidden within product properties (iesFiles) - create their definitions and add them to designerDoc
                // block instance transforms should already be stored inside designer doc via Designer Solid Object Mapping so we shouldn't have to attach these extra properties to the project
                AddLuminaireDefinition(designerDoc, productDefinition);
            }

            // Keyed by level Id so that luminaire instances and arrangements can map their level
            // Guid to a Revit level id. ToDictionary throws if two levels share an Id.
            var allLevels = projectData.GetEntityType<Level>().ToDictionary(x => x.Id, x => x);
            // Instantiate all luminaire instances defined in designer model
            var allLuminaireLocations = ProductSchedule.GetAllLocations(projectData);

            // This must stay after the definition loop. Each instance's LuminaireDefinitionID and
            // fallback LLF come from designerDoc.LuminaireDefinitions, and alternate-only
            // definitions sit in a separate list that this lookup does not search.
            foreach (var luminaireLocation in allLuminaireLocations)
            {
                designerDoc.LuminaireInstances.Add(ToWarp(luminaireLocation, designerDoc.LuminaireDefinitions, allLevels));
            }


            var allRooms = RoomSchedule.GetAllRooms(projectData);
            foreach (var room in allRooms)
            {
                // Each room becomes a region. Only user-drawn regions carry a perimeter and a
                // height.
                designerDoc.Regions.Add(ToWarp(room));
            }

            var allArrangements = projectData.GetEntityType<DomainData.Arrangement.Arrangement>().ToList();

            foreach (var arrangement in allArrangements)
            {
                // A missing or null LevelId leaves relatedLevel null, and the arrangement is then
                // exported with level id -1.
                Level? relatedLevel = allLevels.TryGetValue(arrangement.Settings.LevelId.GetValueOrDefault(), out var level) ? level : null;
                designerDoc.Arrangements.Add(ToWarp(arrangement, relatedLevel?.RevitId ?? -1));
            }

            //get material informations
            var materials = projectData.GetEntityType<DomainData.Entity.RevitProperties.Material>();
            foreach (var material in materials)
            {
                // Revit materials and override materials below share the one Materials list. The
                // two kinds can be told apart because override materials have a null RevitId.
                designerDoc.Materials.Add(ToWarp(material));
            }

            //get material informations
            var overrideMaterials = projectData.GetEntityType<DomainData.Entity.OverrideMaterial>();
            foreach (var overrideMaterial in overrideMaterials)
            {
                // Override materials use the same reflectance mapping, but their Revit-only
                // surface fields are zeroed.
                designerDoc.Materials.Add(ToWarp(overrideMaterial));
            }

            // Without a boundary, Faces keeps whatever the document was constructed with.
            if (calcBoundary != null)
            {
                designerDoc.Faces = ConvertRegionToWarpFaceList(calcBoundary);
            }

            // Only the first ProjectSettings entity is used. When there is none, Settings is never
            // assigned.
            var projectSettings = projectData.GetEntityType<ProjectSettings>().FirstOrDefault();

            if (projectSettings != null)
            {
                designerDoc.Settings = new WarpSettings();
                // UserAppSettings is created empty. No user app values are copied from the
                // project.
                designerDoc.Settings.UserAppSettings = new WarpUserAppSettings()
                {
                };
                // The enum casts go by numeric value, so the project and Warp unit enums must keep
                // matching member values for the units to carry over.
                designerDoc.Settings.ProjectSettings = new WarpProjectSettings()
                {
                    LengthUnit = (WarpLengthUnit)projectSettings.LengthUnit,
                    IlluminanceUnit = (WarpIlluminanceUnit)projectSettings.IlluminanceUnit,
                    DefaultLLF = projectSettings.DefaultLLF,
                    GridShowPoints = projectSettings.GridShowPoints,
                    GridShowValues = projectSettings.GridShowValues,
                    GridShowHeatmap = projectSettings.GridShowHeatmap,
                    GridShowSummary = projectSettings.GridShowSummary,
                    LuminaireShowWebs = projectSettings.LuminaireShowWebs,
                    GridDecimalPlaces = projectSettings.GridDecimalPlaces,
                    LuminaireLabels = projectSettings.LuminaireLabels
                };
            }



            // Override detection (Revit-side user tweaks)
            foreach (var mesh in projectData.GetDrawingEntityType<Mesh>(x => x is Mesh m && m.OverrideMaterialId != Guid.Empty))
            {
                // Indexer assignment, not Add, so a repeated mesh Id overwrites the earlier entry
                // instead of throwing. The predicate selects meshes from every drawing, not only
                // drawingId.
                designerDoc.SurfaceMaterialChanges[mesh.Id] = mesh.OverrideMaterialId;
            }

            var categories = projectData.GetEntityType<Category>();
            // When the project has no categories, CategoryCalcOverrides is never assigned here.
            if (categories != null && categories.Any())
            {
                designerDoc.CategoryCalcOverrides = new Dictionary<Guid, WarpCategoryCalcOverride>();
                foreach (var cat in categories)
                {
                    // A category enters only when it is hidden or has a non-default setting. The
                    // switch then writes an entry only for Floor, Ceiling or None, so a hidden
                    // category whose setting is Default ends up with no entry.
                    if (cat.IsDisplayed is false || cat.CalcSetting is not Category.CalculationSetting.Default)
                    {
                        switch (cat.CalcSetting)
                        {
                            case Category.CalculationSetting.Floor:
                                designerDoc.CategoryCalcOverrides[cat.Id] = WarpCategoryCalcOverride.Floor;
                                break;
                            case Category.CalculationSetting.Ceiling:
                                designerDoc.CategoryCalcOverrides[cat.Id] = WarpCategoryCalcOverride.Ceiling;
                                break;
                            case Category.CalculationSetting.None:
                                designerDoc.CategoryCalcOverrides[cat.Id] = WarpCategoryCalcOverride.None;
                                break;
                        }
                    }
                }
            }

            // The schedules are keyed by title. Dictionary.Add throws if a title is repeated.
            designerDoc.Schedules = new Dictionary<string, string>();
            designerDoc.Schedules.Add("Calculation Schedule", WarpUtils.GridTableStrings(projectData));

            designerDoc.Schedules.Add("Luminaire Schedule", WarpUtils.LuminaireTableStrings(projectData));

            designerDoc.Schedules.Add("Power Density Schedule", WarpUtils.PowerTableStrings(projectData));

            // A scene gets its own schedules if it includes any calc area or luminaire setting, or
            // if it is the active scene. GetActiveScene is queried again for each scene tested.
            var includedScenes = scenes.Where(scene => scene.IncludedCalcAreas.Any() || scene.IncludedLuminaireDefinitionSettings.Any() || (scene.Id == sceneManager.GetActiveScene()?.Id)).ToList();

            // check if scenes other than the active scene are supposed to have their own schedule
            if (includedScenes.Count > 1)
            {
                foreach (var scene in includedScenes)
                {
                    // Titles are built from scene names, so two included scenes with the same Name
                    // would make Add throw on the second.
                    designerDoc.Schedules.Add($"Calculation Schedule - ({scene.Name})", WarpUtils.GridTableStrings(projectData, scene));
                    designerDoc.Schedules.Add($"Luminaire Schedule - ({scene.Name})", WarpUtils.LuminaireTableStrings(projectData, scene));
                }

            }


            return designerDoc;
        }


        /// <summary>
        /// Copies the scene's identity, included calc areas and displayed value types. IsOutdoor
        /// picks HybridOutdoor and anything else picks Indoor.
        /// </summary>
        private static WarpSceneDefinition ToWarp(SceneDefinition scene)
        {
            var warpScene = new WarpSceneDefinition()
            {
                Id = scene.Id,
                Name = scene.Name,
                IsDefault = scene.IsDefault,
                IncludedCalcAreas = scene.IncludedCalcAreas,
                DisplayValues = WarpUtils.ToPointValueTypes(scene.DisplayedValues),
                CalcType = scene.IsOutdoor ? WarpCalcType.HybridOutdoor : WarpCalcType.Indoor
            };

            // Only SceneMultiplier is carried across for each luminaire definition setting in the
            // scene, keyed by the same key as in the source.
            foreach (var luminaireDef in scene.IncludedLuminaireDefinitionSettings)
            {
                warpScene.IncludedLuminaireDefinitionSettings.Add(luminaireDef.Key, new WarpSceneLuminaireParameters()
                {
                    SceneMultiplier = luminaireDef.Value.SceneMultiplier,
                });
            }

            return warpScene;
        }

        /// <summary>
        /// Converts one calc grid. Verts and Normal hold the grid in 3D, while VertsXY, GridCenter
        /// and the spacing fields describe it in its own 2D plane. CalcType and ValueDescriptions
        /// are always set for Indoor, whatever the scenes say.
        /// </summary>
        public static WarpCalcGrid ToWarp(CalcGrid calcGrid, IEnumerable<SceneDefinition> sceneDefinitions)
        {
            var warpCalcGrid = new WarpCalcGrid()
            {
                Guid = calcGrid.Id,
                Label = calcGrid.Label,
                Detail = calcGrid.Detail,
                CalcType = GridCalcType.Indoor, // set ray calc type
                BoundaryType = GridBoundaryType.Default, // set boundary type
                Verts = calcGrid.Get3DVerticies().Select(WarpUtils.ToWarpXYZ).ToArray(),
                Normal = WarpUtils.ToWarpXYZ(calcGrid.Normal),
                IsVisible = calcGrid.IsVisible,
                DisplayPrecision = calcGrid.DisplayPrecision,
                TextSize = calcGrid.TextSize,
                ShowPoints = calcGrid.ShowPoints,
                ShowValues = calcGrid.ShowValues,
                ShowHeatMap = calcGrid.ShowHeatmap,
                ShowSummary = calcGrid.ShowSummary,
                DisplayedValues = WarpUtils.ToPointValueTypes(calcGrid.DisplayedValues),
                CalcStatus = WarpUtils.ToCalcStatus(calcGrid.State),
                FamilyInstanceProperty = new WarpFamilyInstanceProperty(),
                Color = WarpUtils.ToWarpColor(calcGrid.Color),
                ValueDescriptions = WarpGridPointValueDescriptionExtensions.GetPointValueDescriptions(GridCalcType.Indoor),
                VertsXY = calcGrid.Vertices.Select(WarpUtils.ToWarpXY).ToArray(),
                ColumnSpacing = calcGrid.ColumnSpacing,
                RowSpacing = calcGrid.RowSpacing,
                GridOrientationDegrees = calcGrid.GridOrientationDegrees,
                GridCenter = WarpUtils.ToWarpXY(calcGrid.GridCenter),
                SummaryOffset = WarpUtils.ToWarpXY(calcGrid.SummaryOffset),
                ParentRegionId = calcGrid.ParentRegionId,
                Basepoint = WarpUtils.ToWarpXYZ(calcGrid.Basepoint),
                Orientation = WarpUtils.ToWarpTransform(calcGrid.Transform.Rotation),
                CalcStatusSceneMap = calcGrid.GetAllScenesState().ToDictionary(
                    kvp => kvp.Key,                        // copy Guid
                    kvp => WarpUtils.ToCalcStatus(kvp.Value) // convert CalculationState to CalcStatus
                )
            };

            // When the grid has no criteria, the Warp criteria field is left at its default and no
            // thresholds are exported.
            if (calcGrid.Criteria != null)
            {
                warpCalcGrid.Criteria = new WarpCriteria()
                {
                    Average = calcGrid.Criteria.Average,
                    Minimum = calcGrid.Criteria.Minimum,
                    Maximum = calcGrid.Criteria.Maximum,
                    AveMinRatio = calcGrid.Criteria.AveMinRatio,
                    MaxMinRatio = calcGrid.Criteria.MaxMinRatio,

                    AverageEnabled = calcGrid.Criteria.AverageEnabled,
                    MinimumEnabled = calcGrid.Criteria.MinimumEnabled,
                    MaximumEnabled = calcGrid.Criteria.MaximumEnabled,
                    AveMinRatioEnabled = calcGrid.Criteria.AveMinRatioEnabled,
                    MaxMinRatioEnabled = calcGrid.Criteria.MaxMinRatioEnabled,
                };
            }

            // Masking boundaries are exported as 2D outlines in the same XY space as VertsXY.
            foreach (var maskingBoundary in calcGrid.MaskingBoundaries)
            {
                warpCalcGrid.MaskingBoundaries.Add(new WarpMaskingBoundary()
                {
                    Boundary = maskingBoundary.Vertices.Select(WarpUtils.ToWarpXY).ToArray()
                });
            }


            // The array is sized once from the grid's point count, and every index is filled by
            // the loop below.
            warpCalcGrid.CalcPoints = new WarpCalcPoint[calcGrid.CalcPoints.Length];
            for (int i = 0; i < calcGrid.CalcPoints.Length; i++)
            {
                WarpCalcPoint warpCalcPoint = new WarpCalcPoint()
                {
                    Included = calcGrid.GetCalcPointIncludedAtIndex(i),
                    Location = WarpUtils.ToWarpXYZ(calcGrid.GetCalcPointLocationAtIndex(i)),
                    LocationXY = WarpUtils.ToWarpXY(calcGrid.GetCalcPointLocationXYAtIndex(i)),
                    Value = new Dictionary<string, float>()
                };
                // Values are keyed by scene Id string, and only for scenes whose IncludedCalcAreas
                // hold this grid. For example, a grid included in scenes A and B but not C gives
                // each point exactly two entries.
                foreach (var sceneDefinition in sceneDefinitions)
                {
                    if (sceneDefinition.IncludedCalcAreas.Contains(calcGrid.Id))
                    {
                        warpCalcPoint.Value.Add(
                            sceneDefinition.Id.ToString(),
                            calcGrid.GetCalcPointValueAtIndex(i, sceneDefinition.Id)
                        );
                    }
                }

                warpCalcGrid.CalcPoints[i] = warpCalcPoint;
            }

            return warpCalcGrid;
        }

        /// <summary>
        /// Converts one placed product. The Revit instance id becomes ID, and the level maps to its
        /// Revit id, or -1 when the level Guid is not in levels.
        /// </summary>
        public static WarpLuminaireInstance ToWarp(ProductInsert productInsert, List<WarpLuminaireDefinition> luminaireDefinitions, Dictionary<Guid, Level> levels)
        {
            var warpLuminaireInstance = new WarpLuminaireInstance()
            {
                Guid = productInsert.Id,
                LuminaireDefinitionGuid = productInsert.ProductDefinitionId,
                ID = productInsert.RevitInstanceId,
                IsVisible = productInsert.IsVisible,
                ShowTag = productInsert.ShowTag,
                FamilyInstanceProperty = new WarpFamilyInstanceProperty()
                {
                    LevelId = levels.ContainsKey(productInsert.LevelGuid) ? levels[productInsert.LevelGuid].RevitId : -1,
                },

            };

            // A linear search of the definitions already converted. No match leaves
            // productDefinition null and LuminaireDefinitionID at -1.
            var productDefinition = luminaireDefinitions.Find(def => def.Guid == productInsert.ProductDefinitionId);
            warpLuminaireInstance.LuminaireDefinitionID = productDefinition?.ID ?? -1;

            var productInsertProperties = productInsert.GetProperty<LuminaireInstance>();
            // Picks the LLF in order of priority: the instance's own LightLossFactor when it holds
            // a double, otherwise the definition's LLF, otherwise 1. For example, an instance with
            // no factor whose definition has 0.85 exports 0.85.
            if (productInsertProperties is { LightLossFactor: double instanceLLF })
            {
                warpLuminaireInstance.LLF = (float)instanceLLF;
            }
            else if (productDefinition != null)
            {
                warpLuminaireInstance.LLF = productDefinition.LLF;
            }
            else
            {
                warpLuminaireInstance.LLF = 1;
            }

            XYZ basepoint = productInsert.Basepoint;
            OrientationMatrix orientationMatrix = productInsert.OrientationMatrix;
            // The basepoint and orientation matrix are combined into one Warp transform.
            warpLuminaireInstance.Transform = WarpUtils.ToWarpTransform(basepoint, orientationMatrix);


            return warpLuminaireInstance;
        }

        /// <summary>
        /// Every region starts with type Unknown. Only a UserRegion is retyped as User and given a
        /// perimeter and height, so other regions are identified only by Guid and Revit spatial
        /// element id.
        /// </summary>
        public static WarpRegion ToWarp(Region region)
        {
            var warpRegion = new WarpRegion()
            {
                Name = region.Label,
                DesignerRegionGuid = region.Id,
                RevitSpatialElementId = region.RevitSpatialElementId,
                RegionType = WarpRegionType.Unknown
            };

            if (region is UserRegion userRegion)
            {
                warpRegion.RegionType = WarpRegionType.User;
                warpRegion.Perimeter = userRegion.Perimeter.Select(WarpUtils.ToWarpXYZ).ToList();
                warpRegion.Height = userRegion.Height;
            }

            return warpRegion;
        }

        /// <summary>
        /// Copies an arrangement's layout settings one to one. levelId is already resolved by the
        /// caller, with -1 meaning no level. Optional points stay null when unset, and enum
        /// settings are cast by numeric value.
        /// </summary>
        private static WarpArrangement ToWarp(DomainData.Arrangement.Arrangement arrangement, long levelId)
        {
            var warp = new WarpArrangement()
            {
                LayoutName = arrangement.LayoutName,
                Perimeter = arrangement.Perimeter.Select(pt => WarpUtils.ToWarpXYZ(pt)).ToList(),
                Instances = arrangement.GetInstances().Select(i => i.Id).ToList(),
                Settings = new WarpArrangementSettings
                {
                    Pt1 = WarpUtils.ToWarpXYZ(arrangement.Settings.Pt1),
                    Pt2 = WarpUtils.ToWarpXYZ(arrangement.Settings.Pt2),
                    Pt3 = WarpUtils.ToWarpXYZ(arrangement.Settings.Pt3),
                    Width = arrangement.Settings.Width,
                    Length = arrangement.Settings.Length,
                    MountingHeight = arrangement.Settings.MountingHeight,
                    RectangularLayout = (WarpLayoutKind)arrangement.Settings.RectangularLayout,
                    Positioning = (WarpPositionKind)arrangement.Settings.Positioning,
                    QuantityRow = arrangement.Settings.QuantityRow,
                    QuantityColumn = arrangement.Settings.QuantityColumn,
                    SpacingRow = arrangement.Settings.SpacingRow,
                    SpacingColumn = arrangement.Settings.SpacingColumn,
                    ProductDefinitionId = ((arrangement.Source as ProductInsert)?.ProductDefinitionId),
                    SuspensionLength = arrangement.Settings.SuspensionLength,
                    RegionId = arrangement.Settings.RoomId,

                    AverageIlluminance = arrangement.Settings.AverageIlluminance,
                    WorkplaneHeight = arrangement.Settings.WorkplaneHeight,
                    Orientation = arrangement.Settings.Orientation,
                    ShowProductTags = arrangement.Settings.ShowProductTags,
                    LevelId = levelId,

                    DesignQuantity = arrangement.Settings.DesignQuantity,
                    LightingPowerDensity = arrangement.Settings.LightingPowerDensity,

                    GridX = arrangement.Settings.GridX is { } gx ? WarpUtils.ToWarpXYZ(gx) : null,
                    GridY = arrangement.Settings.GridY is { } gy ? WarpUtils.ToWarpXYZ(gy) : null,

                    CeilingGrid = (WarpCeilingGridKind)arrangement.Settings.CeilingGrid,
                    GridIntersection = arrangement.Settings.GridIntersection is { } gi ? WarpUtils.ToWarpXYZ(gi) : null,

                    PathPoints = arrangement.Settings.PathPoints?.Select(WarpUtils.ToWarpXYZ).ToArray(),
                    CenterAlongPath = arrangement.Settings.CenterAlongPath,
                    OrientToPath = arrangement.Settings.OrientToPath,

                    ArcStart = arrangement.Settings.ArcStart is { } achStart ? WarpUtils.ToWarpXYZ(achStart) : null,
                    ArcEnd = arrangement.Settings.ArcEnd is { } achEnd ? WarpUtils.ToWarpXYZ(achEnd) : null,
                    ArcTangentPt = arrangement.Settings.ArcTangentPt is { } tangentPt ? WarpUtils.ToWarpXYZ(tangentPt) : null,

                    CircleCenter = arrangement.Settings.CircleCenter is { } circleCenterPt ? WarpUtils.ToWarpXYZ(circleCenterPt) : null,
                    CircleEdgePt = arrangement.Settings.CircleEdgePt is { } circleEdgePt ? WarpUtils.ToWarpXYZ(circleEdgePt) : null,

                    PreviousStrategyType = arrangement.Settings.PreviousStrategyType,
                }
            };

            // Instances lists only the Ids of the arrangement's placed products.
            // ProductDefinitionId is null unless Source is a ProductInsert.
            return warp;
        }

        /// <summary>
        /// Covert Material to Warp Material so Lumenion can read it.
        /// </summary>
        /// <param name="material">the material of as room</param>
        /// <returns>Warp Material</returns>
        internal static WarpMaterial ToWarp(DomainData.Entity.RevitProperties.Material material)
        {
            // Only the R, G and B channels of the color are copied. VisualId holds the project
            // entity Id, while RevitId holds the Revit-side id.
            var warpMaterial = new WarpMaterial()
            {
                RevitId = material.RevitId,
                Name = material.Name,
                Color = new WarpColor
                {
                    Red = material.Color.R,
                    Green = material.Color.G,
                    Blue = material.Color.B
                },
                Transparency = material.Transparency,
                Smoothness = material.Smoothness,
                Shininess = material.Shininess,

                //modern Visual Reflectance data
                CalculatedReflectance = material.VisualReflectance.CalculatedReflectance, // Global Specular from LOD Heavy. We may/may not want to use this value during calculations.
                Reflectance = material.VisualReflectance.UserReflectance,                 // User-specified Reflectance from LOD Medium.
                Transmittance = material.VisualReflectance.Transmittance,                 // Specular Transmission/Translucency from LOD Medium.
                IsImagePreserving = !material.VisualReflectance.IsDiffuseTransmittance,   // Aligned with the LOD Medium and Heavy Scene setting.

                VisualId = material.Id
            };

            return warpMaterial;
        }

        /// <summary>
        /// Mirrors the Revit material overload so that override materials can sit in the same
        /// Materials list. RevitId is null because override materials have no Revit element.
        /// </summary>
        internal static WarpMaterial ToWarp(DomainData.Entity.OverrideMaterial material)
        {
            var warpMaterial = new WarpMaterial()
            {
                RevitId = null,
                Name = material.Name,
                Color = new WarpColor
                {
                    Red = material.Color.R,
                    Green = material.Color.G,
                    Blue = material.Color.B
                },
                Transparency = 0, // Not applicable for override materials
                Smoothness = 0,   // Not applicable for override materials
                Shininess = 0,    // Not applicable for override materials

                //modern Visual Reflectance data
                CalculatedReflectance = material.VisualReflectance.CalculatedReflectance, // Global Specular from LOD Heavy. We may/may not want to use this value during calculations.
                Reflectance = material.VisualReflectance.UserReflectance,                 // User-specified Reflectance from LOD Medium.
                Transmittance = material.VisualReflectance.Transmittance,                 // Specular Transmission/Translucency from LOD Medium.
                IsImagePreserving = !material.VisualReflectance.IsDiffuseTransmittance,   // Aligned with the LOD Medium and Heavy Scene setting.

                VisualId = material.Id
            };

            return warpMaterial;
        }

        /// <summary>
        /// Converts one product definition and appends it to LuminaireDefinitions, or to
        /// AlternateLuminaireDefinitions when alternate is true. The flag also stops recursion, so
        /// an alternate's own alternates are recorded by Id but not converted again.
        /// </summary>
        private void AddLuminaireDefinition(WarpDesignerDocument designerDoc, BaseProductDefinition productDefinition, bool alternate = false)
        {
            var warpLuminaireDef = new WarpLuminaireDefinition();
            warpLuminaireDef.Guid = productDefinition.Id;

            warpLuminaireDef.Label = productDefinition.Label;
            warpLuminaireDef.Manufacturer = productDefinition.Manufacturer;
            warpLuminaireDef.Description = productDefinition.Description;
            warpLuminaireDef.Catalog = productDefinition.Catalog;
            warpLuminaireDef.WebsiteURL = productDefinition.WebsiteURL;
            // A missing spec sheet or image file gives an empty string rather than null.
            warpLuminaireDef.SpecSheetPath = productDefinition.SpecSheetFile?.SourcePath ?? string.Empty;
            warpLuminaireDef.ProductImage = productDefinition.ProductImage?.SourcePath ?? string.Empty;
            warpLuminaireDef.LLF = productDefinition.LightLossFactor;

            // Lets a property's ParentPropertyId be resolved to its parent property. ToDictionary
            // throws if two properties share an Id.
            var productDefinitionLookups = productDefinition.Properties.ToDictionary(p => p.Id);
            // Collects the sub-products already represented by a photometric child, so that the
            // next loop gives placeholder definitions only to sub-products with no photometry.
            var subProductsToSkip = new HashSet<Guid>(); // ITEMS TO EXCLUDE FROM EXTENDED SORTING (SUB PRODUCT CHILDREN)

            foreach (var photoData in productDefinition.GetProperties<BasePhotometricData>())
            {
                SubProduct? subProduct = null;
                // The parent counts only if it exists in this definition and is a SubProduct. Any
                // other parent is treated as if the data had none.
                if (photoData.ParentPropertyId != null
                 && productDefinitionLookups.TryGetValue(photoData.ParentPropertyId.Value, out var productProperty)
                 && productProperty is SubProduct sP)
                {
                    subProduct = sP;
                    subProductsToSkip.Add(sP.Id);
                }

                WarpPhotometricData photoDataDef;
                Guid photoDataGuid;

                // IES data under a sub-product takes the sub-product's Id and catalog fields,
                // overwriting what the IES parse filled in. Revit photometric data under a
                // sub-product falls through to its own branch and keeps its own Id.
                if (subProduct != null && photoData is IesPhotometricData ies)
                {
                    photoDataDef = ConvertToWarpPhotometricData(ies);
                    photoDataDef.Guid = subProduct.Id;
                    photoDataDef.Label = subProduct.Name;
                    photoDataDef.Catalog = subProduct.Catalog;
                    photoDataDef.Manufacturer = subProduct.Manufacturer;
                    photoDataDef.Description = subProduct.Description;
                    photoDataDef.WebsiteURL = subProduct.WebsiteURL ?? string.Empty;
                    photoDataDef.SpecSheetPath = subProduct.SpecSheetFile?.SourcePath ?? string.Empty;
                    photoDataDef.ProductImage = subProduct.ProductImage?.SourcePath ?? string.Empty;
                    photoDataDef.ShowInBOM = subProduct.ShowInBOM;

                    photoDataGuid = subProduct.Id;
                }
                else if (photoData is IesPhotometricData iesData)
                {
                    photoDataDef = ConvertToWarpPhotometricData(iesData);
                    photoDataGuid = photoData.Id;
                }
                else if (photoData is RevitPhotometricData revitPhotometricData)
                {
                    photoDataDef = ConvertToWarpPhotometricData(revitPhotometricData);
                    photoDataGuid = photoData.Id;
                }
                else
                {
                    // Photometric types other than IES and Revit are dropped. Their sub-product
                    // parent has already been added to the skip set, so it gets no placeholder
                    // either.
                    continue;
                }

                // Definitions are shared across the document by Guid and the first one added wins.
                // Several IES files under one sub-product therefore share a single definition
                // under the sub-product's Id.
                if (!designerDoc.PhotometryDefinitions.Any(pd => pd.Guid == photoDataDef.Guid))
                {
                    designerDoc.PhotometryDefinitions.Add(photoDataDef);
                }

                // An instance placing the photometry inside the luminaire is created only when
                // there is a luminous block. Without one, the definition still exists in the
                // document but this luminaire does not reference it.
                if (photoData.LuminousBlock != null)
                {
                    var warpPhotometricInstance = new WarpPhotometryInstance()
                    {
                        PhotometryGuid = photoDataGuid,
                        Transform = WarpUtils.ToWarpTransform(photoData.Transform.Basepoint, photoData.Transform.Rotation)
                    };

                    warpLuminaireDef.PhotometryInstances.Add(warpPhotometricInstance);
                }
            }

            // make a "dummy" luminousBlockMesh if there were no other luminaries for the purposes of R icon
            foreach (var subProduct in productDefinition.GetProperties<SubProduct>())
            {
                // The placeholder has PhotometricType -1 and no intensity data. Its instance uses
                // a default-constructed WarpTransform.
                if (!subProductsToSkip.Contains(subProduct.Id))
                {
                    var photoDataDef = new WarpPhotometricData()
                    {
                        Guid = subProduct.Id,
                        Label = subProduct.Name,
                        Catalog = subProduct.Catalog,
                        Manufacturer = subProduct.Manufacturer,
                        Description = subProduct.Description,
                        WebsiteURL = subProduct.WebsiteURL ?? string.Empty,
                        SpecSheetPath = subProduct.SpecSheetFile?.SourcePath ?? string.Empty,
                        ProductImage = subProduct.ProductImage?.SourcePath ?? string.Empty,
                        ShowInBOM = subProduct.ShowInBOM,
                        PhotometricType = -1
                    };

                    if (!designerDoc.PhotometryDefinitions.Any(pd => pd.Guid == photoDataDef.Guid))
                    {
                        designerDoc.PhotometryDefinitions.Add(photoDataDef);
                    }

                    var warpPhotometricInstance = new WarpPhotometryInstance()
                    {
                        PhotometryGuid = subProduct.Id,
                        Transform = new WarpTransform()
                    };

                    warpLuminaireDef.PhotometryInstances.Add(warpPhotometricInstance);
                }
            }


            // Most straight forward way to get BaseLuminare properties --> Instantiate Luminaire Components
            foreach (var luminaireProperty in productDefinition.GetProperties<BaseLuminaire>())
            {
                // One component per luminaire property. Transform and Geometries are set only when
                // the property has a block, and otherwise keep their defaults.
                var warpLuminaireComponent = new WarpLuminaireComponent();
                warpLuminaireComponent.LuminaireParameters = GetLuminaireParameters(luminaireProperty);

                if (luminaireProperty.LuminaireBlock != null)
                {
                    warpLuminaireComponent.Transform = WarpUtils.ToWarpTransform(luminaireProperty.Transform.Basepoint, luminaireProperty.Transform.Rotation);
                    warpLuminaireComponent.Geometries = ToWarpGeometries(luminaireProperty.LuminaireBlock);
                }

                // Links the component to its parent sub-product, whose Id is also the Guid of that
                // sub-product's photometry definition.
                if (luminaireProperty.ParentPropertyId != null
                 && productDefinitionLookups.TryGetValue(luminaireProperty.ParentPropertyId.Value, out var product)
                 && product is SubProduct)
                {
                    warpLuminaireComponent.ParentPhotometricDataGuid = luminaireProperty.ParentPropertyId.Value;
                }

                // Each RevitLuminaire with a light source block overwrites this field, so when
                // there are several the last one in property order wins.
                if (luminaireProperty is RevitLuminaire revitLuminaire && revitLuminaire.RevitLightSourceBlock != null)
                {
                    warpLuminaireDef.RevitLightSourceGeometry = ToWarpGeometries(revitLuminaire.RevitLightSourceBlock);
                }
                warpLuminaireDef.Components.Add(warpLuminaireComponent);
            }

            var alternateProductOptions = productDefinition.GetProperty<AlternateProductOptions>();

            // Alternate Product Detection
            if (alternateProductOptions?.AlternateProducts.Count > 0)
            {
                var firstAlternateProductDefRevitInstance = alternateProductOptions.AlternateProducts[0].GetProperty<RevitLuminaire>();
                warpLuminaireDef.ID = firstAlternateProductDefRevitInstance?.RevitSymbolId ?? -1;
            }
            else
            {
                // Without alternates, the symbol id comes from the definition's own
                // RevitLuminaire, or is -1 when it has none.
                var productDefRevitInstance = productDefinition.GetProperty<RevitLuminaire>();
                if (productDefRevitInstance != null)
                {
                    warpLuminaireDef.ID = productDefRevitInstance.RevitSymbolId;
                }
                else
                {
                    warpLuminaireDef.ID = -1;
                }
            }

            // `?? []` covers a definition with no AlternateProductOptions. Every alternate,
            // including a self-reference, is listed on this definition. Only the others are
            // converted, and only for a non-alternate definition, so alternates listing each other
            // do not recurse. They go into AlternateLuminaireDefinitions. A definition that is both
            // a project definition and an alternate therefore appears in both lists.
            foreach (BaseProductDefinition alternateDefinition in alternateProductOptions?.AlternateProducts ?? [])
            {
                // add to list of alternates for main definition
                warpLuminaireDef.AlternateDefinitions.Add(alternateDefinition.Id);

                // detect if this definition already in list, if not... add it 
                if (productDefinition.Id != alternateDefinition.Id && !alternate)
                {
                    AddLuminaireDefinition(designerDoc, alternateDefinition, true);
                }
            }

            // The target list follows the flag, so alternates never enter LuminaireDefinitions
            // through this path and are not found by the instance lookup in SerializeProject.
            if (alternate)
            {
                designerDoc.AlternateLuminaireDefinitions.Add(warpLuminaireDef);
            }
            else
            {
                designerDoc.LuminaireDefinitions.Add(warpLuminaireDef);
            }
        }


        /// <summary>
        /// Builds Warp photometry from an IES property. The dimensions are always copied, but the
        /// file path, raw bytes, parsed metadata, angles, intensities and faces are set only when
        /// file bytes are present.
        /// </summary>
        private static WarpPhotometricData ConvertToWarpPhotometricData(IesPhotometricData photoData)
        {
            var warp = new WarpPhotometricData
            {
                Guid = photoData.Id,
                PhotometricWidth = (float)photoData.PhotometricWidth,
                PhotometricLength = (float)photoData.PhotometricLength,
                PhotometricHeight = (float)photoData.PhotometricHeight
            };

            // A missing file, null data or zero-length data returns just the dimensions and Guid,
            // without running the parser.
            if (photoData.IesFile is null || photoData.IesFile.Data == null || photoData.IesFile.Data.Length == 0)
                return warp;

            warp.IESFilepath = photoData.IesFile.SourcePath;
            warp.ExtensibleDataBlob = photoData.IesFile.Data;

            // Parse IES data
            var parser = PhotometryFactory.CreateGenericPhotoData();
            parser.ReadByteArray(photoData.IesFile.Data);

            // Type 2 data is converted to C geometry in place on the parser before any angles or
            // intensities are read, so everything read below reflects the converted data.
            if (parser.PhotoType == 2)
            {
                // convert from B to C if necessary
                PhotomCommon.ConvertPhotomBtoC(parser);
            }

            warp.Manufacturer = parser.Manufacturer;
            warp.Description = parser.LumDescription;
            warp.Catalog = parser.LumCatNumber;
            // Read after the conversion, so it reports whatever type the parser holds afterwards.
            warp.PhotometricType = (int)parser.PhotoType;
            warp.ThetaAngles = parser.VertAngles;
            warp.PsiAngles = parser.HorizAngles;

            // Flatten intensity matrix to 1D array for Warp Engine
            var iesIntensityMatrix = parser.FlattenedIntensityArray;

            // Convert from double to float for Warp Engine
            var luminousIntensityData = Array.ConvertAll(iesIntensityMatrix, Convert.ToSingle);

            // asign IES intensities data
            warp.LuminousIntensityData = luminousIntensityData;

            // Build actual warp geometry
            var faces = new List<WarpLuminaireFace>();
            // The parser's luminous box vertices are only used if SymbolFactory can normalize
            // them. Otherwise no faces are built.
            var luminousBoxVerts = parser.GetLuminousBoxVerts();

            // On failure, faces stays empty and Faces becomes an empty array rather than null.
            if (SymbolFactory.TryNormalizeLuminousBoxVerts(luminousBoxVerts, out var normalizedVerts))
            {
                for (var faceIndex = 0; faceIndex < normalizedVerts.Length; faceIndex++)
                {
                    var verts = new List<WarpXYZ>();

                    for (var vertIndex = 0; vertIndex < normalizedVerts[faceIndex].Length; vertIndex++)
                    {
                        // Copies each normalized vertex component by component into a WarpXYZ. One
                        // inner array becomes one face.
                        verts.Add(new(
                            normalizedVerts[faceIndex][vertIndex].X,
                            normalizedVerts[faceIndex][vertIndex].Y,
                            normalizedVerts[faceIndex][vertIndex].Z));
                    }

                    var warpLuminaireFace = new WarpLuminaireFace
                    {
                        Verts = verts.ToArray()
                    };

                    faces.Add(warpLuminaireFace);
                }
            }

            warp.Faces = [.. faces];

            return warp;
        }

        /// <summary>
        /// Revit photometry is not parsed. IESFilepath carries the RevitShapePlusDistribution
        /// value, and there are no intensities or faces.
        /// </summary>
        private static WarpPhotometricData ConvertToWarpPhotometricData(RevitPhotometricData photoData)
        {
            return new WarpPhotometricData
            {
                Guid = photoData.Id,
                PhotometricWidth = (float)photoData.PhotometricWidth,
                PhotometricLength = (float)photoData.PhotometricLength,
                PhotometricHeight = (float)photoData.PhotometricHeight,
                IESFilepath = photoData.RevitShapePlusDistribution
            };
        }

        /// <summary>
        /// Returns name/value pairs describing a luminaire. Color is added when set. A
        /// VisualLuminaire adds Length, Width, Height and its Shape name, and a RevitLuminaire adds
        /// only the Shape name of ProductShape.Revit. A null property yields an empty list, because
        /// both the null check and the type patterns fail.
        /// </summary>
        private List<WarpParameterData> GetLuminaireParameters(BaseLuminaire luminaireProperty)
        {
            List<WarpParameterData> parameters = new List<WarpParameterData>();
            if (luminaireProperty != null)
            {
                if (luminaireProperty.LuminaireColor.HasValue)
                {
                    parameters.Add(new WarpParameterData() { Name = "Color", Value = WarpUtils.ColorToString(luminaireProperty.LuminaireColor.Value) });
                }
            }

            if (luminaireProperty is VisualLuminaire visualLuminaire)
            {
                parameters.Add(new WarpParameterData() { Name = "Length", Value = visualLuminaire.LuminaireLength });
                parameters.Add(new WarpParameterData() { Name = "Width", Value = visualLuminaire.LuminaireWidth });
                parameters.Add(new WarpParameterData() { Name = "Height", Value = visualLuminaire.LuminaireHeight });
                parameters.Add(new WarpParameterData() { Name = "Shape", Value = visualLuminaire.Shape.ToString() });

            }
            else if (luminaireProperty is RevitLuminaire)
            {
                parameters.Add(new WarpParameterData() { Name = "Shape", Value = ProductShape.Revit.ToString() });

            }

            return parameters;
        }

        /// <summary>
        /// Converts each mesh of the boundary region into a WarpHermiteFace that holds the mesh's
        /// vertices, normals and triangles.
        /// </summary>
        private static List<IWarpFace> ConvertRegionToWarpFaceList(Region region)
        {
            List<IWarpFace> warpFaces = new List<IWarpFace>();

            foreach (Mesh regionFace in region.Faces)
            {
                WarpHermiteFace ceilingFace = new WarpHermiteFace();

                ceilingFace.Mesh = new WarpMesh
                {
                    Vertices = regionFace.Vertices.Select(v => new WarpXYZ(v.X, v.Y, v.Z)).ToList(),
                    Normals = regionFace.Normals.Select(n => new WarpXYZ(n.X, n.Y, n.Z)).ToList(),
                };

                // Indices are read three at a time, with each triple forming one triangle. For
                // example, indices 0,1,2,2,3,0 give two triangles that share the edge from 2 to 0.
                for (int i = 0; i < regionFace.Indices.Length; i += 3)
                {
                    ceilingFace.Mesh.Triangles.Add(new WarpTriangle
                    {
                        Indices = [
                            (uint)regionFace.Indices[i],
                            (uint)regionFace.Indices[i + 1],
                            (uint)regionFace.Indices[i + 2]
                            ]
                    });
                }

                warpFaces.Add(ceilingFace);
            }

            return warpFaces;
        }

        /// <summary>
        /// Turns a block into Warp geometry. A block made of exactly one Polyline3 becomes a
        /// six-face box solid. Any other block has its Mesh items converted and all other geometry
        /// ignored.
        /// </summary>
        public static WarpGeometries ToWarpGeometries(BlockDefinition block)
        {
            var geometries = new WarpGeometries();

            // if only representation is a Polyline3, convert it to a solid
            if (block.Symbol.Count == 1 && block.Symbol[0] is Polyline3 poly3)
            {
                var solid = new WarpSolid();

                // FRONT FACE = [0]->[3]->[2]->[1]
                solid.Faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 0, 3, 2, 1)
                    }
                });

                // BACK FACE = [7]->[6]->[5]->[4]
                solid.Faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 7, 6, 5, 4)
                    }
                });
                // Side FACE = [0]->[1]->[6]->[7]
                solid.Faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 0, 1, 6, 7)
                    }
                });
                // SIDE FACE = [1]->[2]->[5]->[6]
                solid.Faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 1, 2, 5, 6)
                    }
                });
                // SIDE FACE = [3]->[4]->[5]->[2]
                solid.Faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 3, 4, 5, 2)
                    }
                });
                // SIDE FACE = [0]->[7]->[4]->[3]
                solid.Faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 0, 7, 4, 3)
                    }
                });

                geometries.Solids.Add(solid);
            }
            else
            {
                // Only Mesh entries are exported. A block containing a single non-polyline item,
                // or several polylines, yields no solids.
                foreach (var geo in block.Symbol)
                {
                    if (geo is Mesh symbolMesh)
                    {
                        var warpMesh = new WarpMesh
                        {
                            Vertices = symbolMesh.Vertices.Select(v => new WarpXYZ(v.X, v.Y, v.Z)).ToList(),
                            Normals = symbolMesh.Normals.Select(n => new WarpXYZ(n.X, n.Y, n.Z)).ToList(),
                            Triangles = new List<WarpTriangle>()
                        };

                        // The i + 2 bound drops a trailing partial triple. For example, 7 indices
                        // give two triangles and the seventh index is ignored.
                        for (int i = 0; i + 2 < symbolMesh.Indices.Count(); i += 3)
                        {
                            warpMesh.Triangles.Add(new WarpTriangle
                            {
                                Indices = new List<uint>
                                {
                                    (uint)symbolMesh.Indices[i],
                                    (uint)symbolMesh.Indices[i + 1],
                                    (uint)symbolMesh.Indices[i + 2],
                                }
                            });
                        }

                        geometries.Meshes.Add(warpMesh);
                    }
                }
            }

            return geometries;
        }

        /// <summary>
        /// Builds the same six faces as the solid branch of ToWarpGeometries, but returns them as a
        /// flat array. Any block that is not a single Polyline3 yields an empty array.
        /// </summary>
        public static IWarpFace[] ToWarpFaceArray(BlockDefinition block)
        {
            List<IWarpFace> faces = new List<IWarpFace>();

            // if only representation is a Polyline3, convert it to a solid
            if (block.Symbol.Count == 1 && block.Symbol[0] is Polyline3 poly3)
            {
                // FRONT FACE = [0]->[3]->[2]->[1]
                faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 0, 3, 2, 1)
                    }
                });

                // BACK FACE = [7]->[6]->[5]->[4]
                faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 7, 6, 5, 4)
                    }
                });
                // Side FACE = [0]->[1]->[6]->[7]
                faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 0, 1, 6, 7)
                    }
                });
                // SIDE FACE = [1]->[2]->[5]->[6]
                faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 1, 2, 5, 6)
                    }
                });
                // SIDE FACE = [3]->[4]->[5]->[2]
                faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 3, 4, 5, 2)
                    }
                });
                // SIDE FACE = [0]->[7]->[4]->[3]
                faces.Add(new WarpPlanarFace
                {
                    IsTwoSided = true,
                    RevitMaterialId = -1,
                    Loops = new List<WarpEdgeLoop>
                    {
                        ExtractLoopFrom4VertIndices(poly3, 0, 7, 4, 3)
                    }
                });
            }

            return faces.ToArray();
        }

        /// <summary>
        /// Builds a closed loop of four bounded lines in the order index0, index1, index2, index3
        /// and back to index0. The order of the arguments sets the face's winding.
        /// </summary>
        private static WarpEdgeLoop ExtractLoopFrom4VertIndices(Polyline3 poly3, int index0, int index1, int index2, int index3)
        {
            return new WarpEdgeLoop
            {
                Curves = new List<IWarpCurve>
                {
                    new WarpLine
                    {
                        StartPoint = new WarpXYZ(poly3.Vertices[index0].X, poly3.Vertices[index0].Y, poly3.Vertices[index0].Z),
                        EndPoint = new WarpXYZ(poly3.Vertices[index1].X, poly3.Vertices[index1].Y, poly3.Vertices[index1].Z),
                        IsBound = true
                    },
                    new WarpLine
                    {
                        StartPoint = new WarpXYZ(poly3.Vertices[index1].X, poly3.Vertices[index1].Y, poly3.Vertices[index1].Z),
                        EndPoint = new WarpXYZ(poly3.Vertices[index2].X, poly3.Vertices[index2].Y, poly3.Vertices[index2].Z),
                        IsBound = true
                    },
                    new WarpLine
                    {
                        StartPoint = new WarpXYZ(poly3.Vertices[index2].X, poly3.Vertices[index2].Y, poly3.Vertices[index2].Z),
                        EndPoint = new WarpXYZ(poly3.Vertices[index3].X, poly3.Vertices[index3].Y, poly3.Vertices[index3].Z),
                        IsBound = true
                    },
                    new WarpLine
                    {
                        StartPoint = new WarpXYZ(poly3.Vertices[index3].X, poly3.Vertices[index3].Y, poly3.Vertices[index3].Z),
                        EndPoint = new WarpXYZ(poly3.Vertices[index0].X, poly3.Vertices[index0].Y, poly3.Vertices[index0].Z),
                        IsBound = true
                    }
                }
            };
        }
    }
}
