using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The project page's stored project data (see <see cref="IProjectDataRepository"/>).
/// </summary>
public sealed class ProjectDataRepository : IProjectDataRepository
{
}
