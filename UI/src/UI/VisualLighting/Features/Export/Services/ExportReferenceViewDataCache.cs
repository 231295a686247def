using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// The stored session state of each reference (working) view, captured once per view and kept
/// for the session, so later steps read it without going back to the document.
/// </summary>
public sealed class ExportReferenceViewDataCache
{
    private readonly ConcurrentDictionary<long, DocumentStorage.WorkingViewSceneState?> _byView = new();

    /// <summary>The view's kept state, captured from the document on first use (null when the view has none).</summary>
    public DocumentStorage.WorkingViewSceneState? GetOrCapture(Document document, long viewId) =>
        _byView.TryGetValue(viewId, out var kept)
            ? kept
            : document.GetElement(RevitIdHelper.FromLong(viewId)) is View view ? DocumentStorage.RetrieveWorkingViewSceneState(view) : null;

    public void Store(long viewId, DocumentStorage.WorkingViewSceneState? state) => _byView[viewId] = state;

    public bool TryGet(long viewId, out DocumentStorage.WorkingViewSceneState? state) => _byView.TryGetValue(viewId, out state);
}
