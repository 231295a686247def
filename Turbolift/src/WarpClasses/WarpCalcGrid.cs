using ProtoBuf;
using System;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Serialized with protobuf-net, so each member's field number is its identity on disk.
    /// Renumbering a member or reusing a number breaks loading of saved documents. Field numbers 7
    /// and 22 are not used by this class.
    /// </summary>
    [ProtoContract]
    public class WarpCalcGrid
    {
        /// <summary>
        /// Field 1 is a public field, not a property, and has no initializer, so a new grid starts
        /// with Guid.Empty until a caller assigns one.
        /// </summary>
        [ProtoMember(1)] public Guid Guid;

        /// <summary>
        /// Gets or sets the boundary type for the calculation grid.
        /// </summary>
        /// <remarks>This property determines how the boundary of the calculation grid is defined. It is
        /// marked as a ProtoMember with a field number of 2, which is used for serialization purposes.</remarks>
        [ProtoMember(2)] public GridBoundaryType BoundaryType { get; set; }

        /// <summary>
        /// Gets or sets the type of grid calculation to be performed.
        /// </summary>
        /// <remarks>This property determines the method used for grid calculations within the associated
        /// object. Ensure that the assigned value is a valid <see cref="GridCalcType"/> member.</remarks>
        [ProtoMember(3)] public GridCalcType CalcType { get; set; }

        /// <summary>
        /// Gets or sets the vertices that define the shape of the grid calculation area.
        /// </summary>
        [ProtoMember(4)] public WarpXYZ[]? Verts { get; set; } = [];

        /// <summary>
        /// Gets or sets the normal vector representing the direction in which the calculation grid is placed.
        /// </summary>
        [ProtoMember(5)] public WarpXYZ? Normal { get; set; } = new();

        /// <summary>
        /// Gets or sets the collection of calculation points used in the warp calculation.
        /// </summary>
        [ProtoMember(6)] public WarpCalcPoint?[]? CalcPoints { get; set; } = [];

        /// <summary>
        /// Gets or sets the status of the calculation process.
        /// </summary>
        [ProtoMember(8)] public CalcStatus CalcStatus { get; set; }

        /// <summary>
        /// Gets or sets the collection of descriptions providing metadata about the point values associated with this
        /// warp operation.
        /// </summary>
        [ProtoMember(9)] public List<WarpGridPointValueDescription> ValueDescriptions { get; set; } = [];

        /// <summary>
        /// Gets or sets a value indicating whether the calculation grid is visible.
        /// </summary>
        [ProtoMember(10, IsRequired = true)] public bool IsVisible { get; set; } = true;

        /// <summary>
        /// Gets or sets the extensible data blob
        /// associated with the calculation grid.
        /// </summary>
        [ProtoMember(11)] public byte[]? CalcGridExtensibleDataBlob { get; set; } = [];

        /// <summary>
        /// Gets or sets the label associated with the warp calculation grid.
        /// </summary>
        [ProtoMember(12)] public string? Label { get; set; } = "";

        /// <summary>
        /// Gets or sets additional descriptive information or metadata associated with the warp calculation grid.
        /// </summary>
        [ProtoMember(13)] public string? Detail { get; set; } = "";

        /// <summary>
        /// Gets or sets a value indicating whether points are currently displayed.
        /// </summary>
        [ProtoMember(14)] public bool ShowPoints { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether values should be displayed as text.
        /// </summary>
        [ProtoMember(15)] public bool ShowValues { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the heat map visualization is enabled and visible in the UI.
        /// </summary>
        [ProtoMember(16)] public bool ShowHeatMap { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the calculation summary text is displayed within the heatmap.
        /// </summary>
        [ProtoMember(17)] public bool ShowSummary { get; set; }

        /// <summary>
        /// Gets or sets the base color used for the grid points and other elements of the calculation grid.
        /// </summary>
        [ProtoMember(18)] public WarpColor? Color { get; set; } = new();

        /// <summary>
        /// Gets or sets the number of decimal places to use when displaying numerical values as text.
        /// </summary>
        [ProtoMember(19)] public int DisplayPrecision { get; set; } = 1;

        /// <summary>
        /// Gets or sets the size of the text used when displaying values.
        /// </summary>
        [ProtoMember(20)] public double TextSize { get; set; } = 0.5;

        /// <summary>
        /// Gets or sets the type of point values displayed or processed by this instance.
        /// </summary>
        /// <remarks>Allowed values include total or direct illuminance.</remarks>
        [ProtoMember(21)] public PointValueTypes DisplayedValues { get; set; }

        /// <summary>
        /// Gets or sets the spacing between columns, in feet.
        /// </summary>
        [ProtoMember(23)] public double ColumnSpacing { get; set; } = 1d;

        /// <summary>
        /// Gets or sets the spacing between rows, in feet.
        /// </summary>
        [ProtoMember(24)] public double RowSpacing { get; set; } = 1d;

        /// <summary>
        /// Gets or sets the orientation of the grid in degrees.
        /// </summary>
        [ProtoMember(25)] public double GridOrientationDegrees { get; set; } = 0d;

        /// <summary>
        /// Gets or sets the coordinates of the center point of the supplied grid.
        /// </summary>
        [ProtoMember(26)] public WarpXY GridCenter { get; set; } = new();

        /// <summary>
        /// Gets or sets the offset used for placing the calculation summary overlay.
        /// </summary>
        [ProtoMember(27)] public WarpXY SummaryOffset { get; set; } = new();

        /// <summary>
        /// Gets or sets the parent region identifier for this calculation grid.
        /// </summary>
        /// <remarks> This property determines the containment hierarchy of the calculation grid within a the model.</remarks>
        [ProtoMember(28)] public Guid ParentRegionId { get; set; }

        /// <summary>
        /// Gets or sets the base point for the warp operation, defining the starting location in 3D space.
        /// </summary>
        [ProtoMember(29)] public WarpXYZ? Basepoint { get; set; } = new();

        /// <summary>
        /// Gets or sets the collection of masking boundaries used to define areas for masking.
        /// </summary>
        [ProtoMember(30)] public List<WarpMaskingBoundary>? MaskingBoundaries { get; set; } = new();

        /// <summary>
        /// Gets or sets the criteria used for filtering or processing warp operations.
        /// </summary>
        [ProtoMember(31)] public WarpCriteria? Criteria { get; set; } = new();

        /// <summary>
        /// Gets or sets the vertices of the object in the XY plane.
        /// </summary>
        [ProtoMember(32)] public WarpXY[]? VertsXY { get; set; } = [];

        /// <summary>
        /// Gets or sets the warp transformation that defines the orientation.
        /// </summary>
        [ProtoMember(33)] public WarpTransform? Orientation { get; set; } = new();

        /// <summary>
        /// Gets or sets the family instance property.
        /// </summary>
        [ProtoMember(34)] public WarpFamilyInstanceProperty? FamilyInstanceProperty { get; set; }

        /// <summary>
        /// Gets or sets a dictionary mapping unique identifiers to calculation statuses for each scene. This is primarily
        /// used during the calculation process to track the status of individual scenes.
        /// </summary>
        [ProtoMember(35)] public Dictionary<Guid, CalcStatus> CalcStatusSceneMap { get; set; } = new();

    }
}
