/*
 * Carries Revit's reply to a GetRevitViewData call: the requested view id and that view's
 * view-dependent elements, serialized by protobuf-net under tags 1 and 2.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace Turbolift.WarpClasses;

/// <summary>
/// Response from Revit containing view-dependent elements for a View.
/// </summary>
[ProtoContract]
public class RevitViewDataResponse
{
    [ProtoMember(1)]
    public long ViewId { get; set; }

    [ProtoMember(2)]
    public List<WarpViewDependentElement> ViewElements { get; set; } = new();

    public RevitViewDataResponse()
    {
    }

    public RevitViewDataResponse(long viewId, List<WarpViewDependentElement> viewElements)
    {
        ViewId = viewId;
        // Passing null here replaces the empty default list.
        ViewElements = viewElements;
    }
}
