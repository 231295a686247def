/*
 * Reports whether an environment request succeeded, with the environment's number and name and a
 * message.
 */
using ProtoBuf;

namespace Turbolift.WarpClasses;

[ProtoContract]
public class WarpAzureEnvironmentResult
{
    [ProtoMember(1)]
    public bool IsSuccess { get; set; }

    [ProtoMember(2)]
    public int Environment { get; set; }

    [ProtoMember(3)]
    public string EnvironmentName { get; set; }

    [ProtoMember(4)]
    public string Message { get; set; }
}
