using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Applies the project page's filters to Revit views (see <see cref="IFilterApplicationService"/>).
/// </summary>
public sealed class FilterApplicationService : IFilterApplicationService
{
}
