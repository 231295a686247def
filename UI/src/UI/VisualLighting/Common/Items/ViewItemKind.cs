/*
 * Tells a view list whether an item is a source view, a created view or a separator.
 */
namespace UI.VisualLighting.Common.Items
{
    public enum ViewItemKind
    {
        RevitSource = 0,
        CreatedVisualView = 1,
        Separator = 2
    }
}
