using DomainData.DrawingEntity;
using DomainLogic.ObjectSnap;
using Prism.Events;

namespace UICore.Events
{
    public class CoordinatesEvent : PubSubEvent<CursorCoordinates> { }

    /// <summary>The cursor's model point, with the snap that produced it when there was one.</summary>
    public class CursorCoordinates
    {
        public CursorCoordinates(XYZ mousePoint, PickPointData snapData)
        {
            MousePoint = mousePoint;
            SnapData = snapData;
        }

        public XYZ MousePoint { get; }
        public PickPointData SnapData { get; }
    }
}
