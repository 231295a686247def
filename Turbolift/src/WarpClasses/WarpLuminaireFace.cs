using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Represents a face with filled planar quad defined by four vertices.
    /// </summary>
    [ProtoContract]
    public class WarpLuminaireFace : WarpPolygon
    {
        /// <summary>
        /// Starts empty without passing through the setter, so an unset face holds zero vertices.
        /// </summary>
        private WarpXYZ[] _verts = Array.Empty<WarpXYZ>();
        [ProtoMember(1)]
        public WarpXYZ[] Verts
        {
            get => _verts;
            set
            {
                // Any count other than four throws, including during deserialization, so a
                // malformed payload fails the whole read. A null value throws
                // NullReferenceException here.
                if (value.Length != 4)
                    throw new ArgumentException("Warp Luminaire Faces must have 4 vertices.");

                _verts = value;
            }
        }

        [ProtoMember(2)]
        public bool IsActive { get; set; }
    }
}
