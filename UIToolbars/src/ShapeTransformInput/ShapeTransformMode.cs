/*
 * Lists four shape transform targets with fixed values 0 to 3.
 */
namespace UIToolbars.ShapeTransformInput
{
    public enum ShapeTransformMode
    {
        Photometry = 0,
        Luminaire = 1,
        RevitLuminaire = 2,
        RevitPhotometry = 3,
    }
}
