using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Runs the project page's lighting calculations (see <see cref="IProjectCalculationService"/>).
/// </summary>
public sealed class ProjectCalculationService : IProjectCalculationService
{
}
