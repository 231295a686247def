/*
 * Places luminaires automatically in rooms using the lumen method. It loads photometry from the
 * chosen product definition and picks rooms from the selection, or from every room in the view. It
 * drops rooms that are invalid, overlap a larger accepted room, or (when several rooms are
 * processed) already hold lights. Each room's lumen calculation runs in parallel into a shared
 * concurrent dictionary. A sequential pass then builds an Arrangement and, when missing, a floor
 * CalcGrid for each room. All of these are committed as one tracked change.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.FileFormats;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.Entity.Products.PhotometricData;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.LumenMethod;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using LC.VL2X.EngineInputParser;
using CYRINO.Photom;
using LumenMethodNet;
using System.Collections.Concurrent;

namespace DomainLogic.DesignCommands {

    /// <summary>
    /// Command that turns rooms into luminaire arrangements. Start, FileSelected and StepComplete
    /// drive the input steps, and Execute does all the layout work.
    /// </summary>
    internal class AutoLumenMethod : BaseLuminaireCmd {
        /// <summary>
        /// Only read in Execute, where it gates the yellow, green and pink grid-alignment markers;
        /// with false no markers are added.
        /// </summary>
        private bool ShowGridDetection = false;
        /// <summary>
        /// Without a product definition, InputMode is left at the base value, and Start asks for an
        /// IES file only when that value is InputMode.IesFile.
        /// </summary>
        public AutoLumenMethod(IProjectData project, Guid drawingId) : base(project, drawingId) {
            Name = "autolayout";
            DisplayName = "Auto Layout";
            Description = "Layout luminaires based on lumen method";
            Summary = "Auto Layout uses the Lumen Method to automatically determine luminaire placement and calculation grids for one or more rooms based on your target illuminance level and the photometric data of the selected product.\n\nSelect one or more rooms to target specific areas, or run without a selection to process all rooms in the current view. For each room, the command calculates the optimal number and spacing of luminaires to meet your design target, generates a ceiling luminaire grid, and creates matching floor calculation grids. The result is a fully populated room layout ready for calculation.";
            HotKeys = new List<HotKey>() { new HotKey() { CommandName = Name, Key = "a" } };
            var props = new AutoLayoutProps();
            CanRightClickRepeat = false;
            // GetRegionsFromSelection later keeps only entities that are Region instances.
            SelectableTypes = new List<Type> { typeof(Region), typeof(UserRegion), typeof(EngineRegion) };
            props.ProductDefinitionId = definition?.Id ?? Guid.Empty;
            if (definition != null) {
                InputMode = InputMode.Selection;
            }
            // RestoreCommandProperties unsubscribes this handler from the old properties before
            // swapping them, so it is not attached twice.
            props.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;

            DefaultProperties = props;
        }

        /// <summary>
        /// Runs in three phases: load photometry, filter rooms, and compute each room in parallel.
        /// A final sequential pass creates entities, which are committed only if something was
        /// added.
        /// </summary>
        private void Execute(List<BaseDrawingEntity> loops) {
            var trackedChanges = new EntityChange() {
                Label = "Auto layout"
            };
            // Holds the last failure from either loop, written from worker threads too, so only
            // one exception survives. It is reported only when nothing was added.
            Exception exception = null;
            var _props = DefaultProperties;
            if (_props is AutoLayoutProps cmdProperties) {
                // Reload the product definition when the selected product has changed.
                if (cmdProperties.ProductDefinitionId != Guid.Empty && cmdProperties.ProductDefinitionId != definition?.Id) {
                    definition = project.GetEntity<BaseProductDefinition>(cmdProperties.ProductDefinitionId)!;
                }

                // Load photometry once before the per-room parallel loop.
                var lmLums = new List<Luminaire>();
                try {
                    if (definition != null) {
                        // Only IES entries flagged CanCalculate and holding non-empty file data
                        // become luminaires; if none qualify, lmLums stays empty and is still
                        // passed to the calculation.
                        foreach (var iesPhotoData in definition.GetProperties<IesPhotometricData>().Where(ies => ies.CanCalculate)) {
                            if (iesPhotoData.IesFile?.Data?.Length > 0) {
                                GenericPhotoData photometricData = PhotometryFactory.CreateGenericPhotoData(iesPhotoData.IesFile.Data);
                                // Photometry with PhotoType 2 is converted in place by
                                // ConvertPhotomBtoC before it is wrapped in a Luminaire.
                                if (photometricData.PhotoType == 2) {
                                    PhotomCommon.ConvertPhotomBtoC(photometricData);
                                }
                                // The IES entry is used only when its ParentPropertyId matches a
                                // BaseLuminaire property of the same definition.
                                if (iesPhotoData.ParentPropertyId != null &&
                                        definition.GetProperties<BaseLuminaire>().Find(l => l.Id == iesPhotoData.ParentPropertyId) != null) {
                                    var lmLum = new Luminaire(photometricData);
                                    lmLum.Suspensionlength = cmdProperties.SuspensionLength;
                                    lmLum.LightLossFactor = (double)definition.LightLossFactor;
                                    lmLums.Add(lmLum);
                                }
                            }
                        }
                    } else {
                        // Thrown so that a missing definition ends the command through the same
                        // catch and failure result as a read error.
                        throw new InvalidOperationException("No photometric data found");
                    }
                } catch (Exception ex) {
                    // Returns before any entity is tracked, so nothing is committed on a
                    // photometry failure.
                    OnEnded(new DesignerCommandResult() { Status = "Unable to read photometric data", Success = false, Entities = null, Exception = ex });
                    return;
                }

                // Fetch ceiling grid lines and drawing data once before the parallel loop.
                DomainData.DrawingEntity.Polyline3[]? gridLines = DetectCeilingGrids.GetCeilingLines(project);

                // Sorting by descending area lets larger rooms win the overlap test below. For
                // example, with overlapping rooms of 100 and 20 square units, the 100 one is
                // accepted first and the 20 one is then dropped.
                var regions = loops.OfType<Region>().OrderByDescending(x => x.Area()).ToList();
                // Snapshot taken before any grid is added, so the later duplicate-grid check sees
                // only grids that existed before this run.
                var calcGrids = project.GetDrawingEntityType<CalcGrid>(drawingId);
                // Existing lighting is fetched once for all rooms
                var preInserts = project.GetDrawingEntityType<ProductInsert>(drawingId).ToList();
                var preArrangements = project.GetDrawingEntityType<DomainData.Arrangement.Arrangement>(drawingId).ToList();

                // Project settings are read once for all rooms
                var projectSettingsSnapshot = project.GetEntityType<ProjectSettings>().FirstOrDefault();

                // Keep valid rooms that don't overlap a room already accepted.
                var validSpaces = new List<Region>();
                foreach (var testSpace in regions) {
                    if (LumenMethod.LumenMethod.RegionValid(testSpace)) {
                        // If multiple rooms, process only rooms that don't have lights placed
                        if (regions.Count <= 1 || !RoomHasLights(testSpace, preInserts, preArrangements)) {
                            bool roomOverlaps = false;
                            foreach (var added in validSpaces) {
                                if (added.Overlaps(testSpace)) {
                                    roomOverlaps = true;
                                    break;
                                }
                            }
                            if (!roomOverlaps) {
                                validSpaces.Add(testSpace);
                            }
                        }
                    }
                }

                // Concurrent because the parallel loop writes from several threads; keyed by room
                // Id so the sequential pass can look each room up.
                var computeResults = new ConcurrentDictionary<Guid, (Results? results, Configuration config, DomainLogic.ObjectSnap.CeilingGridResult? gridSnap)>();

                var reflectanceInferrer = new DomainData.Arrangement.RoomReflectanceInferrer(project);
                // Only computes results here, so no entity or tracked change is touched off the
                // calling thread. A room whose computation throws gets no dictionary entry.
                Parallel.ForEach(validSpaces, space => {
                    try {
                        var reflectances = reflectanceInferrer.InferReflectances(space);
                        var configuration = new Configuration() {
                            Workplane = cmdProperties.Workplane,
                            Illuminance = cmdProperties.Illuminance,
                            LightingPowerDensity = cmdProperties.LightingPowerDensity,
                            Quantity = cmdProperties.DesignQuantity,
                            Orientation = cmdProperties.Orientation,
                            SuspensionLength = cmdProperties.SuspensionLength,
                            ShowProductTags = showLabels,
                            Ceiling = cmdProperties.Ceiling,
                            CeilingReflectance = reflectances.Ceiling,
                            WallReflectance = reflectances.Walls,
                            FloorReflectance = reflectances.Floor
                        };
                        // Snap ceiling grid alignment
                        DomainLogic.ObjectSnap.CeilingGridResult? ceilingGridResult = null;
                        if (gridLines != null && gridLines.Any()) {
                            ceilingGridResult = DomainLogic.ObjectSnap.CeilingGrid.FindCeilingSnap(gridLines, space);
                            // Grid vectors and origin are applied only when both spacings are
                            // positive; the snap result is still stored for the debug markers
                            // either way.
                            if (ceilingGridResult != null && ceilingGridResult.USpacing > 0 && ceilingGridResult.VSpacing > 0) {
                                configuration.GridX = ceilingGridResult.U;
                                configuration.GridY = ceilingGridResult.V;
                                configuration.GridIntersection = ceilingGridResult.Origin;
                            }
                        }
                        // A null result means no layout; the sequential pass then skips that room.
                        var calcResults = LumenMethod.LumenMethod.Calculate(space, lmLums, configuration);
                        computeResults[space.Id] = (calcResults, configuration, ceilingGridResult);
                    } catch (Exception ex) {
                        exception = ex;
                    }
                });

                // Add entities sequentially on the calling thread.
                foreach (var space in validSpaces) {
                    try {
                        // Skips rooms whose parallel computation threw.
                        if (!computeResults.TryGetValue(space.Id, out var computed)) {
                            continue;
                        }
                        var (results, configuration, ceilingGridResult) = computed;
                        // Build preview geometry once — it is the same for every room.
                        if (previewDefinition == null) {
                            // previewDefinition persists between runs and is shared by every room.
                            // RestoreCommandProperties clears it when the product changes, so the
                            // symbol is rebuilt.
                            if (definition != null) {
                                var symbol = definition.Symbol.Symbol.ToArray();
                                previewDefinition = new BlockDefinition(drawingId, symbol);
                            } else {
                                previewDefinition = new BlockDefinition(drawingId, FallbackSymbol());
                            }
                        }
                        if (results != null && definition != null) {

                            // Create visual debug markers for grid alignment
                            // 1. Yellow center marker
                            // 2. Green X direction marker
                            // 3. Pink Y direction marker
                            if (ShowGridDetection && ceilingGridResult != null) {
                                // Marks the snapped grid origin; the two smaller markers sit at
                                // Origin + U and Origin + V, showing both grid direction vectors.
                                var centerMarker = new Arc(drawingId) {
                                    Basepoint = ceilingGridResult.Origin,
                                    Color = System.Drawing.Color.Yellow,
                                    Radius = 0.5,
                                    StartAngle = 0,
                                    EndAngle = 360,
                                    Style = new LineStyle(3)
                                };

                                var xMarker = new Arc(drawingId) {
                                    Basepoint = ceilingGridResult.Origin + ceilingGridResult.U,
                                    Color = System.Drawing.Color.LightGreen,
                                    Radius = 0.25,
                                    StartAngle = 0,
                                    EndAngle = 360,
                                    Style = new LineStyle(2)
                                };

                                var yMarker = new Arc(drawingId) {
                                    Basepoint = ceilingGridResult.Origin + ceilingGridResult.V,
                                    Color = System.Drawing.Color.HotPink,
                                    Radius = 0.25,
                                    StartAngle = 0,
                                    EndAngle = 360,
                                    Style = new LineStyle(2)
                                };

                                // Markers are tracked even if the arrangement below produces no
                                // instances.
                                trackedChanges.TrackAdded([centerMarker, xMarker, yMarker]);
                            }

                            // Settings copy the command properties plus the grid snap from the
                            // configuration. GridX, GridY and GridIntersection keep the
                            // Configuration defaults when no snap was applied.
                            var arrangement = new DomainData.Arrangement.Arrangement(new SmartLayoutEngine(), drawingId) {
                                Settings = new Settings() {
                                    ProductDefinitionId = definition.Id,
                                    RoomId = space.Id,
                                    WorkplaneHeight = cmdProperties.Workplane,
                                    Orientation = configuration.Orientation,
                                    SuspensionLength = cmdProperties.SuspensionLength,
                                    AverageIlluminance = cmdProperties.Illuminance,
                                    DesignQuantity = cmdProperties.DesignQuantity,
                                    LightingPowerDensity = cmdProperties.LightingPowerDensity,
                                    ShowProductTags = showLabels,
                                    ShowWebs = showWebs,
                                    LevelId = ActiveLevel?.Id,
                                    CeilingGrid = configuration.Ceiling,
                                    GridX = configuration.GridX,
                                    GridY = configuration.GridY,
                                    GridIntersection = configuration.GridIntersection
                                },
                                // Create a ProductInsert with the pre-built definition
                                // as the source for the layout engine.
                                Source = new ProductInsert(drawingId) {
                                    ProductDefinitionId = definition.Id,
                                    BlockDefinition = previewDefinition
                                }
                            };
                            // Uses the same reflectance inferrer as the parallel phase, so
                            // placement and calculation see matching room surfaces.
                            arrangement.Generate(project, inferrer: reflectanceInferrer);

                            // An arrangement that generated no instances is not tracked, and no
                            // calc grid is made for that room.
                            if (arrangement.GetInstances().Length > 0) {
                                trackedChanges.TrackAdded(arrangement);

                                // Include CalcGrid layout for the space after the arrangement has been
                                // successfully generated and tracked.
                                if (!calcGrids.Any(x => x.ParentRegionId == space.Id)) {
                                    // Adds a grid only when no pre-existing CalcGrid has this room
                                    // as its ParentRegionId. It uses the command's spacing and
                                    // workplane plus the project settings read before the loop.
                                    var grid = PolygonCalcGrid.GetGridForEntity(space, drawingId, new CalcGridProps(DisplayName) {
                                        ColumnSpacing = cmdProperties.ColumnSpacing,
                                        RowSpacing = cmdProperties.RowSpacing,
                                        Workplane = cmdProperties.Workplane
                                    }, projectSettingsSnapshot);
                                    if (grid == null) {
                                        // Moves to the next room; the arrangement tracked above is
                                        // still kept.
                                        continue;
                                    }
                                    grid.Label = space.Label;
                                    // The target illuminance becomes the grid's pass criterion,
                                    // cast to float.
                                    grid.Criteria = new DomainData.Calc.Criteria((float)cmdProperties.Illuminance);

                                    // A grid with no included points is discarded.
                                    if (grid.CalcPoints.Any(x => x.Included)) {
                                        trackedChanges.TrackAdded(grid);
                                    }
                                }
                            }
                        }

                    } catch (Exception ex) {
                        exception = ex;
                    }
                }
            }

            // Everything from every room is committed together as one change labelled "Auto
            // layout".
            if (trackedChanges.GetAdded().Count > 0) {
                var entities = project.CommitChange(trackedChanges);
                OnEnded(new DesignerCommandResult() { Status = "Auto layout created", Success = true, Entities = entities });
            } else if (loops.Count > 0) {
                OnEnded(new DesignerCommandResult() { Status = "No valid rooms selected", Success = false, Entities = null, Exception = exception });
            } else {
                OnEnded(new DesignerCommandResult() { Status = "No rooms selected", Success = false, Entities = null, Exception = exception });
            }
        }

        /// <summary>
        /// Counts a room as lit when a standalone insert's base point falls in the room's bounding
        /// box, or when an arrangement names this room. It is also lit when an arrangement instance
        /// lies inside the room polygon in 2D. The bounding-box test is coarser, so an insert in
        /// the notch of an L-shaped room's box also counts.
        /// </summary>
        private static bool RoomHasLights(Region room, List<ProductInsert> inserts, List<DomainData.Arrangement.Arrangement> arrangements) {
            var roomBB = room.BoundingBox();
            foreach (var ins in inserts) {
                if (roomBB.IsPointInside(ins.Basepoint)) return true;
            }
            foreach (var arr in arrangements) {
                if (arr.Settings.RoomId == room.Id) return true;
                foreach (var inst in arr.GetInstances()) {
                    if (inst is ProductInsert pi && room.IsPointInside2D(pi.Basepoint)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Asks for an IES file only in file-input mode, then shows the room-selection prompt.
        /// </summary>
        public override void Start() {
            if (this.InputMode == InputMode.IesFile) {
                OnRequestFileInput();
            }
            UpdateStatusOnRoomSelection();
        }


        /// <summary>
        /// After the base accepts the file, the command moves on to room selection and refreshes
        /// the prompt.
        /// </summary>
        public override async Task<bool> FileSelected(string filePath, ProductFiles? productFiles = null) {
            var retval = await base.FileSelected(filePath, productFiles);
            if (retval) {
                this.InputMode = InputMode.Selection;
                UpdateStatusOnRoomSelection();
            }
            return retval;
        }

        /// <summary>
        /// Counts only Region entities in the selection, matching what StepComplete will process.
        /// </summary>
        private void UpdateStatusOnRoomSelection() {
            var rooms = GetRegionsFromSelection().Count;
            if (rooms > 0) {
                OnStatusChanged(new DesignerCommandStatus($"({rooms}) rooms selected. Select more rooms or right click to create layouts for selection"));
            } else {
                OnStatusChanged(new DesignerCommandStatus($"Select rooms or right click to create layouts for all rooms"));
            }
        }

        private List<BaseDrawingEntity> GetRegionsFromSelection() {
            var retval = new List<BaseDrawingEntity>();
            if (SelectedEntities != null && SelectedEntities.Count > 0) {
                foreach (var entity in SelectedEntities) {
                    if (entity is Region region) {
                        retval.Add(region);
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Uses selected regions when there are any. Otherwise it takes all rooms from the room
        /// schedule, limited by ClipBoundary to rooms whose bounding-box centre is inside it.
        /// Always reports the step as complete.
        /// </summary>
        public override bool StepComplete() {
            var regions = GetRegionsFromSelection();
            if (regions.Any()) {
                Execute(regions);
            } else {
                var regionList = new List<BaseDrawingEntity>();
                regionList.AddRange(RoomSchedule.GetAllRooms(project));
                if (ClipBoundary != null) {
                    regionList = regionList.Where(x => ClipBoundary.IsPointInside(x.BoundingBox().Center)).ToList();
                }
                Execute(regionList);
            }
            return true;
        }

        /// <summary>
        /// Detaches the add-luminaire handler from the current properties before the base swaps
        /// them, and attaches it to the new ones. This leaves exactly one subscription.
        /// </summary>
        public override void RestoreCommandProperties(Properties.BaseCmdProperties props) {
            if (DefaultProperties is AutoLayoutProps existingAuto) {
                existingAuto.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
            }
            new PlaceLuminaireProps("Place Luminaire");
            if (DefaultProperties is PlaceLuminaireProps existingPlace) {
                existingPlace.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
            }

            base.RestoreCommandProperties(props);

            // Both property types expose AddNewLuminiare, so either kind gets the handler.
            if (props is AutoLayoutProps autoLayoutProps) {
                autoLayoutProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            }
            if (props is PlaceLuminaireProps placeLuminaireProps) {
                placeLuminaireProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            }

            // When the restored properties are PlaceLuminaireProps naming another product, the
            // cached preview is cleared. The definition is replaced only if the project resolves
            // that Id to a product definition.
            if (DefaultProperties is PlaceLuminaireProps currentPlaceProps &&
                currentPlaceProps.ProductDefinitionId != Guid.Empty &&
                definition != null &&
                definition.Id != currentPlaceProps.ProductDefinitionId) {
                previewDefinition = null;
                if (project.GetEntity(currentPlaceProps.ProductDefinitionId) is BaseProductDefinition newDefinition) {
                    definition = newDefinition;
                }
            }

            // Clears the status line after the properties change.
            OnStatusChanged(new DesignerCommandStatus(""));
        }

    }
}
