/*
 * Holds the enums used by the geometry, calculation, licensing and display contracts. Every member
 * has an explicit number, so a value turned into an integer and back keeps its meaning only while
 * these numbers stay fixed.
 */
namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Acknowledged is 0, so an AcknowledgmentStatus that was never set reads as acknowledged.
    /// </summary>
    public enum AcknowledgmentStatus
    {
        Acknowledged = 0,
        Busy = 1,
        InvalidRequest = 2,
        Error = 3
    }

    /// <summary>
    /// Unknown is 0, so an unset AuthStatus reads as Unknown rather than as success or failure.
    /// </summary>
    public enum AuthStatus
    {
        Unknown = 0,
        Success = 1,
        Failure = 2,
        InvalidCredentials = 3,
        Unauthorized = 4,
        Error = 5
    }

    public enum CalcStatus
    {
        NOTCALCULATED = 0,
        CALCULATED = 1,
        STALE = 2
    }

    public enum GridBoundaryType
    {
        POLYGON = 0,
        POLYLINE = 1
    }

    public enum GridCalcType
    {
        NORMAL = 0,
        TVILLUMINANCE = 1,
        MAXILLUMINANCE = 2,
        UGR = 3,
        SPHERICAL = 4
    }

    /// <summary>
    /// No member is 0, so an unset HorizontalTextAlignment holds a value outside the named range.
    /// The same holds for VerticalTextAlignment, WarpCategoryCalcOverride, WarpCurveType,
    /// WarpDisplayStyle, WarpFaceType and WarpSpatialElementType.
    /// </summary>
    public enum HorizontalTextAlignment
    {
        LEFT = 1,
        CENTER = 2,
        RIGHT = 3
    }

    /// <summary>
    /// Unknown is 0, so an unset LicenseStatus reads as Unknown rather than any licensed or failed
    /// state.
    /// </summary>
    public enum LicenseStatus
    {
        Unknown = 0,
        Active = 1,
        Trial = 2,
        Expired = 3,
        TrialExpired = 4,
        SeatLimitExceeded = 5,
        Unauthorized = 6,
        ServerError = 7,
        OfflineGrace = 8,
        Failure = 9
    }

    public enum ParameterValueTypes
    {
        StringData = 0,
        DoubleData = 1,
        SingleData = 2,
        IntegerData = 3,
        BoolData = 4,
        WarpColorData = 5,
        WarpTransformData = 6,
        GuidData = 7,
        WarpDistantParameterData = 8,
        WarpXYZData = 9,
        WarpTexturePathsParameterData = 10
    }

    public enum PointValueTypes
    {
        NotSet = 0,
        DirectIlluminance = 1,
        IndirectIlluminance = 2,
        TotalIlluminance = 3
    }

    public enum VerticalTextAlignment
    {
        TOP = 1,
        MIDDLE = 2,
        BOTTOM = 3
    }

    public enum WarpCalcMode
    {
        DIRECT = 0,
        FULL = 1
    }

    public enum WarpCalcType
    {
        INDOOR = 0,
        OUTDOOR = 1
    }

    public enum WarpCategoryCalcOverride
    {
        Exclude = 1,
        Simplify = 2,
        BlockingOnly = 3
    }

    public enum WarpCeilingGridKind
    {
        Open = 0,
        Auto = 1,
        AutoCentered = 2,
        TwoByTwo = 3,
        TwoByFour = 4,
        FourByTwo = 5
    }

    /// <summary>
    /// POLYLINE is 7 here but 1 in GridBoundaryType, so a numeric cast between the two enums
    /// changes the meaning.
    /// </summary>
    public enum WarpCurveType
    {
        LINE = 1,
        ARC = 2,
        ELLIPSE = 3,
        CYLINDRICALHELIX = 4,
        NURBSPLINE = 5,
        HERMITESPLINE = 6,
        POLYLINE = 7
    }

    public enum WarpDebugFlag
    {
        DEBUG = 0,
        RELEASE = 1
    }

    public enum WarpDisplayStyle
    {
        UNDEFINED = 1,
        WIREFRAME = 2,
        HLR = 3,
        SHADING = 4,
        SHADINGWITHEDGES = 5,
        RENDERING = 6,
        REALISTIC = 7,
        FLATCOLORS = 8,
        REALISTICWITHEDGES = 9,
        TEXTURES = 10
    }

    /// <summary>
    /// Numbers rise in the listed order with gaps between them, so sorting by number keeps the
    /// phase order; UNSPECIFIED is 0.
    /// </summary>
    public enum WarpEngineAuditPhase
    {
        UNSPECIFIED = 0,
        PREPROCESSOR = 100,
        MATERIALS = 180,
        CALCULATION = 400,
        RENDERER = 450
    }

    /// <summary>
    /// Numbers grow as severity falls. A test such as severity &lt;= WARNING (3000) keeps
    /// EXCEPTION, CRITICAL and WARNING and drops INFORMATION and DEBUG, while UNSPECIFIED (0) also
    /// passes it.
    /// </summary>
    public enum WarpEngineAuditSeverity
    {
        UNSPECIFIED = 0,
        EXCEPTION = 1000,
        CRITICAL = 2000,
        WARNING = 3000,
        INFORMATION = 4000,
        DEBUG = 5000
    }

    public enum WarpFaceType
    {
        PLANAR = 1,
        CYLINDRICAL = 2,
        CONICAL = 3,
        REVOLVED = 4,
        RULED = 5,
        HERMITE = 6
    }

    public enum WarpFamilyPlacementType
    {
        OneLevelBased = 0,
        OneLevelBasedHosted = 1,
        TwoLevelsBased = 2,
        ViewBased = 3,
        WorkPlaneBased = 4,
        CurveBased = 5,
        CurveBasedDetail = 6,
        CurveDrivenStructural = 7,
        Adaptive = 8,
        Invalid = 9
    }

    public enum WarpIlluminanceUnit
    {
        Fc = 0,
        Lux = 1
    }

    public enum WarpLayoutKind
    {
        RectangularByQuantity = 0,
        RectangularBySpacing = 1
    }

    /// <summary>
    /// Feet is 0 here but WarpUnits.FEET is 1, so a numeric cast is off by one:
    /// (WarpUnits)WarpLengthUnit.Meters gives FEET.
    /// </summary>
    public enum WarpLengthUnit
    {
        Feet = 0,
        Meters = 1
    }

    public enum WarpMeshNormalDistributions
    {
        ATEACHPOINT = 0,
        ONEPERFACE = 1,
        ONEACHFACET = 2
    }

    public enum WarpPositionKind
    {
        Centered = 0,
        Inset = 1,
        OnEdge = 2
    }

    public enum WarpRegionType
    {
        UserRegion = 0,
        RevitSpatialElement = 1
    }

    public enum WarpSpatialElementType
    {
        ROOM = 1,
        AREA = 2,
        SPACE = 3,
        ELECTRICALLOADAREA = 4
    }

    public enum WarpUnits
    {
        OTHER = 0,
        FEET = 1,
        METERS = 2
    }

    public enum WarpViewType
    {
        UNDEFINED = 0,
        FLOORPLAN = 1,
        CEILINGPLAN = 2,
        ELEVATION = 3,
        THREE_D = 4
    }
}
