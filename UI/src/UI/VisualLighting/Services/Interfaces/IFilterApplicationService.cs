namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Applies the project page's filters to Revit views (injected into the project view model; no member is called yet).
/// </summary>
public interface IFilterApplicationService
{
}
