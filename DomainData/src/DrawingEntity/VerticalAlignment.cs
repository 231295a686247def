/*
 * Vertical alignment choices numbered from 1, so the default value 0 is none of them.
 */
namespace DomainData.DrawingEntity
{
    public enum VerticalAlignment
    {
        Top = 1,
        Middle = 2,
        Bottom = 3
    }
}
