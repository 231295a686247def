/*
 * Defines the surface kinds: ceiling, wall, floor or other. It also records whether a
 * classification came from a category or a normal.
 */
namespace DomainLogic.Services
{
    // ---------------------------------------------------------------------------
    // Surface classification
    // ---------------------------------------------------------------------------
    public enum SurfaceType { Ceiling, Wall, Floor, Other }

    public enum ClassificationSource { Category, Normal }

}
