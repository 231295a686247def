namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Composes the project page's working views (injected into the project view model; no member is called yet).
/// </summary>
public interface IViewComposer
{
}
