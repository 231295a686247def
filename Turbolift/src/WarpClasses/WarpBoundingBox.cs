/*
 * Box given by its min and max corners, with an optional transform that starts null.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpBoundingBox
{
    [ProtoMember(1)]
    public WarpXYZ Min { get; set; } = new WarpXYZ();

    [ProtoMember(2)]
    public WarpXYZ Max { get; set; } = new WarpXYZ();

    [ProtoMember(3)]
    public WarpTransform Transform { get; set; }
}
