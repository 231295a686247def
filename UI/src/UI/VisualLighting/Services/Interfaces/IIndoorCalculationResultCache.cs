namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// Indoor calculation results kept for the session. The owner attaches the hooks that drop them
/// when the active document changes and when the model is edited.
/// </summary>
public interface IIndoorCalculationResultCache
{
    /// <summary>Drops the cached results whenever the active document changes.</summary>
    void AttachDocumentResetHook();

    /// <summary>Drops the cached results whenever the model they were computed from is edited.</summary>
    void AttachQueryHook();
}
