/*
 * Runs an interactive command that places one luminaire per click. GetPreviewEntities runs on
 * every cursor move: it switches between plan and reflected-ceiling property sets, snaps the point
 * (optionally to a detected ceiling grid) and finds the room under the cursor. It then builds a
 * ghost fixture, a drop line and the prompt text. PointSelected repeats the same snapping,
 * CommitStep commits a ProductInsert to the project, and the point is then stored in verticies.
 * Start empties verticies and loads the ceiling grid lines used by the grid snapping; StepComplete
 * ends the session through Execute.
 */
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Entity.Products.Luminaire;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System.Collections.Generic;
using System.Drawing;

namespace DomainLogic.DesignCommands
{
    internal class PlaceLuminaire : BaseLuminaireCmd
    {
        /// <summary>
        /// Tracks whether the last preview point was in reflected-ceiling mode. GetPreviewEntities
        /// flips it and swaps DefaultProperties between the plan and RCP property classes when it
        /// changes, and CommitStep reads it to choose which settings apply.
        /// </summary>
        bool isRCPMode;
        /// <summary>
        /// Result of the last bounds check, kept so the status is only raised again when the result
        /// flips.
        /// </summary>
        bool isOutOfBounds;
        /// <summary>
        /// Light gray copy of previewDefinition, drawn instead of it while the cursor is outside
        /// the clip boundary.
        /// </summary>
        BlockDefinition? previewDefinitionInvalid;
        /// <summary>
        /// Room found under the cursor on an earlier move; it is reused while the cursor stays
        /// inside it, so the room list is not searched on every move.
        /// </summary>
        Region? lastRegion;
        /// <summary>
        /// Holds " in &lt;room label&gt;" for the prompt; the old and new values are compared on
        /// each move to decide whether to raise a status change.
        /// </summary>
        string regionLabel = string.Empty;
        /// <summary>
        /// Filled once in the constructor, so the region search uses the rooms as they were when
        /// the command was created.
        /// </summary>
        List<Region> projectRegions = new List<Region>();
        /// <summary>
        /// Points placed this session, in click order; the last one blocks an identical repeat
        /// click, and the list is passed to GetSnap.
        /// </summary>
        readonly List<XYZ> verticies = new List<XYZ>();
        /// <summary>
        /// These three are copied from the active properties on each preview. gridSpacing passes
        /// Grid to GetSnap, and gridOrientation turns the fixture to the grid. gridHeight keeps the
        /// grid's Z for grid snaps and drops the mounting offset; when it is false, the cursor's Z
        /// and the offset are used.
        /// </summary>
        bool gridOrientation;
        bool gridSpacing;
        bool gridHeight = true;

        /// <summary>
        /// Sets the hotkey "p" and a default mounting height of 8. The product id starts from the
        /// inherited definition, or Guid.Empty when none is set, and the add-luminaire button is
        /// wired to the base handler.
        /// </summary>
        public PlaceLuminaire(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "placeluminaire";
            DisplayName = "Place Luminaire";
            Description = "Place a luminaire";
            Summary = "Place Luminaire inserts luminaires into the drawing at locations you click. Each click places a luminaire at the configured mounting height. Optional snapping to ceiling grid intersections helps align fixtures with the ceiling module.\n\nThe luminaire type comes from the product currently selected in the product search panel. Multiple luminaires can be placed in a single session. Snap increment and angle constraints are available for regular spacing patterns. Right-click or press Escape to finish.";
            HotKeys = new List<Services.HotKey>() { new Services.HotKey() { CommandName = Name, Key = "p" } };
            CanRightClickRepeat = true;
            projectRegions = RoomSchedule.GetAllRooms(project).ToList();
            var def = new PlaceLuminaireProps($"Place Luminaire")
            {
                MountingHeight = 8,
                ProductDefinitionId = definition?.Id ?? Guid.Empty
            };
            def.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            DefaultProperties = def;
        }

        /// <summary>
        /// Swaps in a new property object while keeping the add-luminaire button handler attached
        /// only to the live one: unsubscribe from the old object, let the base store the new one,
        /// then subscribe to it. If the stored properties now name a different, non-empty product
        /// id, the cached preview is dropped and the definition is reloaded, so the next preview
        /// rebuilds the symbol.
        /// </summary>
        public override void RestoreCommandProperties(Properties.BaseCmdProperties props)
        {
            var dummyProps = new PlaceLuminaireProps($"Place Luminaire");
            if (DefaultProperties is PlaceLuminaireProps oldProps)
            {
                oldProps.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
            }
            base.RestoreCommandProperties(props);
            if (props is PlaceLuminaireProps newProps)
            {
                newProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            }

            if (DefaultProperties is PlaceLuminaireProps newLuminaireProps &&
                newLuminaireProps.ProductDefinitionId != Guid.Empty &&
                    (definition is null || definition.Id != newLuminaireProps.ProductDefinitionId))
            {
                previewDefinition = null;
                definition = project.GetEntity<BaseProductDefinition>(newLuminaireProps.ProductDefinitionId);
            }
            OnStatusChanged(new DesignerCommandStatus(""));
        }

        /// <summary>
        /// Going to RCP wraps the current PlaceLuminaireProps. Going back copies only mounting
        /// height, product id, orientation, tilt and roll, so values such as suspension length and
        /// the grid flags are not carried over. Both routes go through RestoreCommandProperties, so
        /// the button handler and the definition stay in step.
        /// </summary>
        void ChangeToRcpProps(bool isRcp)
        {
            if (isRcp)
            {
                if (DefaultProperties is PlaceLuminaireProps props)
                {
                    PlaceLuminaireRcpProps newProps = new PlaceLuminaireRcpProps(props, "Place Luminaire RCP");

                    RestoreCommandProperties(newProps);
                }
            }
            else
            {
                if (DefaultProperties is PlaceLuminaireRcpProps newProps)
                {
                    PlaceLuminaireProps props = new PlaceLuminaireProps("Place Luminaire")
                    {
                        MountingHeight = newProps.MountingHeight,
                        ProductDefinitionId = newProps.ProductDefinitionId,
                        Orientation = newProps.Orientation,
                        Tilt = newProps.Tilt,
                        Roll = newProps.Roll
                    };

                    RestoreCommandProperties(props);
                }
            }
        }

        /// <summary>
        /// Besides returning the preview, this updates isRCPMode, the property type, the grid
        /// flags, lastRegion, regionLabel and isOutOfBounds. PointSelected relies on gridSpacing
        /// and gridHeight as set here.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            if (!isRCPMode && IsRcpMode(point))
            {
                isRCPMode = true;
            }
            else if (isRCPMode && !IsRcpMode(point))
            {
                isRCPMode = false;
            }

            // The swap runs only when the mode and the property type disagree, so it happens once
            // per mode change rather than on every move.
            if (isRCPMode && DefaultProperties is not PlaceLuminaireRcpProps)
            {
                ChangeToRcpProps(true);
            }
            else if (!isRCPMode && (DefaultProperties is PlaceLuminaireRcpProps))
            {
                ChangeToRcpProps(false);
            }
            var verts = new List<XYZ>();
            XYZ mountingHeightOffset = new XYZ(0, 0, 0);
            double orientation = 0;
            double tilt = 0;
            double roll = 0;
            bool isPlacedAboveFloor = false;

            // RCP settings hang the fixture by its suspension length and leave tilt and roll at 0.
            // isPlacedAboveFloor stays false here, so no drop line is drawn in RCP mode.
            if (DefaultProperties is PlaceLuminaireRcpProps newProps)
            {
                mountingHeightOffset.Z = newProps.SuspensionLength;
                orientation = newProps.Orientation;
                isPlacedAboveFloor = false;
                gridSpacing = newProps.GridSpacing;
                gridOrientation = newProps.GridOrientation;
                gridHeight = newProps.GridHeight;
            }
            else if (DefaultProperties is PlaceLuminaireProps props)
            {
                mountingHeightOffset.Z = props.MountingHeight;
                orientation = props.Orientation;
                tilt = props.Tilt;
                roll = props.Roll;
                gridSpacing = props.GridSpacing;
                gridOrientation = props.GridOrientation;
                gridHeight = props.GridHeight;

                // A drop line is drawn only for plan placements with a positive mounting height; a
                // height of 0 or below draws none.
                if (props.MountingHeight > 0)
                {
                    isPlacedAboveFloor = true;
                }
            }
            // The preview block is built once and reused until RestoreCommandProperties clears it
            // for a new product; without a definition, the base FallbackSymbol is drawn instead.
            if (previewDefinition is null)
            {
                if (definition is not null)
                {
                    var symbol = definition.Symbol.Symbol.ToArray();
                    previewDefinition = new BlockDefinition(drawingId, [.. symbol]);
                    previewDefinitionInvalid = previewDefinition.ColorCopy(Color.LightGray);
                }
                else
                {
                    previewDefinition = new BlockDefinition(drawingId, [.. FallbackSymbol()]);
                    previewDefinitionInvalid = previewDefinition.ColorCopy(Color.LightGray);
                }
            }
            point = CheckRCPMode(point);
            // Grid is offered to the snapper only when grid spacing is on; earlier placements are
            // passed along too.
            PickPointData pickedPoint = GetSnap(point, verticies, grid: gridSpacing ? Grid : null);

            // With grid height off, a grid snap keeps its X and Y but takes the cursor's Z, so the
            // mounting offset still applies. Example: grid point (4,6,9) with cursor Z 0 becomes
            // (4,6,0), and a height of 8 previews the fixture at (4,6,8).
            if (!gridHeight && pickedPoint.PointType == PickPointType.CEILINGGRID)
            {
                pickedPoint.Point = new XYZ(pickedPoint.Point.X, pickedPoint.Point.Y, point.Point.Z);
            }

            verts.Add(pickedPoint.Point);
            // With grid height on, the fixture is drawn on the grid point itself with no offset.
            if (pickedPoint.PointType == PickPointType.CEILINGGRID && gridHeight)
            {
                mountingHeightOffset = new XYZ();
            }
            var oldIsOutOfBounds = isOutOfBounds;
            // The bounds test uses the cursor point before snapping, raised by the current offset.
            isOutOfBounds = !CheckIfInBounds(point.Point, mountingHeightOffset.Z);

            // The room probe is nudged 0.1 below the point when placing in RCP mode or on a grid
            // snap, and 0.1 above it otherwise.
            var testPoint = isRCPMode || pickedPoint.PointType == PickPointType.CEILINGGRID ?
                point.Point - new XYZ(0, 0, 0.1) : point.Point + new XYZ(0, 0, 0.1);

            // Rooms are searched again only when no room is cached or the probe has left it. With
            // plan properties and an active level, only rooms on that level count, and the first
            // match wins.
            if (lastRegion is null || !lastRegion.IsPointInside2D(testPoint))
            {
                // this could be slow so limit it
                if (DefaultProperties is PlaceLuminaireProps && ActiveLevel is not null)
                {
                    lastRegion = projectRegions.FirstOrDefault(r => r.Level == ActiveLevel.Id
                        && r.IsPointInside2D(testPoint));
                }
                else
                {
                    lastRegion = projectRegions.FirstOrDefault(r => r.IsPointInside2D(testPoint));
                }
            }
            // rcp ceiling grid detection
            if (lastRegion is not null && ObjectSnap.Settings.ObjectSnap && (gridSpacing || gridOrientation))
            {
                AddCeilingGridSnap(GridLines, lastRegion);
                if (gridOrientation)
                {
                    orientation = GetGridOrientation() ?? orientation;
                }
            }

            var oldRegionLabel = regionLabel;
            // The room name is appended to the prompt only when the room yields a bounding box.
            if (lastRegion?.BoundingBox() is not null)
            {
                regionLabel = $" in {lastRegion.Label}";
            }
            else
            {
                regionLabel = string.Empty;
            }

            var outgoing = new List<IDrawingEntity>();
            if (lastHitEntity.Count > 0)
            {
                outgoing.AddRange(lastHitEntity);
            }
            if (previewDefinition is not null)
            {
                // One ghost fixture is drawn per vertex (here only the picked point), in gray
                // while out of bounds.
                outgoing.AddRange(verts.Select(x => new BlockInsert(drawingId)
                {
                    Basepoint = x + mountingHeightOffset,
                    BlockDefinition = isOutOfBounds ? previewDefinitionInvalid! : previewDefinition,
                    Orientation = orientation,
                    Tilt = tilt,
                    Roll = roll
                }));
            }
            if (isPlacedAboveFloor)
            {
                // The dashed line runs from the picked point up to the fixture; it is skipped when
                // a grid snap zeroed the offset.
                if (mountingHeightOffset != new XYZ())
                {
                    outgoing.AddRange(verts.Select(x => new Polyline3([x, x + mountingHeightOffset], drawingId)
                    {
                        Color = isOutOfBounds ? Color.LightGray : Color.Yellow,
                        Style = new LineStyle(LineStyle.DashPattern.ShortDash)
                    }));
                }
            }

            AddSnapPreview(ref outgoing, pickedPoint);

            // Status events fire only when the out-of-bounds state or the room label changes, not
            // on every move; the returned preview still carries the current text.
            if (isOutOfBounds)
            {
                var preview = new DesignerCommandPreview("Luminaire out of bounds", [.. outgoing]);
                if (oldIsOutOfBounds != isOutOfBounds)
                {
                    OnStatusChanged(new DesignerCommandStatus(preview));
                }
                return preview;
            }

            {
                var preview = new DesignerCommandPreview("Left click to place luminaires" + regionLabel, [.. outgoing]);
                if (oldRegionLabel != regionLabel || oldIsOutOfBounds != isOutOfBounds)
                {
                    OnStatusChanged(new DesignerCommandStatus(preview));
                }
                return preview;
            }
        }

        /// <summary>
        /// Returns the angle between the X axis and the grid's U direction in degrees. It adds 90
        /// when the block is elongated (width and length differ by more than 0.2) and its longer
        /// side matches the larger spacing as tested below. Example: U along X gives 0; with
        /// USpacing 4, VSpacing 2 and a block 4 long by 1 wide, the result is 90. An angle near
        /// ±180 is folded to 0. With no grid it returns null, so callers keep their own
        /// orientation.
        /// </summary>
        double? GetGridOrientation()
        {
            if (Grid is not null)
            {
                double rotate = ThreeD.AngleBetweenVectors(new XYZ(1, 0, 0), Grid.UDirection) * 180 / Math.PI;

                if (previewDefinition != null && Math.Abs(previewDefinition.BoundingBox()!.Width - previewDefinition.BoundingBox()!.Length) > 0.2)
                {
                    if (((Grid.USpacing > Grid.VSpacing) && previewDefinition.BoundingBox()!.Length > previewDefinition.BoundingBox()!.Width) ||
                        ((Grid.USpacing < Grid.VSpacing) && previewDefinition.BoundingBox()!.Width > previewDefinition.BoundingBox()!.Length))
                    {
                        rotate += 90;
                    }
                }

                if (FloatMath.NearlyEqual(180, Math.Abs(rotate)))
                {
                    return 0;
                }

                return rotate;
            }
            return null;
        }

        /// <summary>
        /// With no clip boundary, every point is in bounds; otherwise the point raised by the
        /// mounting height must lie inside the boundary within FloatMath.Epsilon.
        /// </summary>
        bool CheckIfInBounds(XYZ point, double mountingHeight)
        {
            if (ClipBoundary != null)
            {
                return ClipBoundary.IsPointInside(point + new XYZ(0, 0, mountingHeight), FloatMath.Epsilon);
            }
            else if (ClipBoundary == null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Success needs a product definition and at least one recorded click; otherwise the
        /// command ends reporting that no points were given.
        /// </summary>
        void Execute()
        {
            if (definition is not null && verticies.Count > 0)
            {
                OnEnded(new DesignerCommandResult()
                {
                    Status = "Luminaire placed",
                    Success = true
                });
            }
            else
            {
                OnEnded(new DesignerCommandResult()
                {
                    Status = "No basepoints specified",
                    Success = false,
                    Entities = null
                });
            }
        }

        /// <summary>
        /// RCP settings apply only when both the mode flag and the property type say RCP. A
        /// ceiling-grid snap puts the fixture on the grid point with no offset; PointSelected
        /// relabels grid snaps to CENTER when grid height is off, so the offset is kept as the
        /// preview showed.
        /// </summary>
        void CommitStep(PickPointData point)
        {
            XYZ mountingHeightOffset = new XYZ(0, 0, 0);
            double orientation = 0;
            double tilt = 0;
            double roll = 0;

            if (isRCPMode && DefaultProperties is PlaceLuminaireRcpProps newProps)
            {
                mountingHeightOffset.Z = newProps.SuspensionLength;
                orientation = newProps.Orientation;
                gridOrientation = newProps.GridOrientation;
            }
            else if (DefaultProperties is PlaceLuminaireProps props)
            {
                mountingHeightOffset.Z = props.MountingHeight;
                orientation = props.Orientation;
                tilt = props.Tilt;
                roll = props.Roll;
                gridOrientation = props.GridOrientation;
            }
            if (point.PointType == PickPointType.CEILINGGRID)
            {
                mountingHeightOffset = new XYZ();
            }

            if (gridOrientation)
            {
                orientation = GetGridOrientation() ?? orientation;
            }

            // An out-of-bounds click ends the command with a failure instead of placing anything.
            if (!CheckIfInBounds(point.Point, mountingHeightOffset.Z))
            {
                verticies.Remove(point.Point);
                OnEnded(new DesignerCommandResult()
                {
                    Status = "Luminaire out of bounds",
                    Success = false
                });
                return;
            }

            // Nothing is committed without a definition and its symbol, though PointSelected still
            // records the point.
            if (definition is not null && definition.Symbol is not null)
            {
                var change = new EntityChange()
                {
                    Label = "Luminaire placed"
                };
                // The insert carries the product link, the base label and photometric web flags,
                // the active level (Guid.Empty without one) and whether the definition has Revit
                // luminaire data. Luminaire properties are added before the change is committed.
                change.TrackAdded(new ProductInsert(drawingId)
                {
                    Basepoint = point.Point + mountingHeightOffset,
                    BlockDefinition = definition.Symbol,
                    ProductDefinitionId = definition.Id,
                    Orientation = orientation,
                    Tilt = tilt,
                    Roll = roll,
                    ShowTag = showLabels,
                    ShowPhotometricWeb = showWebs,
                    LevelGuid = ActiveLevel?.Id ?? Guid.Empty,
                    IsRevitPlaceholder = definition.HasProperty<RevitLuminaire>()
                }.AddLuminaireProperties());

                var result = project.CommitChange(change);
                OnStatusChanged(new DesignerCommandStatus("Luminaire placed", result));
            }
        }

        /// <summary>
        /// Asks for an IES file in that input mode, and loads the ceiling grid lines that
        /// AddCeilingGridSnap reads.
        /// </summary>
        public override void Start()
        {
            verticies.Clear();
            OnStatusChanged(new DesignerCommandStatus("Left click to place luminaire"));
            if (InputMode == InputMode.IesFile)
            {
                OnRequestFileInput();
            }
            GridLines = DetectCeilingGrids.GetCeilingLines(project);
        }

        /// <summary>
        /// Snaps the same way the last preview did. A click on the same point as the previous one
        /// is ignored and returns false; any other click is committed first and then recorded.
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            point = CheckRCPMode(point);
            var snap = GetSnap(point, verticies, grid: gridSpacing ? Grid : null);

            if (!gridHeight && snap.PointType == PickPointType.CEILINGGRID)
            {
                snap.Point = new XYZ(snap.Point.X, snap.Point.Y, point.Point.Z);
                snap.PointType = PickPointType.CENTER;
            }
            if (verticies.Count > 0)
            {
                if (snap.Point != verticies[^1])
                {
                    CommitStep(snap);
                    verticies.Add(snap.Point);
                    return true;
                }
            }
            else
            {
                CommitStep(snap);
                verticies.Add(snap.Point);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Finishing the step always ends the command through Execute.
        /// </summary>
        public override bool StepComplete()
        {
            Execute();
            return true;
        }
    }
}
