namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Overrides one module (lighting) makes to another's (fire insurance) cached project data. The
/// owner attaches the hook that drops them when the active document changes.
/// </summary>
public interface IProjectOverrideService
{
    /// <summary>Drops the overrides whenever the active document changes.</summary>
    void AttachDocumentResetHook();
}
