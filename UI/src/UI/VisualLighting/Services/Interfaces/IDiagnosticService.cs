namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The add-in's diagnostics (a constructor argument of the project view model that it does not keep).
/// </summary>
public interface IDiagnosticService
{
}
