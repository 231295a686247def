using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Turbolift.WarpClasses;

namespace Turbolift.WarpClasses
{
  /// <summary>
  /// The ProtoInclude tags 101-107 identify each concrete curve in the binary stream, so
  /// renumbering or reusing one makes earlier data deserialize as the wrong type; add new curve
  /// types with unused tags.
  /// </summary>
  [ProtoBuf.ProtoContract]
  [ProtoBuf.ProtoInclude(101, typeof(WarpLine))]
  [ProtoBuf.ProtoInclude(102, typeof(WarpArc))]
  [ProtoBuf.ProtoInclude(103, typeof(WarpEllipse))]
  [ProtoBuf.ProtoInclude(104, typeof(WarpCylindricalHelix))]
  [ProtoBuf.ProtoInclude(105, typeof(WarpNurbSpline))]
  [ProtoBuf.ProtoInclude(106, typeof(WarpHermiteSpline))]
  [ProtoBuf.ProtoInclude(107, typeof(WarpPolyLine))]

  public interface IWarpCurve
  {
    /// <summary>
    /// Read-only, so the value comes from the concrete class rather than the stream; it should
    /// agree with the ProtoInclude tag for that class.
    /// </summary>
    WarpCurveType Type { get; }
    WarpXYZ StartPoint { get; set; }
    WarpXYZ EndPoint { get; set; }
    bool IsBound { get; set; }
    WarpLineProperty LineProperty { get; set; }
  }

  [ProtoBuf.ProtoContract]
  public interface IWarpEnginePrimitive
  {
    /// <summary>
    /// Kept so older payloads still bind; new code should key faces by Guid.
    /// </summary>
    [Obsolete("InternalId is deprecated, please use Guid for a persistent face reference.")]
    long? InternalId { get; set; }
    Guid Guid { get; set; }
    long RevitMaterialId { get; set; }
    Guid ActiveMaterialID { get; set; }
  }

  /// <summary>
  /// Face subtype tags 101-106 are scoped to this interface and may repeat the curve tags, but must
  /// stay fixed once data has been written.
  /// </summary>
  [ProtoBuf.ProtoContract]
  [ProtoBuf.ProtoInclude(101, typeof(WarpPlanarFace))]
  [ProtoBuf.ProtoInclude(102, typeof(WarpCylindricalFace))]
  [ProtoBuf.ProtoInclude(103, typeof(WarpConicalFace))]
  [ProtoBuf.ProtoInclude(104, typeof(WarpRevolvedFace))]
  [ProtoBuf.ProtoInclude(105, typeof(WarpRuledFace))]
  [ProtoBuf.ProtoInclude(106, typeof(WarpHermiteFace))]
  public interface IWarpFace : IWarpEnginePrimitive
  {
    /// <summary>
    /// As with curves, this has no setter and is fixed by the concrete face type.
    /// </summary>
    WarpFaceType Type { get; }
    bool IsTwoSided { get; set; }
    double Area { get; set; }
    List<WarpEdgeLoop> Loops { get; set; }
    WarpMesh Mesh { get; set; }
    List<long> ConnectedElementId { get; set; }
    WarpColor Color { get; set; }
    string FaceStableRepresentation { get; set; }
  }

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
    Failure = 9,
    Grandfathered = 10,
    NotGrandfathered = 11,
    InactiveNoMatch = 12,
    NullClient = 13,
    LocalCacheExpired = 14,
    ServiceUnavailable = 15,

    // Other spellings the callers use for the same states (same value, no new number).
    // Only Active/ActiveSubscription, Grandfathered and OfflineGrace/ActiveOffline count as a
    // licence in force (WarpBridge.IsLicenseActive); every other state stays a refusal.
    Licensed = Active,
    ActiveSubscription = Active,
    ActiveOffline = OfflineGrace,
    OfflineCacheValid = OfflineGrace,
    LicenseExpired = Expired,
    SeatsExhausted = SeatLimitExceeded,
    Error = Failure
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
    TotalIlluminance = 3,
    // Values the designer shows, numbered as DomainData's CalcValueType.
    Luminance = 4,
    Combination = 8,
    MAINTAINED = 16,
    NOMINAL = 32,
    ADDITIONAL_DAYLIGHT = 64,

    // Other spellings the callers use for the same values (same value, no new number).
    Illuminance = TotalIlluminance,
  }

  /// <summary>
  /// Starts at 1, so a default of 0 matches no named alignment.
  /// </summary>
  public enum VerticalTextAlignment : int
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
    OUTDOOR = 1,

    // Other spellings the callers use for the same values (same value, no new number).
    Indoor = INDOOR,
    // The designer writes an outdoor scene as HybridOutdoor and reads it back as Roundtrip.
    HybridOutdoor = OUTDOOR,
    Roundtrip = OUTDOOR
  }

  /// <summary>
  /// No member is 0, so a default-initialized value is none of these overrides.
  /// </summary>
  public enum WarpCategoryCalcOverride
  {
    Exclude = 1,
    Simplify = 2,
    BlockingOnly = 3,
    // Settings only the designer names; the engine input writes anything but Simplify and
    // BlockingOnly as Exclude.
    Floor = 4,
    Ceiling = 5,
    IncludeAll = 6,
    IncludeEmitter = 7,
    IncludeReflection_RevitRaytrace = 8,

    // Other spellings the callers use for the same values (same value, no new number).
    None = Exclude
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

  public enum WarpCurveType : int
  {
    LINE = 1,
    ARC = 2,
    ELLIPSE = 3,
    CYLINDRICALHELIX = 4,
    NURBSPLINE = 5,
    HERMITESPLINE = 6,
    POLYLINE = 7,
  }

  public enum WarpDebugFlag
  {
    DEBUG = 0,
    RELEASE = 1
  }

  /// <summary>
  /// UNDEFINED is 1, so 0 is left unnamed here, unlike WarpViewType where UNDEFINED is 0.
  /// </summary>
  public enum WarpDisplayStyle : int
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
    TEXTURES = 10,
    // Display styles only the designer names.
    InArcProduction = 11,
    Painting = 12,
    RealisticPainting = 13,
    LineArt = 14,
    Ray_traced = 15,
    On_line_Isolines = 16,
    On_line_Spectrum = 17,
    On_line_Solid = 18,
    On_line_Skeleton = 19,
    High_Contrast = 20,

    // Other spellings the callers use for the same values (same value, no new number).
    Wireframe = WIREFRAME,
    HiddenLine = HLR,
    Shading = SHADING,
    ShadingWithEdges = SHADINGWITHEDGES,
    Shading_with_Edges = SHADINGWITHEDGES,
    Rendering = RENDERING,
    Realistic = REALISTIC
  }

  /// <summary>
  /// Phases are spaced numerically, so values can be compared to order audit entries by pipeline
  /// stage and new phases can fit between existing ones.
  /// </summary>
  public enum WarpEngineAuditPhase : int
  {
    UNSPECIFIED = 0,
    PREPROCESSOR = 100,
    MATERIALS = 180,
    CALCULATION = 400,
    RENDERER = 450,

    // Other spellings the callers use for the same values (same value, no new number).
    MATERIAL = MATERIALS,
    CALC = CALCULATION
  }

  /// <summary>
  /// Lower values are more severe, so filtering "at least WARNING" means keeping values at or below
  /// 3000, with UNSPECIFIED (0) handled separately.
  /// </summary>
  public enum WarpEngineAuditSeverity : int
  {
    UNSPECIFIED = 0,
    EXCEPTION = 1000,
    CRITICAL = 2000,
    WARNING = 3000,
    INFORMATION = 4000,
    DEBUG = 5000,

    // Other spellings the callers use for the same values (same value, no new number).
    ERROR = EXCEPTION,
    SUGGESTION = INFORMATION,
  }

  public enum WarpFaceType : int
  {
    PLANAR = 1,
    CYLINDRICAL = 2,
    CONICAL = 3,
    REVOLVED = 4,
    RULED = 5,
    HERMITE = 6,
    // Tag the engine reads for a face sent as a triangle mesh (ToEngineBinary writes 7 too).
    MESH = 7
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
    Invalid = 9,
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

  public enum WarpLengthUnit
  {
    Feet = 0,
    Meters = 1
  }

  public enum WarpMeshNormalDistributions : int
  {
    ATEACHPOINT = 0,
    ONEPERFACE = 1,
    ONEACHFACET = 2,

    // Other spellings the callers use for the same values (same value, no new number).
    EachPoint = ATEACHPOINT,
    OnePerFace = ONEPERFACE,
    EachFacet = ONEACHFACET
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
    RevitSpatialElement = 1,
    // The designer writes every region that is not a user region as Unknown.
    Unknown = 2,

    // Other spellings the callers use for the same values (same value, no new number).
    User = UserRegion
  }

  public enum WarpSpatialElementType : int
  {
    ROOM = 1,
    AREA = 2,
    SPACE = 3,
    ELECTRICALLOADAREA = 4,

    // Other spellings the callers use for the same values (same value, no new number).
    Room = ROOM,
  }

  public enum WarpUnits : int
  {
    OTHER = 0,
    FEET = 1,
    METERS = 2
  }

  public enum WarpViewType : int
  {
    UNDEFINED = 0,
    FLOORPLAN = 1,
    CEILINGPLAN = 2,
    ELEVATION = 3,
    THREE_D = 4,

    // Other spellings the callers use for the same values (same value, no new number).
    PLAN = FLOORPLAN,
    REFLECTED_CEILING_PLAN = CEILINGPLAN
  }
}
