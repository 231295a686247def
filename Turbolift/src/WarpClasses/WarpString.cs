/*
 * Wraps one string as a protobuf message. It starts empty, not null.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpString
{
    [ProtoMember(1)]
    public string Value { get; set; } = string.Empty;
}
