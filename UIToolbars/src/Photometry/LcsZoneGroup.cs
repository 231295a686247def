/*
 * Names three zone groups with fixed values 0 to 2.
 */
namespace UIToolbars.Photometry
{
    public enum LcsZoneGroup
    {
        Forward = 0,
        Backward = 1,
        Uplight = 2,
    }
}
