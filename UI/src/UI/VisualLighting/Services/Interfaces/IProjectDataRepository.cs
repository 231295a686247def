namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The project page's stored project data (injected into the project view model; no member is called yet).
/// </summary>
public interface IProjectDataRepository
{
}
