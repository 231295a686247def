namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Runs the project page's lighting calculations (injected into the project view model; no member is called yet).
/// </summary>
public interface IProjectCalculationService
{
}
