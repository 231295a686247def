using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Orders the drawing of calculation results in the view (see <see cref="IAnalysisRenderCoordinator"/>).
/// </summary>
public sealed class AnalysisRenderCoordinator : IAnalysisRenderCoordinator
{
}
