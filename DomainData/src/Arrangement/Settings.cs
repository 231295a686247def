using DomainData.DrawingEntity;

namespace DomainData.Arrangement;

/// <summary>
/// Settings for arranging luminaires in an organized grid pattern
/// </summary>
public class Settings
{
    /// <summary>
    /// Backing fields exist so the setters can reject negative lengths and clear the competing
    /// design targets.
    /// </summary>
    private double? suspensionLength;
    private double? averageIlluminance;
    private double? lightingPowerDensity;
    private int? designQuantity;

    public XYZ Pt1 { get; set; }
    public XYZ Pt2 { get; set; }
    public XYZ Pt3 { get; set; }
    /// <summary>
    /// Width and Length are derived from the three picked corners: Pt1 to Pt2 gives Width, Pt2 to
    /// Pt3 gives Length, so the points must be picked in that order.
    /// </summary>
    public double Width => XYZ.Distance(Pt1, Pt2);
    public double Length => XYZ.Distance(Pt2, Pt3);
    public Guid? LevelId { get; set; }
    public double MountingHeight { get; set; }
    public LayoutKind RectangularLayout { get; set; }
    public PositionKind Positioning { get; set; }
    /// <summary>
    /// If set, placed instances will use this product (with size injected at runtime).
    /// </summary>
    public Guid? ProductDefinitionId { get; set; }

    public bool? ShowProductTags { get; set; }

    public bool? ShowWebs { get; set; }
    public double? SuspensionLength
    {
        get => suspensionLength;
        // A negative length is ignored and the previous value stays; null clears it, and zero is
        // accepted.
        set => suspensionLength = value == null || value >= 0 ? value : suspensionLength;
    }

    /// <summary>Reference room for AABB placement.</summary>
    public Guid? RoomId { get; set; }

    /// <summary>Design average illuminance (lux). Setting vs LPD/quantity sets derived fields.</summary>
    public double? AverageIlluminance {
        get => averageIlluminance;
        set {
            averageIlluminance = value;
            // Illuminance, power density and quantity are mutually exclusive targets: a positive
            // value clears the other two, while zero, a negative value or null leaves them set.
            if (value > 0) { LightingPowerDensity = null; DesignQuantity = null; }
        }
    }

    /// <summary>Lumens per unit (model-resolved). Setting vs L/Q sets derived fields.</summary>
    public double? LightingPowerDensity {
        get => lightingPowerDensity;
        set {
            lightingPowerDensity = value;
            // Clearing the others by assigning null never re-enters this block, because null > 0
            // is false, so the setters cannot recurse.
            if (value > 0) { DesignQuantity = null; AverageIlluminance = null; }
        }
    }

    /// <summary>Quantity override in numerical mode (takes precedence over L override).</summary>
    public int? DesignQuantity {
        get => designQuantity;
        set {
            designQuantity = value;
            // Only a positive quantity clears the other targets; setting zero keeps any
            // illuminance or density already stored.
            if (value > 0) { AverageIlluminance = null; LightingPowerDensity = null; }
        }
    }
    public double? WorkplaneHeight { get; set; }
    public double? Orientation { get; set; }
    public double? Tilt { get; set; }
    public double? Roll { get; set; }

    /// <summary>
    /// Checks if a luminaire is inside the region.
    /// </summary>
    /// <param name="room">The room to check against, if null returns true</param>
    /// <param name="lumPt">The luminaire center point</param>
    /// <param name="lumBox">The luminaire bounding box</param>
    /// <param name="orientationDegrees">The luminaire rotation in degrees (counter-clockwise from positive X)</param>
    /// <returns>True if the luminaire is completely inside the region.</returns>
    public static bool IsLumInsideRegion(
        Region room,
        XYZ lumPt,
        BoundingBox lumBox,
        double orientationDegrees = 0)
    {
        // With no room to test against, every fixture counts as inside.
        if (room == null) return true;

        // Small Z offset moves points off the floor plane slightly.
        XYZ adjustedLumPt = new XYZ(lumPt.X, lumPt.Y, lumPt.Z - 0.1);

        double halfWidth = lumBox.Width / 2;
        double halfLength = lumBox.Length / 2;

        // Rotate a corner by orientationDegrees around Z
        XYZ RotateCorner(double x, double y)
        {
            // The angle is converted to radians for every corner; 90 degrees maps the corner (1,
            // 0) to (0, 1).
            double rad = orientationDegrees * Math.PI / 180.0;
            double cos = Math.Cos(rad);
            double sin = Math.Sin(rad);
            return new XYZ(x * cos - y * sin, x * sin + y * cos, 0);
        }

        // All four rotated corners must lie inside the room, so a fixture that overlaps a wall by
        // any amount is rejected even if its center is inside.
        XYZ frontLeft = RotateCorner(-halfWidth, halfLength);
        XYZ frontRight = RotateCorner(halfWidth, halfLength);
        XYZ backRight = RotateCorner(halfWidth, -halfLength);
        XYZ backLeft = RotateCorner(-halfWidth, -halfLength);

        return room.IsPointInside2D(frontLeft + adjustedLumPt) &&
               room.IsPointInside2D(adjustedLumPt + frontRight) &&
               room.IsPointInside2D(adjustedLumPt + backRight) &&
               room.IsPointInside2D(adjustedLumPt + backLeft);
    }

    public XYZ? GridX { get; set; }
    public XYZ? GridY { get; set; }
    public XYZ? GridIntersection { get; set; }
    public CeilingGridKind CeilingGrid { get; set; }
    public double? OutsideSpacingX { get; set; }
    public double? OutsideSpacingY { get; set; }
    public string? PreviousStrategyType { get; set; }

    // --- Path-based placement ---------------------------------------------

    /// <summary>Ordered polyline vertices for path-based placement. Null or fewer than 2 points → path mode is not active.</summary>
    public XYZ[]? PathPoints { get; set; }

    /// <summary>True when a valid path (≥ 2 points) has been set by the path picker.</summary>
    public bool IsPathBased => PathPoints != null && PathPoints.Length > 1;

    /// <summary>True when Pt1/Pt2/Pt3 are three distinct points.</summary>
    public bool IsRectangleBased => Pt1 != Pt2 && Pt2 != Pt3 && Pt3 != Pt1;

    // --- Arc-based placement ---------------------------------------------

    /// <summary>First endpoint of the arc half-pick, in arrangement Z-plane.</summary>
    public XYZ? ArcStart { get; set; }

    /// <summary>Second endpoint of the arc.</summary>
    public XYZ? ArcEnd { get; set; }

    /// <summary>Tangent point on the sagitta side, defines arc curvature.</summary>
    public XYZ? ArcTangentPt { get; set; }

    // --- Circle-based placement ---------------------------------------------

    /// <summary>Center of the circle picked by Pick XYZ.</summary>
    public XYZ? CircleCenter { get; set; }

    /// <summary>Edge point on the circle, used to derive radius and default start angle.</summary>
    public XYZ? CircleEdgePt { get; set; }

    /// <summary>True when both CircleCenter and CircleEdgePt are set and radius > 0.</summary>
    public bool IsCircleBased => CircleCenter.HasValue && CircleEdgePt.HasValue
                                  && XYZ.Distance(CircleCenter.Value, CircleEdgePt.Value) > 1e-6;

    /// <summary>True when all three ArcStart/ArcEnd/ArcTangentPt are set.</summary>
    public bool IsArcBased => ArcStart.HasValue && ArcEnd.HasValue && ArcTangentPt.HasValue;
    
    /// <summary>
    /// Defaults give a single 1 by 1 placement at 8 units spacing until the user edits them.
    /// </summary>
    public int? QuantityRow { get; set; } = 1;
    public int? QuantityColumn { get; set; } = 1;
    public double? SpacingRow { get; set; } = 8;
    public double? SpacingColumn { get; set; } = 8;
    /// <summary>If false, instances begin at a point and extend along the path/arc/chord; if true, they are centered on the geometry. Default true.</summary>
    public bool CenterAlongPath { get; set; } = true;
    /// <summary>If false, ignore path/arc/chord tangent for orientation and use the fixed Orientation. Default true.</summary>
    public bool OrientToPath { get; set; } = true;
}
