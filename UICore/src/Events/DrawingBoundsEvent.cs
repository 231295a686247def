using DomainData.DrawingEntity;
using Prism.Events;

namespace UICore.Events
{
    /// <summary>The extents of the drawing.</summary>
    public class DrawingBoundsEvent : PubSubEvent<BoundingBox> { }
}
