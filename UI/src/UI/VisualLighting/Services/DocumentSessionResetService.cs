using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Events;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services;

/// <summary>
/// Ends the add-in's session when the host closes the active project: the view models that exist are told
/// (<see cref="IHostDocumentClosingHandler"/> first, then <see cref="IUiDocumentStateReset"/>), the session starts
/// over with no design, the project information and active view kept for the project are forgotten, and the next
/// project made active is hydrated afresh.
/// </summary>
public sealed class DocumentSessionResetService
{
    private readonly DocumentSessionService _session;
    private readonly RevitDocumentSessionHydrator _hydrator;
    private readonly ProjectDataCache? _projectDataCache;
    private readonly Func<IEnumerable<object>> _createdViewModels;

    /// <param name="createdViewModels">The document-bound view models that exist at the moment of the call (none is built for this).</param>
    public DocumentSessionResetService(
        DocumentSessionService session,
        RevitDocumentSessionHydrator hydrator,
        ProjectDataCache? projectDataCache,
        Func<IEnumerable<object>> createdViewModels)
    {
        _session = session;
        _hydrator = hydrator;
        _projectDataCache = projectDataCache;
        _createdViewModels = createdViewModels;
    }

    public void ResetForDocumentClosing(DocumentClosingEventArgs e)
    {
        var viewModels = new List<object>(_createdViewModels() ?? Array.Empty<object>());
        foreach (var handler in viewModels)
            (handler as IHostDocumentClosingHandler)?.OnHostDocumentClosing(e);
        foreach (var state in viewModels)
            (state as IUiDocumentStateReset)?.ResetUiDocumentState();

        _session.BeginDocument(null);
        _projectDataCache?.SetProjectInfo(null, reset: true);
        _hydrator.ForgetDocument();
    }
}
