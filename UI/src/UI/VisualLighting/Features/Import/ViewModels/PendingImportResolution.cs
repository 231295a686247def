/*
 * Says whether a pending import is applied or discarded.
 */
namespace UI.VisualLighting.Features.Import.ViewModels
{
    public enum PendingImportResolution
    {
        Apply = 0,
        Discard = 1
    }
}
