namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Orders the drawing of calculation results in the view (injected into the project view model and its heat-map overlay; no member is called yet).
/// </summary>
public interface IAnalysisRenderCoordinator
{
}
