namespace UI.VisualLighting.Services.Interfaces;

/// <summary>
/// A view model that holds per-document UI state; it is reset before the next document's data
/// is bound.
/// </summary>
public interface IUiDocumentStateReset
{
    void ResetUiDocumentState();
}
