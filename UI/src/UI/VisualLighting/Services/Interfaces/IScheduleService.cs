namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// The lighting-fixture schedule views of the project page (injected into the project view model; no member is called yet).
/// </summary>
public interface IScheduleService
{
}
