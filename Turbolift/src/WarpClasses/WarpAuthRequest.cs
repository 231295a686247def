/*
 * Argument for the sign-out and change-user calls. Interactive is written even when false.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpAuthRequest
{
    [ProtoMember(1, IsRequired = true)]
    public bool Interactive { get; set; } = true;
}
