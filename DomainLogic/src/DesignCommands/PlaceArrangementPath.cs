/*
 * Places luminaires along a polyline path. The path is collected in verticies from left-click
 * picks, or loaded from a pre-selected Polyline3 in Start. StepComplete places once at least two
 * points exist, through Execute, which builds, generates without a clip boundary and commits the
 * arrangement. The preview copies the picked points, appends the cursor position and builds a
 * throwaway arrangement clipped to ClipBoundary. RestoreCommandProperties swaps between
 * spacing-based and quantity-based props when the reported mode changes. GetSettingsFromPathProps
 * then maps those props to the LinearPath or LinearPathQty strategy.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands
{
    internal class PlaceArrangementPath : BaseLuminaireCmd
    {
        /// <summary>
        /// Ordered path points. Consecutive duplicates are never added, and the list is cleared
        /// only in Start, not after placing.
        /// </summary>
        private readonly List<XYZ> verticies = [];

        public PlaceArrangementPath(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "placearrangementpath";
            DisplayName = "Luminaire Arrangement Path";
            Description = "Place luminaires along a path defined by 2 or more points";
            Summary = "Path Arrangement distributes luminaires at a fixed spacing or fixed count along a user-defined polyline path. Pick 2 or more points to define the path, then right-click or press Enter to place. A pre-selected Polyline entity is loaded automatically as the path.";
            CanRightClickRepeat = true;
            // The command starts in spacing mode. A quantity-mode props object appears only
            // through RestoreCommandProperties.
            DefaultProperties = new ArrangementPathSpacingProps
            {
                ProductDefinitionId = definition?.Id ?? Guid.Empty
            };
            ((ArrangementPathSpacingProps)DefaultProperties).AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
        }

        /// <summary>
        /// The Clicked handler is detached before any props replacement so that only the props
        /// finally restored get it reattached.
        /// </summary>
        public override void RestoreCommandProperties(BaseCmdProperties props)
        {
            if (DefaultProperties is PlaceLuminaireProps existing)
                existing.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;

            // If the user switched modes, carry the settings over to the other property type
            if (props is ArrangementPathSpacingProps spacing && spacing.Mode != ArrangementMode.SpecifyRowSpacing)
            {
                // Only the shared fields are copied. PathSpacing is not carried into the quantity
                // props, and Count and CenterAlongPath are not carried back the other way.
                props = new ArrangementPathQtyProps
                {
                    ProductDefinitionId = spacing.ProductDefinitionId,
                    MountingHeight = spacing.MountingHeight,
                    Orientation = spacing.Orientation,
                    Tilt = spacing.Tilt,
                    Roll = spacing.Roll,
                    OrientToPath = spacing.OrientToPath
                };
                // DefaultProperties and the local props are both replaced, so the base restore and
                // the handler wiring below operate on the converted object.
                DefaultProperties = props;
                OnStatusChanged(new DesignerCommandStatus("Strategy changed"));
            }
            else if (props is ArrangementPathQtyProps qty && qty.Mode != ArrangementMode.SpecifyQuantity)
            {
                props = new ArrangementPathSpacingProps
                {
                    ProductDefinitionId = qty.ProductDefinitionId,
                    MountingHeight = qty.MountingHeight,
                    Orientation = qty.Orientation,
                    Tilt = qty.Tilt,
                    Roll = qty.Roll,
                    OrientToPath = qty.OrientToPath
                };
                DefaultProperties = props;
                OnStatusChanged(new DesignerCommandStatus("Strategy changed"));
            }

            base.RestoreCommandProperties(props);

            if (props is PlaceLuminaireProps restored)
                restored.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;

            // If the properties specify a different product, swap the definition
            if (DefaultProperties is PlaceLuminaireProps defaults &&
                defaults.ProductDefinitionId != Guid.Empty &&
                (definition == null || definition.Id != defaults.ProductDefinitionId))
            {
                previewDefinition = null;
                if (project.GetEntity(defaults.ProductDefinitionId) is BaseProductDefinition def)
                    definition = def;
            }
        }

        public override void Start()
        {
            verticies.Clear();

            // Hydrate from pre-selected Polyline3 if present
            if (SelectedEntities != null)
            {
                // Only the first Polyline3 among the selected entities is used, and its vertices
                // are copied in order.
                var referencePoly = SelectedEntities.OfType<Polyline3>().FirstOrDefault();
                if (referencePoly != null)
                {
                    verticies.AddRange(referencePoly.Vertices);
                    OnStatusChanged(new DesignerCommandStatus("Path loaded from selected polyline — right click to place"));
                    // Returning here skips the IES file request, so a pre-selected path goes
                    // straight to the wait for right-click placement.
                    return;
                }
            }

            if (InputMode == InputMode.IesFile)
            {
                OnRequestFileInput();
                return;
            }

            OnStatusChanged(new DesignerCommandStatus("Left click to define path points (2 or more), right click to place"));
        }

        public override bool PointSelected(RawPickData point)
        {
            // Existing vertices are passed as snap references.
            var snap = GetSnap(point, verticies);

            // Only add if not duplicate of last
            if (verticies.Count == 0 || snap.Point != verticies[^1])
                verticies.Add(snap.Point);

            return true;
        }

        public override bool StepComplete()
        {
            // Fewer than two points keeps the command running with a prompt. Otherwise Execute
            // ends the command through OnEnded.
            if (verticies.Count < 2)
            {
                OnStatusChanged(new DesignerCommandStatus("Pick at least 2 points to define the path"));
                return false;
            }

            Execute();
            return true;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            var snap = GetSnap(point, verticies);

            // Works on a copy so the cursor point never enters verticies. With no picked points
            // nothing is appended, so only the snap marker shows.
            var previewVerticies = new List<XYZ>(verticies);
            if (verticies.Count > 0 && snap.Point != verticies[^1])
                previewVerticies.Add(snap.Point);

            var entities = new List<IDrawingEntity>();

            // Both the two-point minimum and Polyline3.ValidVerticies must pass before any path or
            // arrangement is previewed.
            if (previewVerticies.Count >= 2 && Polyline3.ValidVerticies(previewVerticies))
            {
                entities.Add(new Polyline3(previewVerticies, drawingId) { Color = System.Drawing.Color.Red });

                if (definition != null)
                {
                    if (previewDefinition == null)
                        previewDefinition = new BlockDefinition(drawingId, definition.Symbol.Symbol.ToArray());

                    var previewArr = BuildArrangement(previewVerticies.ToArray(), definition);
                    if (previewArr != null)
                    {
                        // The Generate result is ignored, so the preview still appears when
                        // placement would fail. It is clipped to ClipBoundary.
                        previewArr.Generate(project, null, ClipBoundary);
                        entities.Add(previewArr);
                    }
                }
            }

            AddSnapPreview(ref entities, snap);
            return new DesignerCommandPreview($"Left click to add path points, right click to place", [.. entities]);
        }

        /// <summary>
        /// Each failure, in order product, build, then generate, ends the command with Success
        /// false and commits nothing. A successful Generate commits a single tracked add.
        /// </summary>
        private void Execute()
        {
            if (definition == null)
            { OnEnded(new DesignerCommandResult { Status = "No luminaire selected", Success = false }); return; }

            var arrangement = BuildArrangement(verticies.ToArray(), definition);
            if (arrangement == null)
            { OnEnded(new DesignerCommandResult { Status = "Could not build arrangement", Success = false }); return; }

            if (!arrangement.Generate(project, null, null))
            { OnEnded(new DesignerCommandResult { Status = "Luminaire out of bounds", Success = false }); return; }

            var change = new EntityChange("Place path arrangement");
            change.TrackAdded(arrangement);
            var result = project.CommitChange(change);
            OnEnded(new DesignerCommandResult
            {
                Status = "Placed path arrangement",
                Success = true,
                Entities = result
            });
        }

        /// <summary>
        /// Works like the circle builder, except the layout kind comes from the props type and the
        /// open path points themselves become the Perimeter.
        /// </summary>
        private Arrangement? BuildArrangement(XYZ[] pathPoints, BaseProductDefinition def)
        {
            var (settings, kind) = GetSettingsFromPathProps(DefaultProperties, pathPoints);

            if (previewDefinition == null)
                previewDefinition = new BlockDefinition(drawingId, def.Symbol.Symbol.ToArray());

            var source = new ProductInsert(drawingId)
            {
                BlockDefinition = def.Symbol,
                ProductDefinitionId = def.Id,
                OrientationMatrix = new OrientationMatrix(new XYZ(0.0, 1.0, 0.0), new XYZ(1.0, 0.0, 0.0), new XYZ(0.0, 0.0, 1.0))
            }.AddLuminaireProperties();

            source.Orientation += settings.Orientation ?? 0;
            if (settings.Tilt.HasValue) source.Tilt += settings.Tilt.Value;
            if (settings.Roll.HasValue) source.Roll += settings.Roll.Value;
            source.ShowPhotometricWeb = showWebs;
            source.ShowTag = showLabels;
            settings.ShowProductTags = showLabels;
            settings.ShowWebs = showWebs;

            var strategy = ArrangementStrategyFactory.SetStrategy(kind);

            return new Arrangement(strategy, drawingId)
            {
                Source = source,
                Settings = settings,
                Perimeter = pathPoints
            };
        }

        /// <summary>
        /// The kind defaults to LinearPath. Props of neither path type return default settings with
        /// no PathPoints. Spacing props fill SpacingRow from PathSpacing. Quantity props select
        /// LinearPathQty and fill QuantityRow and CenterAlongPath instead.
        /// </summary>
        internal static (Settings settings, LayoutKind kind) GetSettingsFromPathProps(BaseCmdProperties props, XYZ[] pathPoints)
        {
            var settings = new Settings();
            var kind = LayoutKind.LinearPath;

            if (props is ArrangementPathSpacingProps spacingProps)
            {
                kind = LayoutKind.LinearPath;
                settings.Orientation = spacingProps.Orientation;
                settings.Tilt = spacingProps.Tilt;
                settings.Roll = spacingProps.Roll;
                settings.MountingHeight = spacingProps.MountingHeight;
                settings.SpacingRow = spacingProps.PathSpacing;
                settings.OrientToPath = spacingProps.OrientToPath;
                settings.ProductDefinitionId = spacingProps.ProductDefinitionId;
                settings.PathPoints = pathPoints;
            }
            else if (props is ArrangementPathQtyProps qtyProps)
            {
                kind = LayoutKind.LinearPathQty;
                settings.Orientation = qtyProps.Orientation;
                settings.Tilt = qtyProps.Tilt;
                settings.Roll = qtyProps.Roll;
                settings.MountingHeight = qtyProps.MountingHeight;
                settings.QuantityRow = qtyProps.Count;
                settings.OrientToPath = qtyProps.OrientToPath;
                settings.CenterAlongPath = qtyProps.CenterAlongPath;
                settings.ProductDefinitionId = qtyProps.ProductDefinitionId;
                settings.PathPoints = pathPoints;
            }

            return (settings, kind);
        }
    }
}
