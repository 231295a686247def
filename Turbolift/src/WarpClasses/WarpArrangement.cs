/*
 * Protobuf message for a named arrangement: its layout name, member instance ids, perimeter points
 * and settings. The collections and strings start empty, not null.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpArrangement
{
    [ProtoMember(1)]
    public string LayoutName { get; set; } = string.Empty;

    [ProtoMember(2)]
    public List<Guid> Instances { get; set; } = [];

    [ProtoMember(3)]
    public List<WarpXYZ> Perimeter { get; set; } = [];

    [ProtoMember(4)]
    public WarpArrangementSettings Settings { get; set; } = new();

    [ProtoMember(5)]
    public string Name { get; set; } = string.Empty;
}
