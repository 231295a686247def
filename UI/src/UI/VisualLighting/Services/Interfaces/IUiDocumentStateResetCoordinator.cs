namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Resets the pages' document state (a field of ExportViewModel no member of which is read yet).</summary>
public interface IUiDocumentStateResetCoordinator
{
}
