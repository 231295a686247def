using ProtoBuf;

namespace Turbolift.WarpClasses
{
    /// <summary>
    /// Property class for instance that represent instance of Luminaire Definition.
    /// </summary>
    [ProtoContract]
    public class WarpLuminaireInstance
    {
        /// <summary>
        /// Must be unique in the scene.
        /// </summary>
        [ProtoMember(1)]
        public long ID { get; set; } = -1;
        /// <summary>
        /// ID of Luminaire Definition which represents given instance. Must corespond to existing definition.
        /// </summary>
        [ProtoMember(2)]
        public long LuminaireDefinitionID { get; set; } = -1;
        /// <summary>
        /// Stores a transformation matrix for light sources instance.
        /// </summary>
        [ProtoMember(3)]
        public WarpTransform Transform { get; set; } = new WarpTransform();
        /// <summary>
        /// Lamp Lumen Factor
        /// </summary>
        [ProtoMember(4)]
        public float LLF {  get; set; } = new float();
        /// <summary>
        /// A fresh Guid is generated on construction; deserialization overwrites it when present.
        /// </summary>
        [ProtoMember(5)]
        public Guid Guid { get; set; } = System.Guid.NewGuid();
        /// <summary>
        /// Pairs with LuminaireDefinitionID; both refer to the same definition and nothing here
        /// keeps them in sync.
        /// </summary>
        [ProtoMember(6)]
        public Guid LuminaireDefinitionGuid { get; set; }
        [ProtoMember(7, IsRequired = true)]
        public bool IsVisible { get; set; } = true;
        /// <summary>
        /// Can be used to store custom data in buffer which will be returned when querying this instance.
        /// </summary>
        [ProtoMember(8)]
        public byte[] ExtensibleDataBlob { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Field number 9 is skipped; do not reuse it.
        /// </summary>
        [ProtoMember(10)]
        public WarpFamilyInstanceProperty FamilyInstanceProperty { get; set; } = new WarpFamilyInstanceProperty();
        [ProtoMember(11)]
        public bool ShowTag { get; set; }
    }
}
