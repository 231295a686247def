using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The project page's filter service (see <see cref="IFilterService"/>).
/// </summary>
public sealed class FilterService : IFilterService
{
}
