namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Navigation between the project page's sections (injected into the project view model; no member is called yet).
/// </summary>
public interface IProjectNavigationService
{
}
