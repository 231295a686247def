namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The project page's filter service (injected into the project view model; the page's own filter state lives in the view model, so no member is called yet).
/// </summary>
public interface IFilterService
{
}
