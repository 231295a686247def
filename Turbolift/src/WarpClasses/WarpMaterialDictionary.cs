/*
 * Keeps materials keyed by VisualId and turns the whole dictionary into protobuf bytes and back
 * with protobuf-net; WarpMaterialParameter pairs one parameter with its connected ones.
 */
using ProtoBuf;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Turbolift.WarpClasses
{
    [ProtoContract]
    public class WarpMaterialDictionary
    {
        [ProtoMember(1)]
        public Dictionary<Guid, WarpMaterial> Materials { get; set; } = new Dictionary<Guid, WarpMaterial>();

        public WarpMaterialDictionary(List<WarpMaterial> materialList)
        {
             // ToDictionary throws on two materials with the same VisualId and on a null list.
             Materials = materialList.ToDictionary(m => m.VisualId, m => m);
        }
        /// <summary>
        /// protobuf-net uses this constructor to create the object before filling Materials.
        /// </summary>
        public WarpMaterialDictionary()
        {
        }

        public byte[] Serialize()
        {
            using MemoryStream memoryStream = new();
            ProtoBuf.Serializer.Serialize(memoryStream, this);
            return(memoryStream.ToArray());
        }

        /// <summary>
        /// Reads the byte format that Serialize writes.
        /// </summary>
        public static WarpMaterialDictionary Deserialize(byte[] streambuffer)
        {
            using MemoryStream memoryStream = new(streambuffer);
            return ProtoBuf.Serializer.Deserialize<WarpMaterialDictionary>(memoryStream);
        }
    }
    [ProtoContract]
    public class WarpMaterialParameter
    {
        [ProtoMember(1)]
        public WarpParameterData Property;
        [ProtoMember(2)]
        public List<WarpParameterData> ConnectedProperties;
    }
}
