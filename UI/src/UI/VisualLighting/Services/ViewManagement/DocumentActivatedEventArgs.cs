/*
 * Adds no data to System.EventArgs, so handlers learn nothing beyond the event firing.
 */
namespace UI.VisualLighting.Services.ViewManagement;

public sealed class DocumentActivatedEventArgs : System.EventArgs
{
}
