using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.Application;

/// <summary>The heat-map overlay of the Project page: the session it draws for, the page, and the render coordinator.</summary>
public sealed class HeatMapOverlayController
{
    public HeatMapOverlayController(IDocumentSessionService session, object page, IAnalysisRenderCoordinator renderCoordinator)
    {
        Session = session;
        Page = page;
        RenderCoordinator = renderCoordinator;
    }

    public IDocumentSessionService Session { get; }

    public object Page { get; }

    public IAnalysisRenderCoordinator RenderCoordinator { get; }
}
