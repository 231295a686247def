/*
 * Runs a two-click command that places a luminaire halfway between two picked points. The first
 * PointSelected call stores startPoint, and a second, different point yields the midpoint.
 * CommitStep raises that midpoint by the mounting height, commits a ProductInsert and clears
 * startPoint. Once a start point exists, GetPreviewEntities draws the pending segment, its
 * midpoint, a height line and a translucent fixture. CommitStep finishes by calling Execute, so
 * OnEnded is raised after every second click.
 */
using DomainData;
using DomainData.DrawingEntity;
using DomainData.Entity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using System.Collections.Generic;
using System.Drawing;

namespace DomainLogic.DesignCommands
{
    internal class PlaceLuminaireCentered : BaseLuminaireCmd
    {
        /// <summary>
        /// First reference point; null means the next click starts a new pair.
        /// </summary>
        XYZ? startPoint;
        /// <summary>
        /// Set after any successful commit and never cleared, so Execute reports success once one
        /// luminaire exists.
        /// </summary>
        bool luminairesPlaced;

        /// <summary>
        /// Starts with a mounting height of 8.0 and the inherited definition's id, or Guid.Empty
        /// when there is none.
        /// </summary>
        public PlaceLuminaireCentered(IProjectData project, Guid drawingId) : base(project, drawingId)
        {
            Name = "placeluminairecentered";
            DisplayName = "Luminaire Centered";
            Description = "Place a luminaire centered between two points";
            Summary = "Place Luminaire Centered inserts a single luminaire at the midpoint between two points you pick. Click the first reference point, then the second. The luminaire is placed at the geometric midpoint of those two locations at the configured mounting height.\n\nA live preview line connects the two reference points and shows the proposed placement as you move the cursor. This is especially useful for centering a fixture between two walls or between two existing luminaires.";
            var def = new PlaceOnCenterProps($"Place Luminaire")
            {
                MountingHeight = 8.0,
                ProductDefinitionId = definition?.Id ?? Guid.Empty
            };
            def.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            DefaultProperties = def;
            CanRightClickRepeat = true;
        }

        /// <summary>
        /// Uses the same handler swap and definition reload as the click-to-place command, keyed on
        /// PlaceOnCenterProps. The old property object loses the button handler and the new one
        /// gains it. A changed, non-empty product id clears the cached preview and reloads the
        /// definition.
        /// </summary>
        public override void RestoreCommandProperties(Properties.BaseCmdProperties props)
        {
            var dummyProps = new PlaceLuminaireProps($"Place Luminaire");
            if (DefaultProperties is PlaceOnCenterProps oldProps)
            {
                oldProps.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
            }
            base.RestoreCommandProperties(props);
            if (props is PlaceOnCenterProps newProps)
            {
                newProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
            }

            if (DefaultProperties is PlaceOnCenterProps newLuminaireProps &&
                newLuminaireProps.ProductDefinitionId != Guid.Empty &&
                    (definition is null || definition.Id != newLuminaireProps.ProductDefinitionId))
            {
                previewDefinition = null;
                definition = project.GetEntity<BaseProductDefinition>(newLuminaireProps.ProductDefinitionId);
            }
            OnStatusChanged(new DesignerCommandStatus(""));
        }

        /// <summary>
        /// In IES input mode, the file request replaces the first-point prompt.
        /// </summary>
        public override void Start()
        {
            if (InputMode == InputMode.IesFile)
            {
                OnRequestFileInput();
                return;
            }
            OnStatusChanged(new DesignerCommandStatus("Select first centering point"));
        }

        /// <summary>
        /// Returns true for a first pick, or for a second pick that differs from the first;
        /// repeating the start point returns false and keeps waiting. Example: picks (0,0,0) then
        /// (10,4,0) give the centre (5,2,0).
        /// </summary>
        public override bool PointSelected(RawPickData point)
        {
            var pickdata = GetSnap(point);

            if (startPoint is not null)
            {
                if (pickdata.Point != startPoint)
                {
                    var centeredPoint = ThreeD.MidPointOfLine(startPoint.Value, pickdata.Point);
                    CommitStep(centeredPoint);
                    return true;
                }
            }
            else
            {
                startPoint = pickdata.Point;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Mounting height, orientation, tilt and roll come only from PlaceOnCenterProps; with any
        /// other properties, the fixture sits at the midpoint with zero rotation. With height 8,
        /// the midpoint (5,2,0) becomes (5,2,8).
        /// </summary>
        void CommitStep(XYZ centerPoint)
        {
            XYZ mountingHeightOffset = new XYZ(0, 0, 0);
            double orientation = 0;
            double tilt = 0;
            double roll = 0;

            if (DefaultProperties is PlaceOnCenterProps props)
            {
                mountingHeightOffset.Z = props.MountingHeight;
                orientation = props.Orientation;
                tilt = props.Tilt;
                roll = props.Roll;
            }

            // Without a definition or symbol nothing is committed and startPoint is kept, but
            // Execute still runs.
            if (definition is not null && definition.Symbol is not null)
            {
                var change = new EntityChange()
                {
                    Label = "Luminaire placed"
                };
                change.TrackAdded(new ProductInsert(drawingId)
                {
                    Basepoint = centerPoint + mountingHeightOffset,
                    BlockDefinition = definition.Symbol,
                    ProductDefinitionId = definition.Id,
                    Orientation = orientation,
                    Tilt = tilt,
                    Roll = roll,
                    ShowTag = showLabels,
                    ShowPhotometricWeb = showWebs,
                    LevelGuid = ActiveLevel?.Id ?? Guid.Empty,
                    IsRevitPlaceholder = definition.HasProperty<DomainData.Entity.Products.Luminaire.RevitLuminaire>()
                }.AddLuminaireProperties());

                var result = project.CommitChange(change);
                // Clearing startPoint makes the next click begin a new pair.
                startPoint = null;
                OnStatusChanged(new DesignerCommandStatus("Luminaire placed! select another centing point", result));
                luminairesPlaced = true;
            }
            // OnEnded is raised on every second click, whether or not a luminaire was committed.
            Execute();
        }

        /// <summary>
        /// Before the first pick, only snap markers are shown. After it, the cursor is snapped with
        /// startPoint as an extra vertex. The segment, midpoint marker, height line and fixture are
        /// drawn only when the two points form valid polyline vertices.
        /// </summary>
        public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
        {
            var verts = new List<XYZ>();
            var output = new List<IDrawingEntity>();
            if (startPoint.HasValue)
            {
                RawPickData rawPoint = point;
                var pickPoint = GetSnap(rawPoint, [startPoint.Value]);
                XYZ mountingHeightOffset = new XYZ(0, 0, 0);
                double orientation = 0;
                double tilt = 0;
                double roll = 0;
                verts.Add(startPoint.Value);
                verts.Add(pickPoint.Point);

                if (Polyline3.ValidVerticies(verts))
                {
                    if (DefaultProperties is PlaceOnCenterProps props)
                    {
                        mountingHeightOffset.Z = props.MountingHeight;
                        orientation = props.Orientation;
                        tilt = props.Tilt;
                        roll = props.Roll;
                    }
                    var l = new Polyline3([.. verts], drawingId)
                    {
                        Color = Color.Red
                    };
                    output.Add(l);
                    var pt = new DomainData.DrawingEntity.Point(drawingId)
                    {
                        Color = Color.Red,
                        Style = DomainData.DrawingEntity.Point.PointStyle.Extra,
                        Location = DomainData.GeometryMath.ThreeD.MidPointOfLine(verts[0], verts[1])
                    };
                    output.Add(pt);

                    // The height line is skipped when the offset is zero.
                    if (mountingHeightOffset != default)
                    {
                        var verticalLine = new Polyline3([pt.Location, pt.Location + mountingHeightOffset], drawingId)
                        {
                            Color = Color.Yellow,
                            Style = new LineStyle(LineStyle.DashPattern.ShortDash)
                        };
                        output.Add(verticalLine);
                    }

                    // The translucent preview block is built once and reused until
                    // RestoreCommandProperties clears it.
                    if (previewDefinition is null)
                    {
                        if (definition is not null && definition.Symbol is not null)
                        {
                            var symbol = (definition.Symbol.Duplicate() as BlockDefinition).Symbol.ToArray();

                            foreach (var s in symbol)
                            {
                                if (s is Polygon pol)
                                {
                                    // These are copies of the definition's symbol entities, so the
                                    // alpha change stays out of the stored symbol.
                                    pol.Color = Color.FromArgb(100, pol.Color);
                                }
                            }

                            previewDefinition = new BlockDefinition(drawingId, [.. symbol]);
                        }
                        else
                        {
                            previewDefinition = new BlockDefinition(drawingId, [.. FallbackSymbol()]);
                        }
                    }

                    // The fixture ghost is drawn only when a definition exists.
                    if (definition is not null)
                    {
                        output.Add(new BlockInsert(drawingId)
                        {
                            Basepoint = pt.Location + mountingHeightOffset,
                            BlockDefinition = previewDefinition,
                            Orientation = orientation,
                            Tilt = tilt,
                            Roll = roll
                        });
                    }
                }
                AddSnapPreview(ref output, pickPoint);
            }
            else
            {
                var pickPoint = GetSnap(point);
                AddSnapPreview(ref output, pickPoint);
            }
            return new DesignerCommandPreview("Left click to place more luminaires", [.. output]);
        }

        public override bool StepComplete()
        {
            Execute();
            return true;
        }

        /// <summary>
        /// Success depends only on whether any luminaire has been committed since this command
        /// object was created.
        /// </summary>
        void Execute()
        {
            if (luminairesPlaced)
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
    }
}
