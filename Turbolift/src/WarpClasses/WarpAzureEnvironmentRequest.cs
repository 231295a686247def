/*
 * Requests an environment by number. The default of 3 is always serialized.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpAzureEnvironmentRequest
{
    [ProtoMember(1, IsRequired = true)]
    public int Environment { get; set; } = 3;
}
