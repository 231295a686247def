/*
 * Enums shared with another program through Protocol Buffers via protobuf-net, each tying a C#
 * member to a fixed integer and an upper-case schema name. Only the integers go into binary
 * messages, so changing a number changes what both sides read. Zero is the unspecified member in
 * every enum, and a field that is never set holds zero.
 */
using ProtoBuf;

namespace SydeRa.Interop
{
    /// <summary>
    /// Type of an edge geometry definition.
    /// </summary>
    [ProtoContract()]
    public enum EdgeType
    {

        /// <summary>
        /// The Name strings give the schema's spelling of each member; renaming the C# member
        /// changes neither the wire number nor this name.
        /// </summary>
        [ProtoEnum(Name = @"EDGE_TYPE_UNSPECIFIED")]
        EdgeTypeUnspecified = 0,

        [ProtoEnum(Name = @"EDGE_TYPE_LINE")]
        EdgeTypeLine = 1,

        [ProtoEnum(Name = @"EDGE_TYPE_ARC")]
        EdgeTypeArc = 2,

        /// <summary>
        /// Any value read from a message that is not one of these numbers still casts into the
        /// enum, so a switch over it needs a default branch.
        /// </summary>
        [ProtoEnum(Name = @"EDGE_TYPE_ELLIPSE")]
        EdgeTypeEllipse = 3,
    }

    /// <summary>
    /// Type of a face geometry definition.
    /// </summary>
    [ProtoContract()]
    public enum FaceType
    {

        [ProtoEnum(Name = @"FACE_TYPE_UNSPECIFIED")]
        FaceTypeUnspecified = 0,

        [ProtoEnum(Name = @"FACE_TYPE_PLANAR")]
        FaceTypePlanar = 1,

        [ProtoEnum(Name = @"FACE_TYPE_CYLINDRICAL")]
        FaceTypeCylindrical = 2,

        /// <summary>
        /// Mesh is 7, not 3, and the gap from 3 to 6 must stay as is, because the number, not the
        /// position, is what is sent.
        /// </summary>
        [ProtoEnum(Name = @"FACE_TYPE_MESH")]
        FaceTypeMesh = 7,
    }

    /// <summary>
    /// Spatial element type definition.
    /// </summary>
    [ProtoContract()]
    public enum SpatialElementType
    {

        [ProtoEnum(Name = @"SPATIALELEMENT_TYPE_UNSPECIFIED")]
        SpatialelementTypeUnspecified = 0,

        [ProtoEnum(Name = @"SPATIALELEMENT_TYPE_ROOM")]
        SpatialelementTypeRoom = 1,

        [ProtoEnum(Name = @"SPATIALELEMENT_TYPE_AREA")]
        SpatialelementTypeArea = 2,

        [ProtoEnum(Name = @"SPATIALELEMENT_TYPE_SPACE")]
        SpatialelementTypeSpace = 3,

        [ProtoEnum(Name = @"SPATIALELEMENT_TYPE_ELA")]
        SpatialelementTypeEla = 4,
    }

    /// <summary>
    /// Spatial face type definition.
    /// </summary>
    [ProtoContract()]
    public enum SpatialFaceType
    {

        [ProtoEnum(Name = @"SPATIALFACE_TYPE_UNSPECIFIED")]
        SpatialfaceTypeUnspecified = 0,

        [ProtoEnum(Name = @"SPATIALFACE_TYPE_PLANAR")]
        SpatialfaceTypePlanar = 1,

        /// <summary>
        /// Uses 7 like FaceTypeMesh, so the two mesh members share one number across both enums.
        /// </summary>
        [ProtoEnum(Name = @"SPATIALFACE_TYPE_MESH")]
        SpatialfaceTypeMesh = 7,
    }

    /// <summary>
    /// Transmittance type definition.
    /// </summary>
    [ProtoContract()]
    public enum TransmittanceType
    {

        [ProtoEnum(Name = @"TRANSMITTANCE_TYPE_UNSPECIFIED")]
        TransmittanceTypeUnspecified = 0,

        [ProtoEnum(Name = @"TRANSMITTANCE_TYPE_DIFFUSE")]
        TransmittanceTypeDiffuse = 1,

        [ProtoEnum(Name = @"TRANSMITTANCE_TYPE_IMAGEPRESERVING")]
        TransmittanceTypeImagepreserving = 2,
    }

    /// <summary>
    /// Units of the measurements used in this model.
    /// </summary>
    [ProtoContract()]
    public enum UnitsOfLength
    {

        [ProtoEnum(Name = @"UNITS_LENGTH_UNSPECIFIED")]
        UnitsLengthUnspecified = 0,

        [ProtoEnum(Name = @"UNITS_LENGTH_FOOT")]
        UnitsLengthFoot = 1,

        [ProtoEnum(Name = @"UNITS_LENGTH_METER")]
        UnitsLengthMeter = 2,
    }

    /// <summary>
    /// Numbered so that C is 1 and A is 3, which runs opposite to the letter order.
    /// </summary>
    [ProtoContract()]
    public enum PhotometryType
    {

        [ProtoEnum(Name = @"PHOTOMETRY_TYPE_UNSPECIFIED")]
        PhotometryTypeUnspecified = 0,

        [ProtoEnum(Name = @"PHOTOMETRY_TYPE_C")]
        PhotometryTypeC = 1,

        [ProtoEnum(Name = @"PHOTOMETRY_TYPE_B")]
        PhotometryTypeB = 2,

        [ProtoEnum(Name = @"PHOTOMETRY_TYPE_A")]
        PhotometryTypeA = 3,
    }

}
