/*
 * Implements a three-pick command that places a rectangular grid of luminaires as one Arrangement
 * entity. PointSelected snaps each pick into verticies and holds the third corner on the
 * perpendicular through the second corner using ProjectedPoint. Once three corners exist it calls
 * Execute. GetPreviewEntities rebuilds the same arrangement on every cursor move, clipped to the
 * visible area. Both paths read quantity or spacing settings through GetSettingsFromCmdProps, and
 * both flip the corner order when the plane normal points along the last camera direction.
 * RestoreCommandProperties swaps the property object when its mode disagrees with its type, and
 * moves the add-luminaire click handler onto the restored object.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.GeometryMath;
using DomainData.Project;
using DomainLogic.DesignCommands.Properties;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;

namespace DomainLogic.DesignCommands;

/// <summary>
/// Place an arrangement of luminaires
/// </summary>
internal class PlaceArrangement : BaseLuminaireCmd
{
    /// <summary>
    /// Viewing direction at the last pick, negated when the camera reports IsRCP. The preview and
    /// Execute compare the arrangement's normal against it to choose the corner order.
    /// </summary>
    private XYZ? lastCameraDirection;

    /// <summary>
    /// Copy of ClipBoundary taken at each preview and passed to Arrangement.Generate, so the
    /// preview is limited to the view. Execute passes null instead.
    /// </summary>
    internal BoundingBox? currentBounds = null;

    /// <summary>
    /// Picked corners in pick order. Execute needs exactly three: the first corner, the second
    /// corner, then the projected third. It is internal so the two-point subclass can fill it
    /// directly.
    /// </summary>
    internal readonly List<XYZ> verticies = [];

    public PlaceArrangement(IProjectData project, Guid drawingId)
        : base(project, drawingId)
    {
        Name = "placearrangement";

        DisplayName = "Luminaire Arrangement 3Pt";

        Description = "Place a lumianire arrangement inside rotated rectangle";
        Summary = "Place Arrangement creates a rectangular array of luminaires defined by three corner points. Pick the first corner of the arrangement boundary, the second corner to define one edge, then the third corner to establish the depth.\n\nThe arrangement is populated with luminaires at the configured row and column spacing. A live preview displays the layout as you pick each point. The number of rows and columns or spacing can be adjusted in the properties panel. The currently selected product determines the luminaire type used.";

        CanRightClickRepeat = true;

        // Shift+B starts this command. The two-point subclass replaces this list and uses plain B.
        HotKeys =
        [
            new()
            {
                CommandName = Name,
                Key = "b",
                ShiftPressed = true
            }
        ];

        // Starts in quantity mode, seeded with the current product's id, or Guid.Empty when no
        // product is set.
        ArrangementQtyProps defaultProps = new()
        {
            ProductDefinitionId = definition?.Id ?? Guid.Empty
        };

        // Subscribed here and re-attached in RestoreCommandProperties whenever the property object
        // is replaced.
        defaultProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;

        DefaultProperties = defaultProps;

        CanRightClickRepeat = true;
    }
    /// <summary>
    /// Detaches the click handler from the current property object first, so restoring does not
    /// leave it subscribed on an object that is being replaced.
    /// </summary>
    public override void RestoreCommandProperties(BaseCmdProperties props)
    {
        if (DefaultProperties is PlaceLuminaireProps pprops)
        {
            pprops.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
        }

        // A quantity object whose Mode was switched to another strategy is replaced by a fresh
        // spacing object. Only the product id is carried over.
        if (props is ArrangementQtyProps psVal && psVal.Mode != ArrangementMode.SetByQuantity)
        {
            props = new ArrangementSpacingProps()
            {
                ProductDefinitionId = psVal.ProductDefinitionId
            };

            DefaultProperties = props;

            OnStatusChanged(new("Strategy changed"));
        }

        // The mirror case: a spacing object whose Mode no longer says SetBySpacing becomes a fresh
        // quantity object that keeps only the product id.
        if (props is ArrangementSpacingProps spVal && spVal.Mode != ArrangementMode.SetBySpacing)
        {
            props = new ArrangementQtyProps()
            {
                ProductDefinitionId = spVal.ProductDefinitionId
            };

            DefaultProperties = props;

            OnStatusChanged(new("Strategy changed"));
        }

        base.RestoreCommandProperties(props);

        // Subscribes on whichever object was restored, which may be the newly built replacement.
        if (props is PlaceLuminaireProps plProps)
        {
            plProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
        }

        // Reloads the product only when the properties name a product different from the loaded
        // one. Clearing previewDefinition makes the next preview rebuild its symbol from the new
        // product.
        if (DefaultProperties is PlaceLuminaireProps plProps2 && plProps2.ProductDefinitionId != Guid.Empty && (definition == null || definition.Id != plProps2.ProductDefinitionId))
        {
            previewDefinition = null;

            // If the id does not resolve to a product definition, the previous definition stays in
            // use.
            if (project.GetEntity(plProps2.ProductDefinitionId) is BaseProductDefinition productDefinition)
            {
                definition = productDefinition;
            }
        }
    }
    public override void Start()
    {
        // Each run starts with no corners, so a repeated command begins a fresh boundary.
        verticies.Clear();

        OnStatusChanged(new("Left click first corner of arrangement"));

        // In IES file mode the command asks for a file before any picks.
        if (InputMode == InputMode.IesFile)
        {
            OnRequestFileInput();
        }
    }
    public override bool PointSelected(RawPickData point)
    {
        // Snapping takes the corners already picked into account.
        PickPointData pnt = GetSnap(point, verticies);

        lastCameraDirection = point.Camera.CameraDirection;

        // For IsRCP cameras the stored direction is negated, which flips the corner-order decision
        // made in the preview and in Execute.
        if (point.Camera.IsRCP == true)
        {
            lastCameraDirection = lastCameraDirection != null ? -(lastCameraDirection.Value) : null;
        }

        if (verticies.Count > 0)
        {
            // A pick on the previous corner is rejected, and PointSelected returns false.
            if (pnt.Point != verticies[^1])
            {
                if (verticies.Count < 2)
                {
                    verticies.Add(pnt.Point);
                }
                else
                {
                    // The third corner is not the raw pick but its projection onto the line
                    // through the second corner, perpendicular to the first edge. This keeps the
                    // boundary rectangular.
                    XYZ cPnt = ProjectedPoint(verticies[0], verticies[1], pnt.Point, point.Camera.WorkplaneNormal);

                    // If the projection lands on the second corner the depth would be zero, so
                    // nothing is added, though the pick still counts as accepted.
                    if (cPnt != verticies[1])
                    {
                        verticies.Add(cPnt);

                        // Three corners complete the boundary, and Execute places the arrangement
                        // and ends the command.
                        Execute();
                    }
                }

                return true;
            }
        }
        else
        {
            verticies.Add(pnt.Point);

            return true;
        }

        return false;       // invalid point
    }
    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        // creates a pseudo rectangle from verticies
        // the arrangement is projected onto this rectangle

        currentBounds = ClipBoundary;

        // Starts with the picked corners; the cursor position supplies the missing ones.
        List<XYZ> boundaryPnts = [];
        boundaryPnts.AddRange(verticies);

        PickPointData pnt = GetSnap(point, verticies);

        List<IDrawingEntity> entities = [];

        // With one corner, the preview is just the rubber-band edge to the cursor.
        if (verticies.Count == 1)
        {
            boundaryPnts.Add(pnt.Point);

            if (Polyline3.ValidVerticies(boundaryPnts))
            {
                Polyline3 pLine = new([.. boundaryPnts], drawingId)
                {
                    Color = System.Drawing.Color.Red
                };

                entities.Add(pLine);
            }
        }
        else if (verticies.Count == 2)
        {
            XYZ proj = ProjectedPoint(verticies[0], verticies[1], pnt.Point, point.Camera.WorkplaneNormal);

            boundaryPnts.Add(proj);
            // The fourth corner is the projected point moved back by the first edge. The list then
            // ends on the first corner so the polyline closes. Example: corners (0,0,0) and
            // (4,0,0) with projection (4,3,0) give a fourth corner of (0,3,0).
            boundaryPnts.Add(proj - (verticies[1] - verticies[0]));     // translation

            boundaryPnts.Add(verticies[0]);

            if (Polyline3.ValidVerticies(boundaryPnts) && definition != null)
            {
                Polyline3 pLine = new([.. boundaryPnts], drawingId)
                {
                    Color = System.Drawing.Color.Red
                };

                entities.Add(pLine);

                (Settings settings, LayoutKind layouts) = GetSettingsFromCmdProps(DefaultProperties);

                // Edge vectors from the second corner: v1 points toward the first corner and v2
                // toward the projected third. Their cross product is the plane normal used in the
                // orientation matrix.
                XYZ v1 = verticies[0] - verticies[1];
                v1.Normalize();

                XYZ v2 = proj - verticies[1];
                v2.Normalize();

                XYZ cp = XYZ.CrossProduct(v2, v1);

                // When that normal points the same way as the camera direction, the first and
                // third corners are swapped. v1 and v2 then trade places and the cross product
                // reverses, so the normal points against the camera direction.
                if (lastCameraDirection != null && AreVectorsSameDirection(cp, lastCameraDirection.Value))
                {
                    boundaryPnts = [proj, verticies[1], verticies[0]];

                    v1 = boundaryPnts[0] - boundaryPnts[1];
                    v2 = boundaryPnts[2] - boundaryPnts[1];

                    v1.Normalize();
                    v2.Normalize();

                    cp = XYZ.CrossProduct(v2, v1);
                }

                // The preview symbol is built once per product and reused on later cursor moves
                // until RestoreCommandProperties clears it.
                previewDefinition ??= new(drawingId, [.. definition.Symbol.Symbol]);

                ProductInsert bi = new ProductInsert(drawingId)
                {
                    BlockDefinition = previewDefinition,
                    ProductDefinitionId = definition.Id,
                    OrientationMatrix = new(v2, v1, cp),
                    ShowPhotometricWeb = showWebs,
                    ShowTag = showLabels
                }.AddLuminaireProperties();

                // Angles from the settings are added on top of those derived from the orientation
                // matrix; null adds no extra rotation.
                bi.Orientation += settings?.Orientation ?? 0; 
                bi.Tilt += settings?.Tilt ?? 0;
                bi.Roll += settings?.Roll ?? 0;

                // These settings mirror what Execute uses, except that LevelId comes from the
                // property settings rather than the active level, and RectangularLayout is not
                // set.
                Arrangement rows = new(ArrangementStrategyFactory.SetStrategy(layouts), drawingId)
                {
                    Source = bi,
                    Settings = new()
                    {
                        Pt1 = boundaryPnts[0],
                        Pt2 = boundaryPnts[1],
                        Pt3 = boundaryPnts[2],
                        QuantityColumn = settings!.QuantityColumn,
                        QuantityRow = settings!.QuantityRow,
                        MountingHeight = settings!.MountingHeight,
                        SpacingRow = settings!.SpacingRow,
                        SpacingColumn = settings!.SpacingColumn,
                        Positioning = settings!.Positioning,
                        Orientation = bi.Orientation,
                        Tilt= bi.Tilt,
                        Roll = bi.Roll,
                        ProductDefinitionId = definition.Id,
                        LevelId = settings!.LevelId,
                        ShowProductTags = showLabels,
                        ShowWebs = showWebs
                    }
                };

                // The return value is ignored here; only Execute acts on a failed Generate.
                rows.Generate(project, viewBounds: currentBounds);

                entities.Add(rows);
            }
        }

        // The snap marker is appended in every state, including before the first pick.
        AddSnapPreview(ref entities, pnt);

        return new("Left click to place more luminaires", [.. entities]);
    }

    static bool AreVectorsSameDirection(XYZ v1, XYZ v2)
    {
        // A positive dot product means the vectors are less than 90 degrees apart. Perpendicular
        // or zero vectors count as not the same direction.
        return XYZ.DotProduct(v1, v2) > 0.0f;
    }

    /// <summary>
    /// Determine the third point
    /// </summary>
    /// <param name="up">orientation of the plane (optional)</param>
    static XYZ ProjectedPoint(XYZ a, XYZ b, XYZ current, XYZ? up)
    {
        // Step 1: direction along AB
        XYZ AB = b - a;

        // Without a workplane normal, the plane is taken as horizontal with +Z up.
        up ??= new(0f, 0f, 1f);

        // Step 2: vector perpendicular to AB in the workplane
        XYZ perp = XYZ.CrossProduct(AB, up.Value);
        // If AB is parallel to up, or a equals b, the cross product is zero and the cursor point
        // is returned unprojected. Example: a=(0,0,0) and b=(4,0,0) with up +Z give perp (0,-4,0),
        // normalized to (0,-1,0), so the line runs through b along -Y.
        if (perp != default)
        {
            perp.Normalize();

            // Step 3: project point onto the line C-perp
            return ThreeD.ProjectPointOntoLine(current, b, perp);
        }

        return current;
    }
    /// <summary>
    /// Ending the step early runs Execute, which reports "No boundary" unless three corners have
    /// been picked.
    /// </summary>
    public override bool StepComplete()
    {
        Execute();

        return true;
    }
    internal void Execute()
    {
        // Both a product and a full three-corner boundary are required; anything else ends the
        // command unsuccessfully.
        if (definition != null && verticies.Count == 3)
        {
            (Settings settings, LayoutKind layouts) = GetSettingsFromCmdProps(DefaultProperties);

            XYZ v1 = verticies[0] - verticies[1];
            v1.Normalize();

            XYZ v2 = verticies[2] - verticies[1];
            v2.Normalize();

            XYZ cp = XYZ.CrossProduct(v2, v1);

            // This is the same winding test as in the preview. Reversing the list swaps the first
            // and third corners, which negates the cross product, so the recursive call sees a
            // non-positive dot product and does not reverse again.
            if (lastCameraDirection != null && AreVectorsSameDirection(cp, lastCameraDirection.Value))
            {
                verticies.Reverse();

                Execute();

                return;
            }

            // The real product symbol is used here instead of the preview copy. The web and tag
            // flags go only into the arrangement settings.
            ProductInsert bi = new ProductInsert(drawingId)
            {
                BlockDefinition = definition.Symbol,
                ProductDefinitionId = definition.Id,
                OrientationMatrix = new(v2, v1, cp)
            }.AddLuminaireProperties();

            bi.Orientation += settings?.Orientation ?? 0;
            bi.Tilt += settings?.Tilt ?? 0;
            bi.Roll += settings?.Roll ?? 0;

            // All added entities are grouped into one labelled change.
            EntityChange changes = new()
            {
                Label = "Place arrangement"
            };

            Arrangement rows = new(ArrangementStrategyFactory.SetStrategy(layouts), drawingId)
            {
                Source = bi,
                Settings = new()
                {
                    Pt1 = verticies[0],
                    Pt2 = verticies[1],
                    Pt3 = verticies[2],
                    QuantityColumn = settings!.QuantityColumn,
                    QuantityRow = settings!.QuantityRow,
                    MountingHeight = settings!.MountingHeight,
                    SpacingRow = settings!.SpacingRow,
                    SpacingColumn = settings!.SpacingColumn,
                    Positioning = settings!.Positioning,
                    Orientation = bi.Orientation,
                    Tilt= bi.Tilt,
                    Roll = bi.Roll,
                    ProductDefinitionId = definition.Id,
                    RectangularLayout = layouts,
                    ShowProductTags = showLabels,
                    ShowWebs = showWebs,
                    LevelId = ActiveLevel?.Id
                }
            };

            // Generate runs without view clipping. If it returns false, nothing is committed and
            // the command ends with a failure status.
            if (!rows.Generate(project, viewBounds: null))
            {
                OnEnded(new()
                {
                    Status = "Luminaire out of bounds",
                    Success = false,
                });

                return;
            }

            changes.TrackAdded(rows);

            // The committed result is passed on through OnEnded, so listeners receive the new
            // entities.
            var addedChange = project.CommitChange(changes);

            OnEnded(new()
            {
                Status = "Placed arrangement",
                Success = true,
                Entities = addedChange
            });
        }
        else
        {
            OnEnded(new()
            {
                Status = "No boundary",
                Success = false,
                Entities = null
            });
        }
    }

    /// <summary>
    /// Maps the properties panel object to arrangement settings and a layout kind. Quantity
    /// properties yield Radial, spacing properties yield Rectangular, and any other object yields
    /// empty Settings with Radial.
    /// </summary>
    internal static (Settings rowCols, LayoutKind layout) GetSettingsFromCmdProps(BaseCmdProperties props)
    {
        Settings arrangement = new();
        LayoutKind layout = LayoutKind.Radial;

        if (props is ArrangementQtyProps defaultProps)
        {
            arrangement.RectangularLayout = LayoutKind.Radial;
            arrangement.Orientation = defaultProps?.Orientation;
            arrangement.Tilt = defaultProps?.Tilt;
            arrangement.Roll = defaultProps?.Roll;
            // Rows and columns fall back to 3 by 3, and mounting height falls back to 8, when
            // those properties give null.
            arrangement.QuantityColumn = defaultProps?.Columns ?? 3;
            arrangement.QuantityRow = defaultProps?.Rows ?? 3;
            arrangement.MountingHeight = defaultProps?.MountingHeight ?? 8;
            arrangement.Positioning = defaultProps?.Position ?? PositionKind.Edge;
            arrangement.ProductDefinitionId = defaultProps?.ProductDefinitionId;
        }
        else if (props is ArrangementSpacingProps spProps)
        {
            layout = LayoutKind.Rectangular;

            arrangement.RectangularLayout = LayoutKind.Rectangular;
            arrangement.Orientation = spProps?.Orientation;
            arrangement.Tilt = spProps?.Tilt;
            arrangement.Roll = spProps?.Roll;
            // VSpacing feeds the column spacing and USpacing the row spacing, each with a fallback
            // of 6.
            arrangement.SpacingColumn = spProps?.VSpacing ?? 6;
            arrangement.SpacingRow = spProps?.USpacing ?? 6;
            arrangement.MountingHeight = spProps?.MountingHeight ?? 8;
            arrangement.Positioning = spProps?.Position ?? PositionKind.Edge;
            arrangement.ProductDefinitionId = spProps?.ProductDefinitionId;
        }

        return (arrangement, layout);
    }
}
