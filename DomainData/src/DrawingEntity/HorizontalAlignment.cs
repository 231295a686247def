/*
 * Horizontal alignment choices numbered from 1, so the default value 0 is none of them.
 */
namespace DomainData.DrawingEntity
{
    public enum HorizontalAlignment
    {
        Left = 1,
        Center = 2,
        Right = 3
    }
}
