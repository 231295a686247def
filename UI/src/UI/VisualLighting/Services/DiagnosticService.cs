using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// The add-in's diagnostics (see <see cref="IDiagnosticService"/>).
/// </summary>
public sealed class DiagnosticService : IDiagnosticService
{
}
