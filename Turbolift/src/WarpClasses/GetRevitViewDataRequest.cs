using ProtoBuf;

namespace Turbolift.WarpClasses;

/// <summary>
/// Request to get all view-dependent elements from a Revit View.
/// </summary>
[ProtoContract]
public class GetRevitViewDataRequest
{
    [ProtoMember(1)]
    public long ViewId { get; set; }

    /// <summary>
    /// Parameterless constructor for the serializer.
    /// </summary>
    public GetRevitViewDataRequest()
    {
    }

    /// <summary>
    /// Builds a request for the given view id.
    /// </summary>
    public GetRevitViewDataRequest(long viewId)
    {
        ViewId = viewId;
    }
}
