using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The dollhouse (cut-away) mode of the working view (see <see cref="IDollhouseViewService"/>).
/// </summary>
public sealed class DollhouseViewService : IDollhouseViewService
{
}
