using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Navigation between the project page's sections (see <see cref="IProjectNavigationService"/>).
/// </summary>
public sealed class ProjectNavigationService : IProjectNavigationService
{
}
