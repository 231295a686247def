using ProtoBuf;
using System.Collections.Generic;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Defines a lumnaire component for a Turbolift Luminaire Definition
    /// </summary>
    [ProtoContract]
    public class WarpLuminaireComponent
    {
        /// <summary>
        /// Kept with its field number so older payloads still deserialize; new data belongs in
        /// Geometries.
        /// </summary>
        [Obsolete("Use Geometries instead.")]
        [ProtoMember(1)]
        public IWarpFace[] Faces { get; set; } = Array.Empty<IWarpFace>();
        [ProtoMember(2)]
        public WarpTransform Transform { get; set; } = new WarpTransform();
        [ProtoMember(3)]
        public List<WarpParameterData> LuminaireParameters { get; set; } = new List<WarpParameterData>();
        /// <summary>
        /// Gets or sets the Guid of the parent photometric data file associated with this component, if it has one.
        /// </summary>
        /// <remarks>This property stores the Guid reference to photometric data that describes the light
        /// distribution of a lighting device. It will be null if the component is not linked to any photometric
        /// instance.</remarks>
        [ProtoMember(5)]
        public Guid? ParentPhotometricDataGuid { get; set; } = null;

        [ProtoMember(4)]
        public WarpGeometries Geometries { get; set; } = new WarpGeometries();
    }
}
