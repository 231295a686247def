/*
 * Groups project-level and user-app settings as protobuf contracts; either group may be null, in
 * which case it is left out when serialized.
 */
using ProtoBuf;


namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpSettings
    {
        [ProtoMember(1)]
        public WarpProjectSettings? ProjectSettings { get; set; } = null;
        [ProtoMember(2)]
        public WarpUserAppSettings? UserAppSettings { get; set; } = null;
    }

    [ProtoContract]
    public class WarpProjectSettings
    {
        [ProtoMember(1)]
        public WarpLengthUnit LengthUnit { get; set; }
        [ProtoMember(2)]
        public WarpIlluminanceUnit IlluminanceUnit { get; set; }
        /// <summary>
        /// IsRequired makes protobuf-net write the value even when false; otherwise false, matching
        /// the implicit default, would be skipped and the true initializer would come back on
        /// reading.
        /// </summary>
        [ProtoMember(3, IsRequired = true)]
        public bool GridShowPoints { get; set; } =true;
        [ProtoMember(4, IsRequired = true)]
        public bool GridShowValues { get; set; } = true;
        [ProtoMember(5)]
        public bool GridShowHeatmap { get; set; }
        [ProtoMember(6)]
        public bool GridShowSummary { get; set; }
        [ProtoMember(7)]
        public int GridDecimalPlaces { get; set; }
       [ProtoMember(8)]
        public float DefaultLLF { get; set; } = 1f;
        [ProtoMember(9)]
        public bool LuminaireShowWebs { get; set; }
        [ProtoMember(10)]
        public bool LuminaireLabels { get; set; }
    }
    [ProtoContract]
    public class WarpUserAppSettings
    {
        /// <summary>
        /// Required for the same reason as the grid flags: a false value must survive a round trip.
        /// </summary>
        [ProtoMember(1, IsRequired = true)]
        public bool ThemeIsDark { get; set; } = true;
    }
}
