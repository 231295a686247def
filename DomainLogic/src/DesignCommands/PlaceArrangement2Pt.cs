/*
 * Implements a two-pick variant of the arrangement command for axis-aligned boundaries. The first
 * pick is held in pt1. The second pick is combined with it by GetPointTwo into rectangle corners
 * at pt1's height. The first three of those corners go into the inherited verticies, and then the
 * inherited Execute places the arrangement. While only pt1 is set, the preview draws the same
 * rectangle and builds a live arrangement from the current settings.
 */
using DomainData.Arrangement;
using DomainData.DrawingEntity;
using DomainData.Project;
using DomainLogic.ObjectSnap;
using DomainLogic.Services;
using System.Drawing;

namespace DomainLogic.DesignCommands;

/// <summary>
/// This operates slightly different then the 3pt command
/// </summary>
internal class PlaceArrangement2Pt : PlaceArrangement
{
    /// <summary>
    /// First corner; null until the first pick. Unlike in the base class, corners are not stored in
    /// verticies until both picks are known.
    /// </summary>
    XYZ? pt1;

    public PlaceArrangement2Pt(IProjectData project, Guid drawingId)
        : base(project, drawingId)
    {
        Name = "placearrangement2pt";

        DisplayName = "Luminaire Arrangement";

        Description = "Place a axis aligned luminaire arrangement";
        Summary = "Place Arrangement creates a rectangular array of luminaires defined by two corner points. Pick the first corner of the arrangement boundary, then the second corner to define the opposite corner.\n\nThe arrangement is populated with luminaires at the configured row and column spacing. A live preview displays the layout as you pick each point. The number of rows and columns or spacing can be adjusted in the properties panel. The currently selected product determines the luminaire type used.";


        // Replaces the inherited Shift+B binding with plain B.
        HotKeys =
        [
            new()
            {
                CommandName = Name,
                Key = "b"
            }
        ];
    }
    public override bool PointSelected(RawPickData point)
    {
        PickPointData pnt = GetSnap(point, verticies);

        if (pt1 != null)
        {
            if (pnt.Point != pt1.Value)
            {
                // Example: pt1 (5,1,2) and pick (2,4,0) give (2,4,2), (2,1,2), (5,1,2) and
                // (5,4,2).
                XYZ[] verts = GetPointTwo(pt1.Value, pnt.Point);

                // Equal first and second corners mean no Y extent; equal second and third corners
                // mean no X extent. A flat rectangle adds nothing, but the pick is still accepted.
                // Otherwise the edges from the second corner run along +Y and +X, so the cross
                // product Execute computes before its winding check points along +Z.
                if (verts[0] != verts[1] && verts[1] != verts[2])
                {
                    verticies.Add(verts[0]);
                    verticies.Add(verts[1]);
                    verticies.Add(verts[2]);

                    Execute();
                }

                return true;
            }
        }
        else
        {
            pt1 = pnt.Point;
            return true;
        }

        return false;
    }
    /// <summary>
    /// Returns (minX,maxY), (minX,minY), (maxX,minY), (maxX,maxY), all at the Z of the first point,
    /// whichever corner was picked first.
    /// </summary>
    static XYZ[] GetPointTwo(XYZ one, XYZ three)
    {
        XYZ pt2 = new(Math.Min(one.X, three.X), Math.Max(one.Y, three.Y), one.Z);
        XYZ pt3 = new(Math.Min(one.X, three.X), Math.Min(one.Y, three.Y), one.Z);
        XYZ pt4 = new(Math.Max(one.X, three.X), Math.Min(one.Y, three.Y), one.Z);
        XYZ pt5 = new(Math.Max(one.X, three.X), Math.Max(one.Y, three.Y), one.Z);

        return [pt2, pt3, pt4, pt5];
    }
    public override DesignerCommandPreview GetPreviewEntities(RawPickData point)
    {
        currentBounds = ClipBoundary;

        List<XYZ> boundaryPnts = [];

        PickPointData pnt = GetSnap(point, verticies);

        List<IDrawingEntity> entities = [];

        // Without pt1, only the snap marker is shown.
        if (pt1 != null)            // one point already picked
        {
            XYZ[] verts = GetPointTwo(pt1.Value, pnt.Point);

            boundaryPnts.AddRange(verts);
            // Repeating the first corner closes the outline.
            boundaryPnts.Add(verts[0]);

            if (Polyline3.ValidVerticies(boundaryPnts))
            {
                Polyline3 pLine = new([.. boundaryPnts], drawingId)
                {
                    Color = Color.Red
                };

                entities.Add(pLine);

                (Settings settings, LayoutKind layouts) = GetSettingsFromCmdProps(DefaultProperties);

                // The preview symbol falls back to FallbackSymbol when no product is chosen, but
                // the arrangement below is only built when a product exists.
                if (previewDefinition == null)
                {
                    if (definition != null)
                    {
                        BaseDrawingEntity[] entityArr = [.. definition.Symbol.Symbol];
                        previewDefinition = new(drawingId, entityArr);
                    }
                    else
                    {
                        previewDefinition = new(drawingId, FallbackSymbol());
                    }
                }

                if (definition != null)
                {
                    // No orientation matrix is set here, and the settings orientation is assigned
                    // directly rather than added as in the three-point preview.
                    ProductInsert bi = new(drawingId)
                    {
                        BlockDefinition = previewDefinition,
                        ProductDefinitionId = definition.Id
                    };

                    bi.Orientation = settings?.Orientation ?? 0;
                    bi.ShowPhotometricWeb = showWebs;
                    bi.ShowTag = showLabels;

                    bi = bi.AddLuminaireProperties();

                    // Missing settings fall back to zero counts and spacings, a mounting height of
                    // 8 and edge positioning.
                    Arrangement rows = new(ArrangementStrategyFactory.SetStrategy(layouts), drawingId)
                    {
                        Source = bi,
                        Settings = new()
                        {
                            Pt1 = boundaryPnts[0],
                            Pt2 = boundaryPnts[1],
                            Pt3 = boundaryPnts[2],
                            QuantityColumn = settings?.QuantityColumn ?? 0,
                            QuantityRow = settings?.QuantityRow ?? 0,
                            SpacingRow = settings?.SpacingRow ?? 0,
                            SpacingColumn = settings?.SpacingColumn ?? 0,
                            MountingHeight = settings?.MountingHeight ?? 8,
                            Positioning = settings?.Positioning ?? PositionKind.Edge,
                            Orientation = bi.Orientation,
                            Tilt = settings?.Tilt ?? 0,
                            Roll = settings?.Roll ?? 0,
                            ProductDefinitionId = definition.Id,
                            LevelId = settings?.LevelId,
                            ShowProductTags = showLabels,
                            ShowWebs = showWebs
                        }
                    };

                    // Clipped to the view bounds captured at the start of this preview.
                    rows.Generate(project, viewBounds: currentBounds);

                    entities.Add(rows);
                }
            }
        }

        AddSnapPreview(ref entities, pnt);

        return new("Left click to place more luminaires", [.. entities]);
    }
}
