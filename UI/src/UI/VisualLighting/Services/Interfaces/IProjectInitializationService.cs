namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Prepares a project when the project page first opens it (injected into the project view model; no member is called yet).
/// </summary>
public interface IProjectInitializationService
{
}
