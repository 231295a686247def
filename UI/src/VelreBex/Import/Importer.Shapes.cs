/*
 * Declares two enums nested in the static partial Importer class, naming luminaire body shapes and
 * photometric emitter shapes.
 */
namespace VelreBex.Import
{
    public static partial class Importer
    {
        public enum LuminaireShape
        {
            RectangularBox,
            CylinderLength,
            CylinderWidth,
            CylinderHeight,
            Spherical,
            Other,
            RevitGeometry
        }
        public enum PhotomShape
        {
            Rectangle,
            Circle,
            Point
        }
    }
}
