/*
 * Holds one named parameter whose value can be one of eleven kinds, stored as a tagged union: each
 * kind has its own nullable field, and Type records which one is live. Value is the single entry
 * point; its setter picks the field from the runtime type it receives and sets Type, and its
 * getter reads back the field that Type names. Value itself is not serialized, so only Type and
 * the typed fields travel on the wire.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Provides a comprehensive representation of a parameter, encapsulating its name, description, and value in a type-safe manner.
    /// This class supports a variety of value types including strings, numbers, colors, transforms, and more complex data structures.
    /// </summary>
    [ProtoContract]
    public class WarpParameterData
    {
        [ProtoMember(1)]
        public string Name { get; set; } = string.Empty;
        [ProtoMember(2)]
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// In the shown code only the Value setter assigns this, and protobuf-net restores it when
        /// reading; a wrong Type makes Value return the wrong field or null.
        /// </summary>
        [ProtoMember(3)]
        public ParameterValueTypes Type { get; private set; } // Include this field for binary serialization

        /// <summary>
        /// Has no ProtoMember, so deserialization never runs this setter; Value works after reading
        /// only because Type and the matching field were both stored.
        /// </summary>
        public object Value
        {
            get
            {
                // Returns the field named by Type, boxed, or null for a Type matching no case. For
                // example, after Value = 2.5, Type is DoubleData and this returns 2.5 from
                // DoubleValue.
                return Type switch
                {
                    ParameterValueTypes.StringData => this.StringValue,
                    ParameterValueTypes.DoubleData => this.DoubleValue,
                    ParameterValueTypes.SingleData => this.SingleValue,
                    ParameterValueTypes.IntegerData => this.IntegerValue,
                    ParameterValueTypes.BoolData => this.BooleanValue,
                    ParameterValueTypes.WarpColorData => this.ColorValue,
                    ParameterValueTypes.WarpTransformData => this.TransformValue,
                    ParameterValueTypes.GuidData => this.GuidValue,
                    ParameterValueTypes.WarpDistantParameterData => this.DistantValue,
                    ParameterValueTypes.WarpXYZData => this.XYZValue,
                    ParameterValueTypes.WarpTexturePathsParameterData => this.TexturePathsValue,
                    _ => null,
                };
            }
            set
            {
                switch (value)
                {
                    // Assigning null is ignored: Type and every typed field keep what they had.
                    case null:
                        break;
                    // Other typed fields are not cleared on a switch: after Value = "a" then Value
                    // = 3, StringValue still holds "a", Type is IntegerData, Value returns 3, and
                    // both fields are serialized.
                    case string strVal:
                        this.StringValue = strVal;
                        this.Type = ParameterValueTypes.StringData;
                        break;
                    // Matching uses the exact runtime type with no numeric conversion: 5.0 lands
                    // here as DoubleData, 5f under float as SingleData, and 5 under int as
                    // IntegerData.
                    case double doubleVal:
                        this.DoubleValue = doubleVal;
                        this.Type = ParameterValueTypes.DoubleData;
                        break;
                    case float singleVal:
                        this.SingleValue = singleVal;
                        this.Type = ParameterValueTypes.SingleData;
                        break;
                    case int intVal:
                        this.IntegerValue = intVal;
                        this.Type = ParameterValueTypes.IntegerData;
                        break;
                    case bool boolVal:
                        this.BooleanValue = boolVal;
                        this.Type = ParameterValueTypes.BoolData;
                        break;
                    case WarpColor colorVal:
                        this.ColorValue = colorVal;
                        this.Type = ParameterValueTypes.WarpColorData;
                        break;
                    case WarpTransform transformVal:
                        this.TransformValue = transformVal;
                        this.Type = ParameterValueTypes.WarpTransformData;
                        break;
                    case Guid guidVal:
                        this.GuidValue = guidVal;
                        this.Type = ParameterValueTypes.GuidData;
                        break;
                    case WarpDistantParameter distVal:
                        this.DistantValue = distVal;
                        this.Type = ParameterValueTypes.WarpDistantParameterData;
                        break;
                    case WarpXYZ xyzVal:
                        this.XYZValue = xyzVal;
                        this.Type = ParameterValueTypes.WarpXYZData;
                        break;
                    case WarpTexturePathsParameter paramVal:
                        this.TexturePathsValue = paramVal;
                        this.Type = ParameterValueTypes.WarpTexturePathsParameterData;
                        break;
                    default:
                        // Any other type throws, including nearby numeric ones such as long, short
                        // or decimal, and the object is left as it was.
                        throw new ArgumentException("Unsupported value type");
                }
            }
        }

        [ProtoMember(4)]
        public string? StringValue { get; set; }
        /// <summary>
        /// SingleValue uses tag 6 and DoubleValue tag 5, so wire tags, not declaration order,
        /// decide the layout; they must stay fixed for stored data to read back.
        /// </summary>
        [ProtoMember(6)]
        public Single? SingleValue { get; set; }
        [ProtoMember(5)]
        public double? DoubleValue { get; set; }
        [ProtoMember(7)]
        public int? IntegerValue { get; set; }
        [ProtoMember(8)]
        public bool? BooleanValue { get; set; }
        [ProtoMember(9)]
        public WarpColor? ColorValue { get; set; }
        [ProtoMember(10)]
        public WarpTransform? TransformValue { get; set; }
        [ProtoMember(11)]
        public Guid? GuidValue { get; set; }
        [ProtoMember(12)]
        public WarpDistantParameter? DistantValue { get; set; }
        [ProtoMember(13)]
        public WarpXYZ? XYZValue { get; set; }
        [ProtoMember(14)]
        public WarpTexturePathsParameter? TexturePathsValue { get; set; }

    }

    /// <summary>
    /// Represents a parameter with a numeric value and corresponding units of measurement.
    /// </summary>
    [ProtoContract]
    public class WarpDistantParameter
    {
        /// <summary>
        /// Represents a numeric value associated with a parameter in a distant context.
        /// </summary>
        [ProtoMember(1)]
        public double Value { get; set; }
        /// <summary>
        /// Specifies the units of measurement for a parameter.
        /// </summary>
        [ProtoMember(2)]
        public string Units { get; set; } = string.Empty;
    }

    /// <summary>
    /// Holds three texture paths by resolution, each an empty string rather than null by default.
    /// </summary>
    [ProtoContract]
    public class WarpTexturePathsParameter
    {
        [ProtoMember(1)]
        public string LowResPath { get; set; } = string.Empty;
        [ProtoMember(2)]
        public string MediumResPath { get; set; } = string.Empty;
        [ProtoMember(3)]
        public string HighResPath { get; set; } = string.Empty;
    }
}
