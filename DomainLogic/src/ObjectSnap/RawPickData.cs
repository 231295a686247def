/*
 * Holds one screen-to-world pick: the projected point, the pick ray's origin and direction, the
 * picked entity ids and the camera extents. The seven-argument constructor also stores the camera
 * state and screen coordinate, and any field a constructor does not set keeps its default.
 */
using DomainData.Display;
using DomainData.DrawingEntity;

namespace DomainLogic.ObjectSnap
{
    /// <summary>
    /// Raw projected pick from screen to world. Just a point, nothing more.
    /// </summary>
    public class RawPickData
    {
        public RawPickData() { }

        /// <summary>
        /// Starts as an empty list so it can be enumerated without a null check; the longer
        /// constructors replace it with the caller's list.
        /// </summary>
        public List<Guid> PickIds { get; set; } = new List<Guid>();
        public DisplayState Camera { get; set; } = new DisplayState();

        public RawPickData(XYZ point)
        {
            Point = point;
        }

        /// <summary>
        /// ScreenCoord keeps its default here, and Camera stays the fresh DisplayState.
        /// </summary>
        public RawPickData(XYZ point, XYZ pickOrigin, XYZ pickDirection, List<Guid> pickIds, double cameraExtents)
        {
            Point = point;
            PickOrigin = pickOrigin;
            PickDirection = pickDirection;
            PickIds = pickIds;
            CameraExtents = cameraExtents;
        }

        public RawPickData(XYZ point, XYZ pickOrigin, XYZ pickDirection, List<Guid> pickIds, double cameraExtents, DisplayState camera, XY screenCoord)
        {
            Point = point;
            PickOrigin = pickOrigin;
            PickDirection = pickDirection;
            PickIds = pickIds;
            CameraExtents = cameraExtents;
            ScreenCoord = screenCoord;
            Camera = camera;
        }

        public XYZ Point { get; set; }

        public XY ScreenCoord { get; set; }
        public XYZ PickOrigin { get; set; }
        public XYZ PickDirection { get; set; }
        public double CameraExtents { get; set; }
    }
}
