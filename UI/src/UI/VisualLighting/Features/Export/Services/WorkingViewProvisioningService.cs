using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>
/// The working views Visual® Lighting makes in the project: finds them (and the saved analysis
/// view) when a page loads, activates the one a load resumes, and retires a replaced one so it is
/// deleted once the host no longer shows it.
/// </summary>
public sealed class WorkingViewProvisioningService
{
    private readonly RevitEventPump _revit;
    private readonly ExportSessionCoordinator _sessions;
    private readonly ILogger? _logger;
    private long _currentWorkingViewId = -1;
    private long _runtimeCreatedViewId = -1;

    public WorkingViewProvisioningService(RevitEventPump revit, ExportSessionCoordinator sessions, ILogger? logger = null)
    {
        _revit = revit;
        _sessions = sessions;
        _logger = logger;
    }

    /// <summary>A Visual® Lighting view that carries its own session state.</summary>
    public static bool IsVlSidecarView(View view) =>
        view is { IsTemplate: false } && DocumentStorage.RetrieveWorkingViewSceneState(view) is not null;

    /// <summary>
    /// Lists the Visual® Lighting views (working and analysis views) and the saved analysis view.
    /// With <paramref name="sourceViewId"/> only the views made from that view count, and the
    /// analysis is complete when one of them shows results.
    /// </summary>
    public static WorkingViewScanResult ScanProjectEnvironment(Document document, long sourceViewId = -1)
    {
        int version = DesignerUpdateCoordinator.GetCurrentDocumentVersion(document);
        var views = new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
            .Where(v => !v.IsTemplate)
            .Select(v => (View: v, Kind: VisualLightingViewHelper.ClassifyView(v)))
            .Where(x => x.Kind is VisualLightingViewKind.WorkingView or VisualLightingViewKind.AnalysisResultView)
            .Select(x => new VisualLightingViewInfo(
                x.View.Id.Value,
                VisualLightingViewHelper.ResolveWorkingViewSource(x.View, document)?.Id.Value ?? -1,
                IsVlSidecarView(x.View),
                version,
                x.Kind == VisualLightingViewKind.AnalysisResultView))
            .Where(info => sourceViewId < 0 || info.SourceViewId == sourceViewId)
            .ToList();

        long savedId = DocumentStorage.RetrieveAnalysisViewId(document);
        if (sourceViewId >= 0 || views.All(v => v.ElementId != savedId))
            savedId = views.FirstOrDefault(v => v.IsAnalysisView)?.ElementId ?? -1;

        return new WorkingViewScanResult(savedId >= 0 ? AnalysisPhase.Complete : AnalysisPhase.NotAvailable, savedId, views);
    }

    /// <summary>
    /// A working view with its own state, made from <paramref name="sourceViewId"/> and other than
    /// the saved analysis view, that a load should activate in place of the saved one; null when none.
    /// </summary>
    public static PendingWorkingViewActivation? FindPendingActivation(
        IReadOnlyList<VisualLightingViewInfo> views, long savedAnalysisViewId, long sourceViewId)
    {
        if (sourceViewId < 0)
            return null;
        var pending = views
            .Where(v => !v.IsAnalysisView && v.HasSidecar && v.ElementId != savedAnalysisViewId && v.SourceViewId == sourceViewId)
            .OrderByDescending(v => v.ElementId)
            .FirstOrDefault();
        return pending is null ? null : new PendingWorkingViewActivation(pending.ElementId, pending.SourceViewId, pending.Version);
    }

    /// <summary>
    /// Activates <paramref name="activateId"/> (when given), and only when that worked schedules
    /// <paramref name="deleteId"/> for deletion. True when the activation worked (or none was asked).
    /// </summary>
    public static async Task<bool> ActivatePendingThenScheduleDeletionAsync(
        long activateId, long deleteId, Func<long, Task<bool>> activate, Action<long> scheduleDeletion)
    {
        bool activated = activateId < 0 || await activate(activateId).ConfigureAwait(true);
        if (activated && deleteId >= 0 && deleteId != activateId)
            scheduleDeletion(deleteId);
        return activated;
    }

    /// <summary>Retires the current working view (a replacement is coming); returns its id, -1 when none.</summary>
    public long RetireCurrentWorkingViewId()
    {
        var id = _currentWorkingViewId;
        _currentWorkingViewId = -1;
        return id;
    }

    /// <summary>Forgets the view made during this load that a failed activation would have had to recover.</summary>
    public void ClearRuntimeCreationRecovery() => _runtimeCreatedViewId = -1;

    /// <summary>Makes the working view <paramref name="requestId"/> the session's (and, with <paramref name="selectView"/>, the host's active) view.</summary>
    public async Task<bool> ActivateRequestAsync(long requestId, bool selectView, long expectedViewId, bool carryBoundsAlreadyApplied)
    {
        if (requestId < 0)
            return false;

        bool activated = await _revit.RunAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            if (uiDoc?.Document.GetElement(RevitIdHelper.FromLong(requestId)) is not View3D view)
                return false;
            if (selectView && uiDoc.ActiveView?.Id != view.Id)
                uiDoc.ActiveView = view;
            return true;
        }).ConfigureAwait(true);

        if (activated)
        {
            _currentWorkingViewId = requestId;
            _runtimeCreatedViewId = -1;
        }
        _logger?.LogDebug("[ViewMgmt] Activate working view {Id} (expected {Expected}, carried bounds {Carried}): {Ok}",
            requestId, expectedViewId, carryBoundsAlreadyApplied, activated);
        return activated;
    }

    /// <summary>Queues a retired working view for deletion (the deletion skips it while the host still shows it).</summary>
    public void ScheduleRetiredRequestDeletionIfNavigatedAway(long viewId)
    {
        if (viewId >= 0 && viewId != _currentWorkingViewId)
            _sessions.EnqueueWorkingViewDeletion(viewId);
    }

    /// <summary>Activates the Visual® Lighting view <paramref name="viewId"/> (as a working-view request).</summary>
    public Task<bool> ActivateVisualViewAsync(long viewId, ILogger? logger, bool carryBoundsAlreadyApplied) =>
        ActivateRequestAsync(viewId, selectView: true, expectedViewId: viewId, carryBoundsAlreadyApplied: carryBoundsAlreadyApplied);

    /// <summary>
    /// After a load: activates its pending view, then schedules the replaced one for deletion and
    /// runs <paramref name="onActivated"/>, without holding up the load (failures are logged).
    /// </summary>
    public async void Register(long activateId, Func<long, Task<bool>> activate, long deleteId, Action<long> scheduleDeletion, Action onActivated)
    {
        try
        {
            if (await ActivatePendingThenScheduleDeletionAsync(activateId, deleteId, activate, scheduleDeletion).ConfigureAwait(true))
                onActivated();
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, "[ViewMgmt] Deferred working-view activation {Id} failed", activateId);
        }
    }

    /// <summary>
    /// Makes (or finds) the working copy of a 3D view: a duplicate named with the working-view prefix and the
    /// source view's name. <paramref name="existingWorkingViewId"/> names a working view to reuse (-1: none). The
    /// result fails when the source is not a non-template 3D view.
    /// </summary>
    public Task<WorkingViewProvisioningResult> ProvisionAsync(long sourceViewId, long existingWorkingViewId, ILogger logger, bool activateOpenView = false) =>
        _revit.RunAsync(app =>
        {
            var uiDoc = app.ActiveUIDocument;
            var document = uiDoc?.Document;
            if (document?.GetElement(RevitIdHelper.FromLong(sourceViewId)) is not View3D { IsTemplate: false } source)
                return new WorkingViewProvisioningResult(false, sourceViewId);

            var working = existingWorkingViewId > 0 ? document.GetElement(RevitIdHelper.FromLong(existingWorkingViewId)) as View3D : null;
            var name = VisualLightingViewHelper.WorkingViewNamePrefix + source.Name;
            working ??= new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>()
                .FirstOrDefault(v => !v.IsTemplate && v.Name == name);
            if (working is null)
            {
                using var transaction = new Transaction(document, "Working view");
                transaction.Start();
                working = (View3D)document.GetElement(source.Duplicate(ViewDuplicateOption.Duplicate));
                working.Name = name;
                transaction.Commit();
                _runtimeCreatedViewId = working.Id.Value;
            }

            if (activateOpenView)
                uiDoc.ActiveView = working;
            _currentWorkingViewId = working.Id.Value;
            logger?.LogDebug("[ViewMgmt] Working view {Id} provisioned for {Source}", working.Id.Value, sourceViewId);
            return new WorkingViewProvisioningResult(true, working.Id.Value);
        });
}
