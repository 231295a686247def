using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The export page's viewport capture. Nothing the page runs asks it for an image yet, so it has
/// no members (the page's constructor requires one).
/// </summary>
public sealed class ViewportCaptureService : IViewportCaptureService
{
}
