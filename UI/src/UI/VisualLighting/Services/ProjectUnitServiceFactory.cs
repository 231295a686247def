using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Makes the unit services of a project (see <see cref="IProjectUnitServiceFactory"/>).
/// </summary>
public sealed class ProjectUnitServiceFactory : IProjectUnitServiceFactory
{
}
