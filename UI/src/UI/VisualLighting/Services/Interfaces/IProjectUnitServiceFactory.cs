namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Makes the unit services of a project (injected into the project view model; no member is called yet).
/// </summary>
public interface IProjectUnitServiceFactory
{
}
