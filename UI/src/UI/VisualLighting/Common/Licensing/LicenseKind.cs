/*
 * Sorts licences into none, trial or full; None is 0 and so the default.
 */
namespace UI.VisualLighting.Common.Licensing
{
    public enum LicenseKind
    {
        None = 0,
        Trial = 1,
        Full = 2
    }
}
