namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The dollhouse (cut-away) mode of the working view (injected into the project view model; no member is called yet).
/// </summary>
public interface IDollhouseViewService
{
}
