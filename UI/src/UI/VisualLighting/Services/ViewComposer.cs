using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Composes the project page's working views (see <see cref="IViewComposer"/>).
/// </summary>
public sealed class ViewComposer : IViewComposer
{
}
