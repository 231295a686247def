using Autodesk.Revit.DB.Events;

namespace UI.VisualLighting.Services.Interfaces;

/// <summary>Told when the host closes a document, before it is gone.</summary>
public interface IHostDocumentClosingHandler
{
    void OnHostDocumentClosing(DocumentClosingEventArgs e);
}
