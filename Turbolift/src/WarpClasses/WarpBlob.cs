/*
 * Binary payload with a size and a description. Description is a field, not a property.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpBlob
{
    [ProtoMember(2)]
    public int Size { get; set; }

    [ProtoMember(1)]
    public string Description;

    [ProtoMember(3)]
    public byte[] Blob { get; set; } = [];
}
