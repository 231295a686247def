using ProtoBuf;

namespace Turbolift.WarpClasses
{
  /// <summary>
  /// View state for exchange. Hidden categories and visible elements are listed separately; see
  /// HiddenCategoryIds.
  /// </summary>
  [ProtoContract]
  public class WarpView
  {
    [ProtoMember(1)] public long Id { get; set; }
    [ProtoMember(2)] public string Name { get; set; } = "";
    [ProtoMember(3)] public WarpDisplayStyle DisplayStyle { get; set; } = WarpDisplayStyle.UNDEFINED;
    [ProtoMember(4)] public WarpXYZ CameraPosition { get; set; } = new();
    [ProtoMember(5)] public WarpXYZ CameraDirection { get; set; } = new();
    [ProtoMember(6)] public WarpXYZ UpDirection { get; set; } = new();
    [ProtoMember(7)] public WarpXYZ RightDirection { get; set; } = new();
    [ProtoMember(8)] public bool IsPerspective { get; set; }
    /// <summary>
    /// Defaults to 1 so that an unset scale is never 0.
    /// </summary>
    [ProtoMember(9)] public int Scale { get; set; } = 1;
    [ProtoMember(10)] public bool SectionBoxActive { get; set; }
    [ProtoMember(11)] public WarpBoundingBox SectionBox { get; set; } = new();
    [ProtoMember(12)] public bool CropBoxActive { get; set; }
    [ProtoMember(13)] public WarpBoundingBox CropBox { get; set; } = new();
    [ProtoMember(14)] public bool FarClipActive { get; set; }
    [ProtoMember(15)] public double FarClipOffset { get; set; }
    /// <summary>
    /// Categories visible in the view will be not be included in this list; only hidden Ids will be included. This list is only for categories, not elements within those categories, which are included in the VisibleElementIds member.
    /// </summary>
    [ProtoMember(16)] public List<long> HiddenCategoryIds { get; set; } = new List<long>();
    /// <summary>
    /// Lists elements individually, separate from the category filter above.
    /// </summary>
    [ProtoMember(17)] public List<long> VisibleElementIds { get; set; } = new List<long>();
    [ProtoMember(18)] public string GroupName { get; set; } = "";
    [ProtoMember(19)] public List<WarpViewDependentElement> ViewElements { get; set; } = new();
    [ProtoMember(20)] public WarpViewType ViewType { get; set; }
  }
}
