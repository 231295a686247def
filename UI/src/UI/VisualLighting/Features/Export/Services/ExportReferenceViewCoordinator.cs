using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// The export's reference (working) view on the host: runs the view work on the Revit thread,
/// reads and writes its section box, moves the host away from it and back, and holds off the
/// write-back of the working view's box to its source view while an import runs.
/// Members named "...UnderCall" run inside a host call already.
/// </summary>
public sealed class ExportReferenceViewCoordinator
{
    private readonly RevitEventPump _revit;
    private readonly ILogger? _logger;
    private readonly HashSet<Document> _generationDisabled = new();
    private long _retiredHighWatermark = -1;
    private int _syncBackSuppressed;
    private bool _monitoring = true;

    public ExportReferenceViewCoordinator(RevitEventPump revit, ILogger? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    /// <summary>True while an import holds off the write-back to the source view.</summary>
    public bool IsSyncBackSuppressed => Volatile.Read(ref _syncBackSuppressed) > 0;

    /// <summary>True until the load unsubscribed the camera sync for the view it is about to replace.</summary>
    public bool IsMonitoring => _monitoring;

    /// <summary>The highest Visual® Lighting view id seen before a new working view is made; -1 when none.</summary>
    public long RetiredHighWatermark => _retiredHighWatermark;

    public Task RunAsync(Action<UIApplication> work, CancellationToken ct = default) => _revit.RunAsync(work, ct);

    /// <summary>Notes the highest Visual® Lighting view id now, so a view made afterwards is known to be newer.</summary>
    public void SeedRetiredHighWatermark(Document? document)
    {
        if (document is null)
            return;
        _retiredHighWatermark = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => VisualLightingViewHelper.ClassifyView(v) is VisualLightingViewKind.WorkingView or VisualLightingViewKind.AnalysisResultView)
            .Select(v => v.Id.Value)
            .DefaultIfEmpty(-1)
            .Max();
    }

    /// <summary>The active 3D view's section box when it is on; null otherwise.</summary>
    public BoundingBoxXYZ? ReadViewBoundsUnderCall(UIApplication app) =>
        app.ActiveUIDocument?.ActiveView is View3D { IsSectionBoxActive: true } view ? view.GetSectionBox() : null;

    /// <summary>The reference view whose camera and section box are followed; null when none.</summary>
    public long MonitoredViewId { get; private set; } = -1;

    /// <summary>Follows <paramref name="view"/> (the session's reference view) from now on.</summary>
    public void SetMonitoredView(View view, Document document)
    {
        MonitoredViewId = view.Id.Value;
        _monitoring = true;
    }

    /// <summary>
    /// Takes the host off the working view <paramref name="fromViewId"/> when it is the active
    /// view: to <paramref name="toViewId"/>, else <paramref name="fallbackViewId"/>. A failure is
    /// logged with <paramref name="failureMessage"/>.
    /// </summary>
    public async Task NavigateAwayFromWorkingViewsAsync(long fromViewId, long toViewId, long fallbackViewId,
        bool refreshActiveView, string failureMessage, ILogger? logger)
    {
        try
        {
            await _revit.RunAsync(app =>
            {
                var uiDoc = app.ActiveUIDocument;
                if (uiDoc?.ActiveView is not { } active || active.Id.Value != fromViewId)
                    return;
                foreach (var id in new[] { toViewId, fallbackViewId })
                {
                    if (id >= 0 && uiDoc.Document.GetElement(RevitIdHelper.FromLong(id)) is View { IsTemplate: false } target)
                    {
                        uiDoc.ActiveView = target;
                        if (refreshActiveView)
                            uiDoc.RefreshActiveView();
                        return;
                    }
                }
            }).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            (logger ?? _logger)?.LogWarning(ex, "{Message}", failureMessage);
        }
    }

    /// <summary>Stops following the camera of the view being replaced.</summary>
    public void UnsubscribeHandlerUnderCall(UIApplication app) => _monitoring = false;

    /// <summary>Sets the working view's section box (in its own transaction); false when the view is not a 3D view.</summary>
    public bool ApplySectionBoxUnderCall(UIApplication app, long viewId, XYZ min, XYZ max, bool commitBaseline)
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc?.GetElement(RevitIdHelper.FromLong(viewId)) is not View3D view)
            return false;
        using var tx = new Transaction(doc, "Visual: Apply section box");
        tx.Start();
        view.IsSectionBoxActive = true;
        view.SetSectionBox(new BoundingBoxXYZ { Min = min, Max = max });
        tx.Commit();
        _logger?.LogDebug("[REFVIEW] Section box applied to {ViewId} (baseline {Commit})", viewId, commitBaseline);
        return true;
    }

    /// <summary>The host's open document.</summary>
    public bool TryGetDocument(out Document? document)
    {
        document = RevitContext.ActiveDocument;
        return document is not null;
    }

    /// <summary>No new reference view is made for the document any more (its session is being removed).</summary>
    public void DisableViewGeneration(Document document)
    {
        lock (_generationDisabled) _generationDisabled.Add(document);
    }

    public bool IsViewGenerationDisabled(Document document)
    {
        lock (_generationDisabled) return _generationDisabled.Contains(document);
    }

    /// <summary>Makes the view <paramref name="viewId"/> the host's active view (on the host's thread); false when it is gone.</summary>
    public bool ActivateLayout(long viewId)
    {
        var uiDoc = RevitContext.ActiveUiDocument;
        if (viewId < 0 || uiDoc?.Document.GetElement(RevitIdHelper.FromLong(viewId)) is not View view)
            return false;
        if (uiDoc.ActiveView?.Id != view.Id)
            uiDoc.ActiveView = view;
        return true;
    }

    /// <summary>Leaves the reference view for the user's view it was made from.</summary>
    public Task CloseReferenceView() => _revit.RunAsync(app =>
    {
        var uiDoc = app.ActiveUIDocument;
        var active = uiDoc?.ActiveView;
        if (active is null || VisualLightingViewHelper.ClassifyView(active) != VisualLightingViewKind.WorkingView)
            return;
        if (VisualLightingViewHelper.ResolveWorkingViewSource(active, uiDoc!.Document) is { } source)
            uiDoc.ActiveView = source;
    });

    /// <summary>
    /// Takes the host off the session's working views: to the explicit view, else the recorded
    /// return view, else the view active before the launch. Nothing happens when the active view is
    /// not one of <paramref name="candidateWorkingViewIds"/>.
    /// </summary>
    public Task RestoreActiveViewToReferenceView(
        IReadOnlyCollection<long> candidateWorkingViewIds, long? returnToId, long? explicitRestoreViewId, long? preLaunchId) =>
        _revit.RunAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc?.ActiveView is not { } active || !candidateWorkingViewIds.Contains(active.Id.Value))
                return;
            foreach (var id in new[] { explicitRestoreViewId, returnToId, preLaunchId })
            {
                if (id is long target && uiDoc.Document.GetElement(RevitIdHelper.FromLong(target)) is View { IsTemplate: false } view)
                {
                    uiDoc.ActiveView = view;
                    return;
                }
            }
        });

    /// <summary>Holds off the write-back to the source view until the returned scope is disposed.</summary>
    public IDisposable SuppressSyncBack()
    {
        Interlocked.Increment(ref _syncBackSuppressed);
        return new Release(() => Interlocked.Decrement(ref _syncBackSuppressed));
    }

    /// <summary>Takes the host off the reference view <paramref name="viewId"/> and deletes it (the project is back to its live views).</summary>
    public Task ResetToLiveAsync(long viewId, IReadOnlyList<string> reasons) => _revit.RunAsync(app =>
    {
        var uiDoc = app.ActiveUIDocument;
        var doc = uiDoc?.Document;
        if (doc?.GetElement(RevitIdHelper.FromLong(viewId)) is not View view)
            return;
        if (uiDoc!.ActiveView?.Id == view.Id && VisualLightingViewHelper.ResolveWorkingViewSource(view, doc) is { } source)
            uiDoc.ActiveView = source;
        if (uiDoc.ActiveView?.Id == view.Id)
            return;
        using var tx = new Transaction(doc, "Visual: Remove reference view");
        tx.Start();
        doc.Delete(view.Id);
        tx.Commit();
        _logger?.LogDebug("[REFVIEW] Reference view {ViewId} removed ({Reasons})", viewId, string.Join(", ", reasons));
    });

    private sealed class Release(Action release) : IDisposable
    {
        private Action? _release = release;
        public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}
