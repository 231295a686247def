/*
 * Places luminaires evenly around a circle in two picks: the first stores the center in
 * circleCenter, and the second, on the edge, sets the radius and builds, generates and commits the
 * arrangement. On every cursor move the preview builds a new throwaway arrangement from the same
 * helper and generates it against ClipBoundary. The final placement generates without a clip
 * boundary and ends the command through OnEnded on both success and failure. Start clears
 * circleCenter, so every run begins at the center pick.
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
    internal class PlaceArrangementCircle : BaseLuminaireCmd
    {
        /// <summary>
        /// Null while the center pick is pending; once set, the next pick is treated as the edge
        /// point. Start resets it.
        /// </summary>
        private XYZ? circleCenter;

        public PlaceArrangementCircle(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "placearrangementcircle";
            DisplayName = "Luminaire Arrangement Circle";
            Description = "Place luminaires evenly around a circle";
            Summary = "Circle Arrangement distributes luminaires evenly around a circle. Pick the center point, then pick a point on the edge to define the radius and start angle.";
            CanRightClickRepeat = true;
            // The product id is seeded from the base definition when there is one, otherwise
            // Guid.Empty, which RestoreCommandProperties treats as "no product chosen".
            DefaultProperties = new ArrangementCircleQtyProps
            {
                ProductDefinitionId = definition?.Id ?? Guid.Empty
            };
            ((ArrangementCircleQtyProps)DefaultProperties).AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
        }

        /// <summary>
        /// The Clicked handler is detached from the current props before the base swaps them and
        /// reattached to the restored props. Skipping the detach would leave the previous props
        /// object still wired to this command.
        /// </summary>
        public override void RestoreCommandProperties(BaseCmdProperties props)
        {
            if (DefaultProperties is PlaceLuminaireProps existing)
                existing.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;

            base.RestoreCommandProperties(props);

            if (props is PlaceLuminaireProps restored)
                restored.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;

            // The definition is swapped only for a non-empty id that differs from the current one.
            // previewDefinition is cleared first so it is rebuilt from the new symbol. If the
            // lookup does not return a BaseProductDefinition, the old definition stays.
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
            circleCenter = null;

            // In IES file mode the command asks for a file and skips the center prompt.
            // circleCenter has already been cleared.
            if (InputMode == InputMode.IesFile)
            {
                OnRequestFileInput();
                return;
            }

            OnStatusChanged(new DesignerCommandStatus("Pick circle center point"));
        }

        public override bool PointSelected(RawPickData point)
        {
            // Once the center exists, it is passed as a snap reference. Before that an empty list
            // is passed.
            var snap = GetSnap(point, circleCenter.HasValue ? [circleCenter.Value] : []).Point;

            // The first pick only stores the center. Every later pick goes straight to Execute, so
            // placement happens on the edge click.
            if (!circleCenter.HasValue)
            {
                circleCenter = snap;
                OnStatusChanged(new DesignerCommandStatus("Pick point on circle edge to define radius"));
                return true;
            }

            Execute(snap);
            return true;
        }

        public override bool StepComplete()
        {
            // Right-click or Enter cannot place anything here. It only reports whether a center
            // exists, and returns false with a prompt when it does not.
            if (!circleCenter.HasValue)
            {
                OnStatusChanged(new DesignerCommandStatus("Pick center point first"));
                return false;
            }
            return true;
        }

        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            var snap = GetSnap(point, circleCenter.HasValue ? [circleCenter.Value] : []).Point;

            var entities = new List<IDrawingEntity>();
            string status = "Pick circle center point";

            if (circleCenter.HasValue)
            {
                status = "Pick point on circle edge to define radius";

                // The preview uses the same 1E-06 radius threshold as Execute and
                // BuildCirclePolyline. Below it, only a red cross and a warning are shown.
                double r = XYZ.Distance(circleCenter.Value, snap);
                if (r < 1E-06)
                {
                    status = "Warning: cursor too close to center";
                    entities.Add(new Point(drawingId)
                    {
                        Location = circleCenter.Value,
                        Color = System.Drawing.Color.Red,
                        Style = Point.PointStyle.Cross
                    });
                }
                else
                {
                    // With a valid radius this yields 65 points, 64 around the circle plus the
                    // closing copy of the first, so the length check passes.
                    var circlePts = BuildCirclePolyline(circleCenter.Value, r);
                    if (circlePts.Length >= 2)
                        entities.Add(new Polyline3(circlePts, drawingId) { Color = System.Drawing.Color.Red });

                    if (definition != null)
                    {
                        if (previewDefinition == null)
                            previewDefinition = new BlockDefinition(drawingId, definition.Symbol.Symbol.ToArray());

                        var previewArr = BuildArrangement(circleCenter.Value, snap, definition);
                        if (previewArr != null)
                        {
                            // The Generate result is ignored here, so an arrangement that would
                            // fail at placement is still previewed, clipped to ClipBoundary.
                            previewArr.Generate(project, null, ClipBoundary);
                            entities.Add(previewArr);
                        }
                    }

                    entities.Add(new Point(drawingId)
                    {
                        Location = circleCenter.Value,
                        Color = System.Drawing.Color.Red,
                        Style = Point.PointStyle.Cross
                    });
                }
            }

            // The snap marker is computed without the center as a reference point.
            AddSnapPreview(ref entities, GetSnap(point));
            return new DesignerCommandPreview($"{status}", [.. entities]);
        }

        /// <summary>
        /// The checks run in order: product, center, radius, build, then generate. The first
        /// failure ends the command with Success false and nothing committed. Only a successful
        /// Generate leads to a single tracked add in one EntityChange.
        /// </summary>
        private void Execute(XYZ edgePt)
        {
            if (definition == null)
            { OnEnded(new DesignerCommandResult { Status = "No luminaire selected", Success = false }); return; }

            if (!circleCenter.HasValue)
            { OnEnded(new DesignerCommandResult { Status = "Circle center not defined", Success = false }); return; }

            double r = XYZ.Distance(circleCenter.Value, edgePt);
            if (r < 1E-06)
            { OnEnded(new DesignerCommandResult { Status = "Edge point too close to center", Success = false }); return; }

            var arrangement = BuildArrangement(circleCenter.Value, edgePt, definition);
            if (arrangement == null)
            { OnEnded(new DesignerCommandResult { Status = "Could not build circle arrangement", Success = false }); return; }

            if (!arrangement.Generate(project, null, null))
            { OnEnded(new DesignerCommandResult { Status = "Luminaire out of bounds", Success = false }); return; }

            var change = new EntityChange("Place circle arrangement");
            change.TrackAdded(arrangement);
            var result = project.CommitChange(change);
            OnEnded(new DesignerCommandResult
            {
                Status = "Placed circle arrangement",
                Success = true,
                Entities = result
            });
        }

        /// <summary>
        /// Builds the source insert from the product symbol with a base orientation matrix. It then
        /// adds the user's orientation, and tilt and roll only when they are set. The showWebs and
        /// showLabels flags are mirrored onto both the insert and the settings. The perimeter is
        /// the 64-segment circle through the edge point.
        /// </summary>
        private Arrangement? BuildArrangement(XYZ center, XYZ edgePt, BaseProductDefinition def)
        {
            var settings = GetSettingsFromCircleProps(DefaultProperties, center, edgePt);

            if (previewDefinition == null)
                previewDefinition = new BlockDefinition(drawingId, def.Symbol.Symbol.ToArray());

            var source = new ProductInsert(drawingId)
            {
                BlockDefinition = def.Symbol,
                ProductDefinitionId = def.Id,
                OrientationMatrix = new OrientationMatrix(new XYZ(0.0, 1.0, 0.0), new XYZ(1.0, 0.0, 0.0), new XYZ(0.0, 0.0, 1.0))
            }.AddLuminaireProperties();

            // A null orientation adds 0, leaving the matrix-based orientation unchanged.
            source.Orientation += settings.Orientation ?? 0;
            if (settings.Tilt.HasValue) source.Tilt += settings.Tilt.Value;
            if (settings.Roll.HasValue) source.Roll += settings.Roll.Value;
            source.ShowPhotometricWeb = showWebs;
            source.ShowTag = showLabels;
            settings.ShowProductTags = showLabels;
            settings.ShowWebs = showWebs;

            var strategy = ArrangementStrategyFactory.SetStrategy(LayoutKind.Circle);

            var arrangement = new Arrangement(strategy, drawingId)
            {
                Source = source,
                Settings = settings
            };

            double r = XYZ.Distance(center, edgePt);
            arrangement.Perimeter = BuildCirclePolyline(center, r);

            return arrangement;
        }

        /// <summary>
        /// Only ArrangementCircleQtyProps contribute values, with Count mapped to QuantityRow. For
        /// any other props type, the settings carry just the center and edge point.
        /// </summary>
        internal static Settings GetSettingsFromCircleProps(BaseCmdProperties props, XYZ center, XYZ edgePt)
        {
            var settings = new Settings();
            if (props is ArrangementCircleQtyProps qtyProps)
            {
                settings.Orientation = qtyProps.Orientation;
                settings.Tilt = qtyProps.Tilt;
                settings.Roll = qtyProps.Roll;
                settings.MountingHeight = qtyProps.MountingHeight;
                settings.QuantityRow = qtyProps.Count;
                settings.OrientToPath = qtyProps.OrientToPath;
                settings.ProductDefinitionId = qtyProps.ProductDefinitionId;
            }
            settings.CircleCenter = center;
            settings.CircleEdgePt = edgePt;
            return settings;
        }

        /// <summary>
        /// Points lie in the center's Z plane, starting at angle 0 and going counter-clockwise.
        /// Example: center (0,0,z) and radius 2 give i=0 at (2,0,z) and i=16, angle π/2, at
        /// (0,2,z). A radius below 1E-06 returns an empty array.
        /// </summary>
        private static XYZ[] BuildCirclePolyline(XYZ center, double radius, int segments = 64)
        {
            if (radius < 1E-06) return [];
            var pts = new List<XYZ>();
            for (int i = 0; i < segments; i++)
            {
                double angle = 2.0 * Math.PI * (double)i / segments;
                pts.Add(new XYZ(
                    center.X + radius * Math.Cos(angle),
                    center.Y + radius * Math.Sin(angle),
                    center.Z));
            }
            // Repeating the first point closes the loop, so 64 segments produce 65 points.
            if (pts.Count >= 2) pts.Add(pts[0]);
            return [.. pts];
        }
    }
}
