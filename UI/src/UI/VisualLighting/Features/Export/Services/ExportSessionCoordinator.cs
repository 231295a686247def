using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// Runs the export session's page loads and cancellation, and keeps the background cleanup work
/// (working-view deletions, reference-view resets) so a new launch can wait for it to drain.
/// </summary>
public sealed class ExportSessionCoordinator
{
    private readonly RevitEventPump _revit;
    private readonly ILogger? _logger;
    private readonly object _lock = new();
    private readonly List<Task> _cleanup = new();
    private readonly Queue<long> _pendingDeletions = new();
    private int _cancelling;

    public ExportSessionCoordinator(RevitEventPump revit, ILogger? logger = null)
    {
        _revit = revit;
        _logger = logger;
    }

    /// <summary>True from the start of <see cref="CancelAsync"/> until it returns.</summary>
    public bool IsCancellationInProgress => Volatile.Read(ref _cancelling) != 0;

    /// <summary>
    /// One page load: enters Initializing, loads the saved designer document when asked, then the
    /// export settings (bounded by <paramref name="settingsTimeout"/>), and always leaves Initializing.
    /// </summary>
    public async Task InitializeAsync(ExportSessionInitializationRequest request, TimeSpan settingsTimeout)
    {
        request.EnterInitializingState?.Invoke();
        using var cts = new CancellationTokenSource(settingsTimeout);
        try
        {
            if (request.LoadDesignerDocument && request.LoadDesignerDocumentAsync is not null)
                await request.LoadDesignerDocumentAsync(cts.Token).ConfigureAwait(true);
            if (request.LoadExportSettingsAsync is not null)
                await request.LoadExportSettingsAsync(cts.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            _logger?.LogWarning("[INIT] Page load did not finish within {Timeout}", settingsTimeout);
        }
        finally
        {
            request.ExitInitializingState?.Invoke();
        }
    }

    /// <summary>
    /// Cancels the running session: stops its work, tears it down, waits (bounded) for the
    /// cleanup it leaves behind, then loads the page again.
    /// </summary>
    internal async Task CancelAsync(IExportSessionCancellationHandler handler, bool clearSavedSessionState, TimeSpan waitLimit)
    {
        if (Interlocked.Exchange(ref _cancelling, 1) != 0)
            return;
        try
        {
            handler.EnterCancelRequestedState();
            handler.CancelActiveWork();
            handler.ClearImportState();
            handler.TearDownSession();
            if (clearSavedSessionState)
                handler.ClearSavedSessionState();
            var drain = DrainCleanupAsync(CancellationToken.None);
            await Task.WhenAny(drain, Task.Delay(waitLimit)).ConfigureAwait(true);
            handler.ExitCancelRequestedState();
            await handler.ReinitializeAsync().ConfigureAwait(true);
        }
        finally
        {
            Volatile.Write(ref _cancelling, 0);
            handler.RefreshUi();
        }
    }

    /// <summary>Keeps a background cleanup task; its failure is logged with <paramref name="failureMessage"/>.</summary>
    public void TrackCleanup(Task task, string failureMessage)
    {
        var observed = task.ContinueWith(t =>
        {
            if (t.IsFaulted)
                _logger?.LogWarning(t.Exception?.GetBaseException(), "{Message}", failureMessage);
        }, TaskScheduler.Default);
        lock (_lock)
        {
            _cleanup.RemoveAll(c => c.IsCompleted);
            _cleanup.Add(observed);
        }
    }

    /// <summary>Completes when every tracked cleanup has finished.</summary>
    public Task DrainCleanupAsync(CancellationToken ct)
    {
        Task[] pending;
        lock (_lock)
            pending = _cleanup.Where(c => !c.IsCompleted).ToArray();
        return pending.Length == 0 ? Task.CompletedTask : Task.WhenAll(pending).WaitAsync(ct);
    }

    /// <summary>Queues a working view for deletion once the host can delete it.</summary>
    public void EnqueueWorkingViewDeletion(long viewId)
    {
        if (viewId < 0)
            return;
        lock (_lock)
            _pendingDeletions.Enqueue(viewId);
    }

    /// <summary>Deletes the queued working views on the host thread.</summary>
    public Task DrainPendingWorkingViewDeletionsAsync()
    {
        long[] ids;
        lock (_lock)
        {
            ids = _pendingDeletions.ToArray();
            _pendingDeletions.Clear();
        }

        if (ids.Length == 0)
            return Task.CompletedTask;

        return _revit.RunAsync(app =>
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
                return;
            foreach (var id in ids)
                DeleteWorkingView(id, doc);
        });
    }

    /// <summary>
    /// Deletes a working view of the document (never the active one). With
    /// <paramref name="suppressRestart"/> the deletion does not restart the page load.
    /// </summary>
    public void DeleteWorkingView(long viewId, Document doc, bool suppressRestart = false)
    {
        if (viewId < 0 || doc is null)
            return;
        var id = RevitIdHelper.FromLong(viewId);
        if (doc.GetElement(id) is not View view || doc.ActiveView?.Id == view.Id)
            return;

        using var tx = new Transaction(doc, "Delete Visual® Lighting working view");
        tx.Start();
        doc.Delete(id);
        tx.Commit();
        _logger?.LogDebug("[REFVIEW] Deleted working view {ViewId} (suppressRestart={Suppress})", viewId, suppressRestart);
    }

    /// <summary>
    /// Removes a working view left behind (on the host's thread): deleted when the host no longer
    /// shows it, else queued for deletion.
    /// </summary>
    public Task<TeardownResult> ForceCleanup(long viewId) => _revit.RunAsync(app =>
    {
        var doc = app.ActiveUIDocument?.Document;
        if (doc is null)
            return TeardownResult.NoDocument;
        if (doc.GetElement(RevitIdHelper.FromLong(viewId)) is not View view)
            return TeardownResult.NotFound;
        if (doc.ActiveView?.Id == view.Id)
        {
            EnqueueWorkingViewDeletion(viewId);
            return TeardownResult.OrphanScheduled;
        }
        DeleteWorkingView(viewId, doc);
        return TeardownResult.Cleaned;
    });
}
