/*
 * Places luminaires along a circular arc from three picks: a chord start, a chord end, and a point
 * giving the tangent direction at the chord end. PointSelected stores the first two picks in
 * arcStart and arcEnd and hands the third straight to Execute without storing it.
 * GetPreviewEntities runs the same BuildArrangement path live against the cursor, so the preview
 * matches what a click would commit. RestoreCommandProperties swaps between spacing and quantity
 * property objects, and GetSettingsFromArcProps turns whichever one is active into Settings plus a
 * layout kind.
 */
namespace DomainLogic.DesignCommands;

using System;
using System.Collections.Generic;
using System.Linq;

using DomainData.DrawingEntity;
using DomainData.Entity.Products;
using DomainData.Project;

using DomainLogic.DesignCommands.Properties;
using DomainLogic.Services;

using DomainData.Arrangement;

using Microsoft.Extensions.Logging;

class PlaceArrangementArc : BaseLuminaireCmd {

    // Arc defined by two explicit chord endpoints and a tangent direction point at arcEnd.
    // arcStart  = first clicked chord endpoint
    // arcEnd    = second clicked chord endpoint (tangent anchor)
    // arcTangentPt = third clicked point, defines the tangent direction at arcEnd
    XYZ? arcStart;
    /// <summary>
    /// Both stay null until picked; the tangent point is never kept as a field.
    /// </summary>
    XYZ? arcEnd;

    public PlaceArrangementArc(IProjectData project, Guid drawingId)
        : base(project, drawingId) {
        Name = "placearrangementarc";
        DisplayName = "Luminaire Arrangement Arc";
        Description = "Place luminaires along an arc defined by start, end, and tangent points";
        Summary = "Arc Arrangement distributes luminaires along a circular arc. Pick 3 points: arc start, arc end, then a tangent direction point at the arc end to define the curvature.";
        CanRightClickRepeat = true;

        // The command starts in spacing mode, and the id falls back to Guid.Empty while no
        // definition is loaded.
        var props = new ArrangementArcSpacingProps {
            ProductDefinitionId = definition?.Id ?? Guid.Empty
        };
        // This subscription is moved from the old props object to the new one in
        // RestoreCommandProperties, so only the current props raise the handler.
        props.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
        DefaultProperties = props;
    }

    public override void RestoreCommandProperties(BaseCmdProperties props) {
        // DefaultProperties still holds the previous object here, so detaching first stops a
        // replaced props object from calling the handler again.
        if(DefaultProperties is PlaceLuminaireProps oldOldProps) {
            oldOldProps.AddNewLuminiare.Clicked -= AddNewLuminiare_Clicked;
        }

        // Strategy switching
        if(props is ArrangementArcSpacingProps spacingProps && spacingProps.Strategy != ArrangementMode.Spacing) {
            // Only the fields common to both kinds are copied. PathSpacing, Count and
            // CenterAlongPath are not carried across a strategy switch.
            props = new ArrangementArcQtyProps {
                ProductDefinitionId = spacingProps.ProductDefinitionId,
                MountingHeight = spacingProps.MountingHeight,
                Orientation = spacingProps.Orientation,
                Tilt = spacingProps.Tilt,
                Roll = spacingProps.Roll,
                OrientToPath = spacingProps.OrientToPath,
            };
            DefaultProperties = props;
            OnStatusChanged(new DesignerCommandStatus("Strategy changed"));
        }
        else if(props is ArrangementArcQtyProps magicProps && magicProps.Strategy != ArrangementMode.Quantity) {
            props = new ArrangementArcSpacingProps {
                ProductDefinitionId = magicProps.ProductDefinitionId,
                MountingHeight = magicProps.MountingHeight,
                Orientation = magicProps.Orientation,
                Tilt = magicProps.Tilt,
                Roll = magicProps.Roll,
                OrientToPath = magicProps.OrientToPath,
            };
            DefaultProperties = props;
            OnStatusChanged(new DesignerCommandStatus("Strategy changed"));
        }

        // The base receives the swapped object when a switch happened, otherwise the caller's.
        base.RestoreCommandProperties(props);

        if(props is PlaceLuminaireProps newOldProps) {
            newOldProps.AddNewLuminiare.Clicked += AddNewLuminiare_Clicked;
        }

        // The definition is swapped when none is loaded yet or the chosen id differs. Clearing
        // previewDefinition forces the preview block to be rebuilt from the new symbol.
        if(DefaultProperties is PlaceLuminaireProps newProps &&
           newProps.ProductDefinitionId != Guid.Empty &&
           (definition == null || definition.Id != newProps.ProductDefinitionId)) {
            previewDefinition = null;
            // If the id does not resolve to a product definition, the old definition stays, but
            // the preview block has already been cleared.
            if(project.GetEntity(newProps.ProductDefinitionId) is BaseProductDefinition newDef) {
                definition = newDef;
            }
        }
    }

    public override void Start() {
        // Clearing both picks lets a right-click repeat begin a fresh arc.
        arcStart = null;
        arcEnd = null;
        if(InputMode == InputMode.IesFile) {
            OnRequestFileInput();
        }
        else {
            OnStatusChanged(new DesignerCommandStatus("Pick arc start point"));
        }
    }

    public override bool PointSelected(ObjectSnap.RawPickData point) {
        // Snapping is relative to arcStart once it exists, even for the third pick; arcEnd is
        // never a snap reference.
        List<XYZ> referencePoints = arcStart == null ? [] : [arcStart.Value];
        var snap = GetSnap(point, referencePoints);
        var result = snap.Point;

        if(arcStart == null) {
            arcStart = result;
            OnStatusChanged(new DesignerCommandStatus("Pick arc end point"));
        }
        else if(arcEnd == null) {
            arcEnd = result;
            OnStatusChanged(new DesignerCommandStatus("Pick tangent direction point at arc end"));
        }
        else {
            // arcTangentPt = result — direction from arcEnd toward this point defines tangent
            Execute(tangentPt: result);
        }

        // Returns true even when Execute fails, so the pick is always consumed.
        return true;
    }

    public override bool StepComplete() {
        // Refuses to finish the step until both chord ends exist; the tangent pick alone cannot
        // complete it.
        if(arcStart == null || arcEnd == null) {
            OnStatusChanged(new DesignerCommandStatus("Pick arc start and end points first"));
            return false;
        }
        return true;
    }

    public override DesignerCommandPreview GetPreviewEntities(ObjectSnap.RawPickData point) {
        // Uses the same snap rule as PointSelected so the previewed cursor point is where a click
        // would land.
        List<XYZ> referencePoints = arcStart == null ? [] : [arcStart.Value];
        var result = GetSnap(point, referencePoints).Point;
        var entities = new List<IDrawingEntity>();
        string status = "Pick arc start point";

        if(arcStart != null && arcEnd == null) {
            entities.Add(new Point(drawingId: drawingId) {
                Location = arcStart.Value,
                Color = System.Drawing.Color.Red,
                Style = Point.PointStyle.Cross
            });
            // The 1e-6 distance check skips a zero-length rubber band while the cursor sits on the
            // start point.
            if(XYZ.Distance(arcStart.Value, result) > 1e-6) {
                entities.Add(new Polyline3([arcStart.Value, result], drawingId) {
                    Color = System.Drawing.Color.Red
                });
            }
            status = "Pick arc end point";
        }
        else if(arcStart != null && arcEnd != null) {
            status = "Pick tangent direction point at arc end";

            if(XYZ.Distance(arcEnd.Value, result) > 1e-6) {
                entities.Add(new Polyline3([arcEnd.Value, result], drawingId) {
                    Color = System.Drawing.Color.Gray
                });
            }

            // The third argument is the live cursor, standing in for the tangent pick. When
            // TryComputeArc fails, the status reports a degenerate, collinear-tangent arc.
            if(ArcGeometry.TryComputeArc(arcStart.Value, arcEnd.Value, result,
                out XYZ center, out double radius,
                out double startAngleDeg, out double endAngleDeg, out bool isClockwise)) {

                var arcPts = BuildArcPolyline(center, radius, startAngleDeg, endAngleDeg, isClockwise);
                if(arcPts.Length >= 2) {
                    entities.Add(new Polyline3(arcPts, drawingId) {
                        Color = System.Drawing.Color.Red
                    });
                }

                if(definition != null) {
                    // The preview block is built lazily once and reused until a definition change
                    // clears it.
                    previewDefinition ??= new BlockDefinition(drawingId, definition.Symbol.Symbol.ToArray());

                    var previewArr = BuildArrangement(arcStart.Value, arcEnd.Value, result, definition);
                    if(previewArr != null) {
                        // Preview generation is clipped to ClipBoundary. Execute calls Generate
                        // without bounds and treats a false result as a failure.
                        previewArr.Generate(project, viewBounds: ClipBoundary);
                        entities.Add(previewArr);
                    }
                }
            }
            else {
                // Without a valid arc, only the chord is drawn, in yellow, as a fallback hint.
                if(XYZ.Distance(arcStart.Value, arcEnd.Value) > 1e-6) {
                    entities.Add(new Polyline3([arcStart.Value, arcEnd.Value], drawingId) {
                        Color = System.Drawing.Color.Yellow
                    });
                }
                status = "Warning: degenerate arc (collinear tangent)";
            }

            entities.Add(new Point(drawingId: drawingId) {
                Location = arcStart.Value,
                Color = System.Drawing.Color.Red,
                Style = Point.PointStyle.Cross
            });
            entities.Add(new Point(drawingId: drawingId) {
                Location = arcEnd.Value,
                Color = System.Drawing.Color.Red,
                Style = Point.PointStyle.Cross
            });
        }

        // This marker uses GetSnap without reference points, unlike the snap that produced the
        // cursor point above.
        AddSnapPreview(ref entities, GetSnap(point));
        return new(status, [.. entities]);
    }

    /// <summary>
    /// Checks run in order: definition, picks, build, generate, commit. Each failure ends the
    /// command through OnEnded with Success false and its own status.
    /// </summary>
    void Execute(XYZ tangentPt) {
        if(definition == null) {
            OnEnded(new DesignerCommandResult { Status = "No luminaire selected", Success = false });
            return;
        }
        if(arcStart == null || arcEnd == null) {
            OnEnded(new DesignerCommandResult { Status = "Arc points not defined", Success = false });
            return;
        }

        var arr = BuildArrangement(arcStart.Value, arcEnd.Value, tangentPt, definition);
        if(arr == null) {
            OnEnded(new DesignerCommandResult { Status = "Could not build arc arrangement", Success = false });
            return;
        }

        // Generate is called here without view bounds; a false result is reported as a luminaire
        // out of bounds.
        if(!arr.Generate(project)) {
            OnEnded(new DesignerCommandResult { Status = "Luminaire out of bounds", Success = false });
            return;
        }

        // The arrangement is committed as one tracked addition, and the entities returned by the
        // commit are passed back in the result.
        var change = new EntityChange("Place arc arrangement");
        change.TrackAdded(arr);
        var result = project.CommitChange(change);
        OnEnded(new DesignerCommandResult { Status = "Placed arc arrangement", Success = true, Entities = result });
    }

    Arrangement? BuildArrangement(XYZ start, XYZ end, XYZ tangentPt, BaseProductDefinition def) {
        // Settings and layout come from whichever props object is current, so a strategy switch
        // takes effect on the next preview or placement.
        var (settings, layout) = GetSettingsFromArcProps(DefaultProperties, start, end, tangentPt);

        previewDefinition ??= new BlockDefinition(drawingId, def.Symbol.Symbol.ToArray());

        // The source insert is the template each luminaire in the arrangement starts from. Its
        // orientation matrix swaps the X and Y axes.
        var source = new ProductInsert(drawingId: drawingId) {
            BlockDefinition = def.Symbol,
            ProductDefinitionId = def.Id,
            OrientationMatrix = new(new XYZ(0, 1, 0), new XYZ(1, 0, 0), new XYZ(0, 0, 1))
        }.AddLuminaireProperties();
        // Offsets are added on top of values set by AddLuminaireProperties. A null Tilt or Roll
        // leaves that value unchanged.
        source.Orientation += settings.Orientation ?? 0;
        if(settings.Tilt != null) { source.Tilt += settings.Tilt.Value; }
        if(settings.Roll != null) { source.Roll += settings.Roll.Value; }
        source.ShowPhotometricWeb = showWebs;
        source.ShowTag = showLabels;

        // The label and web flags are written to both the template and the settings.
        settings.ShowProductTags = showLabels;
        settings.ShowWebs = showWebs;

        // The layout kind chooses the distribution strategy through the factory.
        var arr = new Arrangement(ArrangementStrategyFactory.SetStrategy(layout), drawingId) {
            Source = source,
            Settings = settings,
            // Perimeter holds [arcStart, arcEnd]; the tangentPt is encoded in Settings.ArcTangentPt
            Perimeter = [start, end]
        };

        return arr;
    }

    /// <summary>
    /// It is static and internal, so settings can be rebuilt from props without a command instance.
    /// Props of neither arc type yield default Settings, Spacing layout, and only the arc points.
    /// </summary>
    internal static (Settings settings, LayoutKind layout) GetSettingsFromArcProps(
        BaseCmdProperties props, XYZ arcStart, XYZ arcEnd, XYZ arcTangentPt) {
        var settings = new Settings();
        var layout = LayoutKind.Spacing;

        if(props is ArrangementArcSpacingProps a1Props) {
            layout = LayoutKind.Spacing;
            settings.Orientation = a1Props.Orientation;
            settings.Tilt = a1Props.Tilt;
            settings.Roll = a1Props.Roll;
            settings.MountingHeight = a1Props.MountingHeight;
            // Spacing mode maps PathSpacing to SpacingRow; quantity mode instead maps Count to
            // QuantityRow and adds CenterAlongPath.
            settings.SpacingRow = a1Props.PathSpacing;
            settings.OrientToPath = a1Props.OrientToPath;
            settings.ProductDefinitionId = a1Props.ProductDefinitionId;
        }
        else if(props is ArrangementArcQtyProps a2Props) {
            layout = LayoutKind.Quantity;
            settings.Orientation = a2Props.Orientation;
            settings.Tilt = a2Props.Tilt;
            settings.Roll = a2Props.Roll;
            settings.MountingHeight = a2Props.MountingHeight;
            settings.QuantityRow = a2Props.Count;
            settings.OrientToPath = a2Props.OrientToPath;
            settings.CenterAlongPath = a2Props.CenterAlongPath;
            settings.ProductDefinitionId = a2Props.ProductDefinitionId;
        }

        settings.ArcStart = arcStart;
        settings.ArcEnd = arcEnd;
        settings.ArcTangentPt = arcTangentPt;

        return (settings, layout);
    }

    static XYZ[] BuildArcPolyline(XYZ center, double radius, double startAngleDeg, double endAngleDeg,
                                   bool isClockwise, int segments = 32) {
        // The sweep's direction comes from ComputeSweep given isClockwise; points step evenly from
        // the start angle by that sweep.
        double sweep = ArcGeometry.ComputeSweep(startAngleDeg, endAngleDeg, isClockwise);
        var points = new List<XYZ>();
        // The loop runs segments + 1 times so both arc ends are included. For example, with 32
        // segments and a 90 degree sweep, it yields 33 points 2.8125 degrees apart.
        for(int i = 0; i <= segments; i++) {
            double t = i / (double)segments;
            // Angles are kept in degrees and converted to radians only here. Every point takes the
            // center's Z, so the arc lies flat in a horizontal plane.
            double angleRad = (startAngleDeg + sweep * t) * Math.PI / 180.0;
            points.Add(new XYZ(
                center.X + radius * Math.Cos(angleRad),
                center.Y + radius * Math.Sin(angleRad),
                center.Z));
        }
        return [.. points];
    }
}
