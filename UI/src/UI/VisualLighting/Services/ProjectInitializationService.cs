using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Prepares a project when the project page first opens it (see <see cref="IProjectInitializationService"/>).
/// </summary>
public sealed class ProjectInitializationService : IProjectInitializationService
{
}
