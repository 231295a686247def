/*
 * Wraps a single bool so it can travel as a protobuf message.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpBool
{
    [ProtoMember(1)]
    public bool Value { get; set; }
}
