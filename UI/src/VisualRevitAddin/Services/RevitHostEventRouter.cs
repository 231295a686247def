/*
 * Receives Revit application, document and UI events and passes them on to the export and project
 * view models, caches and presentation services. Each event handler wraps its work in a try block
 * that logs the exception. The two view models are reached only through their Lazy wrappers, so an
 * event never creates one. Two tuple fields, keyed by document hash code and view id, carry state
 * between handlers: `_describedView` holds the last view seen, so Idling can spot viewport focus
 * moves, and `_pendingSheetUpdate` marks a view whose lighting updates are offered to the modeller
 * on a later Idling call.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI.Events;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Project.ViewModels;
using UI.VisualLighting.Services;
using Warp.Import;

namespace VisualRevitAddin.Services;

/// <summary>
/// Routes Revit document events to the active Visual Lighting presentation.
/// </summary>
internal sealed class RevitHostEventRouter
{
    /// <summary>
    /// Nullable; every log call goes through `?.`, so the router also works with no logger.
    /// </summary>
    private readonly ILogger<RevitHostEventRouter>? _logger;
    /// <summary>
    /// Read only through `CreatedExportViewModel`, so a view model that has not been built yet is
    /// skipped rather than built by an event.
    /// </summary>
    private readonly Lazy<ExportViewModel> _exportViewModel;
    private readonly Lazy<ProjectViewModel> _projectViewModel;
    /// <summary>
    /// Last view seen, as (document hash code, view id). `NoticeViewportActivation` compares
    /// against it on each Idling call, and `OnViewActivated` overwrites it.
    /// </summary>
    private (int Doc, long View)? _describedView;
    /// <summary>
    /// A view with pending lighting updates, waiting for the next Idling call to offer them; null
    /// means there is nothing to offer.
    /// </summary>
    private (int Doc, long View)? _pendingSheetUpdate;

    public RevitHostEventRouter(ILogger<RevitHostEventRouter>? logger, Lazy<ExportViewModel> exportViewModel, Lazy<ProjectViewModel> projectViewModel)
    {
        _logger = logger;
        _exportViewModel = exportViewModel;
        _projectViewModel = projectViewModel;
    }

    public void OnDocumentOpened(object sender, DocumentOpenedEventArgs args)
    {
        try
        {
            // Derived state for the document is cleared before calc grids are loaded or settings
            // hydrated for it.
            DocumentDerivedStateInvalidator.OnDocumentGone(args.Document);

            var doc = args.Document;
            // Calc grids are loaded for family documents too; only non-family documents reach the
            // export view model and hydration.
            Importer.LoadCalcGrids(doc);
            // A null document also passes this test. `HydrateDocumentSettings` returns early for
            // it.
            if (doc?.IsFamilyDocument != true)
            {
                CreatedExportViewModel?.OnHostProjectAvailable(doc);
                HydrateDocumentSettings(doc);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnDocumentOpened");
        }
    }

    public void OnDocumentClosing(object sender, DocumentClosingEventArgs e)
    {
        // Family-document closings must not run the project reset paths.
        if (e.Document?.IsFamilyDocument == true) return;

        try
        {
            // Per-document caches are dropped for every closing project, before the active-project
            // check, so inactive projects release their state as well.
            DocumentDerivedStateInvalidator.OnDocumentGone(e.Document);
            SheetPlacement.Invalidate(e.Document);
            Importer.InvalidateReplacedFixtures(e.Document);

            // Only closing the active project itself resets the session.
            if (!IsActiveProjectDocument(e.Document)) return;

            Host.GetService<DocumentSessionResetService>()?.ResetForDocumentClosing(e);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnDocumentClosing");
        }
    }

    public void OnDocumentSavingAs(object sender, DocumentSavingAsEventArgs e)
    {
        try
        {
            // A Save As is handled as replaced content, not as a document that is gone.
            DocumentDerivedStateInvalidator.OnDocumentContentReplaced(e?.Document);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnDocumentSavingAs");
        }
    }

    public void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
    {
        try
        {
            // Both services receive every change, whichever document it comes from.
            Host.GetService<ViewStateSyncService>()?.OnDocumentChanged(sender, e);
            Host.GetService<ProjectDataCache>()?.OnDocumentChanged(e);

            var doc = e.GetDocument();
            // These run for each change in any document and drop cached readings that the change
            // may have made stale.
            DocumentStorage.InvalidateVisualDataStorageCacheIfChanged(e);
            SheetPlacement.Invalidate(doc);
            Importer.InvalidateReplacedFixtures(doc);
            Host.GetService<RibbonScenePanelService>()?.ClearFloorPlanAudit(doc);

            // Only the project the user is working in feeds the Project tab.
            if (IsActiveProjectDocument(doc))
                CreatedProjectViewModel?.OnHostDocumentChanged(e);

            // Nothing below matters when no view state is cached, or when the change has no
            // document.
            if (SceneViewStateCache.IsEmpty || doc is null)
                return;

            // An empty key means there is no entry to look up in the view state cache.
            var docKey = ProjectDocumentIdentity.GetKey(doc);
            if (string.IsNullOrEmpty(docKey))
                return;

            // Modified and deleted ids go in as one set, so an id in both lists counts once.
            SceneViewStateCache.InvalidateAnalysisManagerOwnership(
                docKey,
                e.GetModifiedElementIds().Concat(e.GetDeletedElementIds()).Select(id => id.GetRevitIdValue()).ToHashSet());

            // Deleted views are forgotten entirely, not just cleared.
            foreach (var id in e.GetDeletedElementIds())
                SceneViewStateCache.ForgetView(docKey, id.GetRevitIdValue());

            // Only views that currently carry an applied calculation display can need clearing.
            var decorated = SceneViewStateCache.GetViewsWithAppliedCalculationDisplay(docKey);
            if (decorated.Count == 0)
                return;

            // Modified views lose their recorded calculation display.
            var modifiedViewIds = e.GetModifiedElementIds()
                .Select(id => id.GetRevitIdValue())
                .Where(decorated.Contains)
                .ToArray();
            // Example: if views 10 and 20 are decorated and only element 20 was modified, then
            // only view 20 is cleared.
            if (modifiedViewIds.Length == 0)
                return;

            // Defer the clearing when possible, otherwise clear right away.
            if (!ViewDisplayInvalidationSuppression.TryDefer(
                    () =>
                    {
                        foreach (var viewId in modifiedViewIds)
                            SceneViewStateCache.ClearAppliedCalculationDisplay(docKey, viewId);
                    }))
            {
                foreach (var viewId in modifiedViewIds)
                    SceneViewStateCache.ClearAppliedCalculationDisplay(docKey, viewId);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnDocumentChanged");
        }
    }

    public void OnApplicationClosing(object sender, ApplicationClosingEventArgs e)
    {
        try
        {
            // Only a view model that already exists hears of the shutdown.
            CreatedExportViewModel?.OnHostApplicationClosing(e);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnApplicationClosing");
        }
    }

    public void OnFailuresProcessing(object sender, FailuresProcessingEventArgs e)
    {
        try
        {
            // The export view model is called before the project view model.
            CreatedExportViewModel?.OnHostFailuresProcessing(e);
            CreatedProjectViewModel?.OnHostFailuresProcessing(e);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnFailuresProcessing");
        }
    }

    public void OnIdling(object sender, IdlingEventArgs e)
    {
        try
        {
            // If the sender is not a `UIApplication`, `app` is null and both calls below return
            // without doing anything.
            var app = sender as Autodesk.Revit.UI.UIApplication;
            // Runs first, so a sheet update it queues is offered by `OfferSheetUpdate` in the same
            // Idling call.
            NoticeViewportActivation(app);
            OfferSheetUpdate(app);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnIdling");
        }
    }

    private void NoticeViewportActivation(Autodesk.Revit.UI.UIApplication? app)
    {
        var view = app?.ActiveUIDocument?.ActiveView;
        // Null or invalid views, family-document views and browser or internal views are ignored,
        // and `_describedView` is left unchanged.
        var unsupported = view is not { IsValidObject: true, Document: { IsFamilyDocument: false } } ||
                          view.ViewType is ViewType.ProjectBrowser or ViewType.SystemBrowser or ViewType.Internal;
        if (unsupported)
            return;

        var described = (view!.Document.GetHashCode(), view.Id.GetRevitIdValue());
        // The same view as last time means focus has not moved.
        if (described == _describedView)
            return;

        // True when the previous view, in the same document, was a sheet and the current view is
        // not. Example: prior (D, sheet 500), now plan 600 in D.
        var firedForSheet = _describedView is { } prior &&
                            prior.Doc == described.Item1 &&
                            view.Document.GetElement(RevitIdHelper.FromLong(prior.View)) is ViewSheet &&
                            view is not ViewSheet;
        // True when the current view is a sheet and the previous view was in the same document. A
        // null or other-document prior gives false.
        var arrivedOnSheet = view is ViewSheet &&
                             _describedView is var known &&
                             known?.Doc == described.Item1;
        // Recorded before the test below, so each move is handled once. A move between two
        // non-sheet views only updates the record.
        _describedView = described;
        if (!firedForSheet && !arrivedOnSheet)
            return;

        // One walk serves both inbound focus paths below.
        var designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(view.Document);
        EnsureSceneCurrent(view, view.Document, designerDoc);
        QueueSheetUpdate(view, designerDoc);
        Host.GetService<RibbonScenePanelService>()?.RefreshForActivatedView(view, designerDoc);
        _logger?.LogDebug("[ViewActivated] Viewport focus moved to view={ViewId} type={ViewType}", described.Item2, view.ViewType);
    }

    private SceneApplyResult? EnsureSceneCurrent(Autodesk.Revit.DB.View? view, Autodesk.Revit.DB.Document? doc, Turbolift.WarpClasses.WarpDesignerDocument? designerDoc)
    {
        try
        {
            // Returns null when the service is not registered. A thrown exception is logged and
            // also yields null, so callers go on to the sheet and ribbon updates.
            return Host.GetService<ViewPresentationService>()?.EnsureCurrent(view, doc, designerDoc);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ViewActivated] Could not bring view={ViewId} up to date with the Visual scenes", view?.Id.GetRevitIdValue() ?? -1);
            return null;
        }
    }

    public void OnViewActivated(object sender, ViewActivatedEventArgs args)
    {
        // A queued offer for a previous view is dropped at once; it is queued again below if this
        // view has pending updates.
        _pendingSheetUpdate = null;
        try
        {
            var app = sender as Autodesk.Revit.UI.UIApplication;
            // The UI document's active graphical view is preferred; the event's current view is
            // the fallback.
            var view = app?.ActiveUIDocument?.ActiveGraphicalView ?? args.CurrentActiveView;
            var doc = view?.Document;
            // Set to this view, so the next Idling call sees no change and does not repeat the
            // scene, sheet and ribbon work.
            _describedView = view is { IsValidObject: true } && doc is not null
                ? (doc.GetHashCode(), view.Id.GetRevitIdValue())
                : null;

            // Keep the active-view marker current even before the Project tab is opened.
            Host.GetService<ProjectDataCache>()?.SetActiveViewId(view?.Id.GetRevitIdValue() ?? -1);
            // Unlike `OnDocumentOpened`, a null document fails this test.
            if (doc?.IsFamilyDocument == false)
            {
                CreatedExportViewModel?.OnHostProjectAvailable(doc);
                HydrateDocumentSettings(doc);
            }

            // Read the document storage once and reuse it for the scene, sheet
            // and ribbon updates below.
            Turbolift.WarpClasses.WarpDesignerDocument? designerDoc = null;
            if (doc?.IsFamilyDocument == false)
            {
                try
                {
                    // If this read fails, `designerDoc` stays null and `QueueSheetUpdate` queues
                    // nothing.
                    designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
                }
                catch (Exception ex)
                {
                    _logger?.LogError(ex, "Could not read Visual Lighting document for activated view {ViewId}; continuing without it", view?.Id.GetRevitIdValue() ?? -1);
                }
            }

            var sceneResult = EnsureSceneCurrent(view, doc, designerDoc);
            QueueSheetUpdate(view, designerDoc);
            Host.GetService<RibbonScenePanelService>().RefreshForActivatedView(view, designerDoc);
            CreatedProjectViewModel?.OnHostActiveViewChanged(view);

            _logger?.LogDebug("[ViewActivated] view={ViewId} type={ViewType} scene={SceneApplyResult}", view?.Id.GetRevitIdValue() ?? -1, view?.ViewType, sceneResult);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Error in OnViewActivated");
        }
    }

    // A changed sheet never rewrites its views - the modeller approves the
    // pending updates, and only then do the views catch up.
    private void QueueSheetUpdate(Autodesk.Revit.DB.View? view, Turbolift.WarpClasses.WarpDesignerDocument? designerDoc)
    {
        // Without a view and a designer document there is nothing to compare, so nothing is
        // queued.
        if (view is null || designerDoc is null) return;
        try
        {
            var presentation = Host.GetService<ViewPresentationService>();
            // A sheet counts each pending update on the views placed on it. Any other view counts
            // 1 when its own pending update changes the view.
            var pending = view is ViewSheet sheet
                ? presentation.PendingUpdatesOn(sheet, designerDoc).Count
                : presentation.PendingUpdate(view, designerDoc).ChangesView ? 1 : 0;
            // This only records the view; the dialog waits for `OfferSheetUpdate`.
            if (pending > 0)
                _pendingSheetUpdate = (view.Document.GetHashCode(), view.Id.GetRevitIdValue());
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[ViewSync] Could not check activated view for a sheet update");
        }
    }

    // Offer, then apply. The update waits for an idle moment instead of running
    // inside the event that queued it - and only when the modeller has said yes.
    private void OfferSheetUpdate(Autodesk.Revit.UI.UIApplication? app)
    {
        if (_pendingSheetUpdate is not { } pending)
            return;
        // The offer is consumed before any check, so a failed check drops it instead of retrying
        // on every Idling call.
        _pendingSheetUpdate = null;

        var view = app?.ActiveUIDocument?.ActiveView;
        // The offer is abandoned if focus has moved to another view, or if the document is
        // read-only or modifiable, that is, a transaction is open.
        if (view is not { IsValidObject: true } ||
            view.Document.GetHashCode() != pending.Doc ||
            view.Id.GetRevitIdValue() != pending.View ||
            view.Document.IsModifiable ||
            view.Document.IsReadOnly)
            return;

        // Read again from the document as it is now, not from the one used when the update was
        // queued.
        var designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(view.Document);
        var presentation = Host.GetService<ViewPresentationService>();
        // Targets are worked out afresh, and updates that no longer apply drop out.
        IReadOnlyList<Autodesk.Revit.DB.View> targets = view is ViewSheet workingSheet
            ? presentation.PendingUpdatesOn(workingSheet, designerDoc)
            : presentation.PendingUpdate(view, designerDoc) is var change && change.ChangesView
                ? [view]
                : Array.Empty<Autodesk.Revit.DB.View>();
        if (targets.Count == 0)
            return;

        // Singular or plural wording follows the number of targets.
        var dialog = new Autodesk.Revit.UI.TaskDialog("Visual® Lighting")
        {
            MainInstruction = view is ViewSheet
                ? "Update the lighting on this sheet?"
                : "Update the lighting in this view?",
            MainContent = targets.Count == 1
                ? "One view shows an older version of the lighting design. It stays as shown until you update it."
                : $"{targets.Count} views show an older version of the lighting design. They stay as shown until you update them.",
            CommonButtons = Autodesk.Revit.UI.TaskDialogCommonButtons.Close
        };
        dialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink1,
            targets.Count == 1 ? "Update view" : "Update views");
        dialog.AddCommandLink(Autodesk.Revit.UI.TaskDialogCommandLinkId.CommandLink2,
            "Keep as is");

        var result = dialog.Show();
        // Closing the dialog returns with no changes; the offer is already consumed. Either
        // command link acts on every target.
        if (result is not (Autodesk.Revit.UI.TaskDialogResult.CommandLink1 or Autodesk.Revit.UI.TaskDialogResult.CommandLink2))
            return;

        foreach (var target in targets)
        {
            // Each target has its own try block, so one failure does not stop the others.
            try
            {
                if (result == Autodesk.Revit.UI.TaskDialogResult.CommandLink1)
                    presentation.Approve(target, designerDoc);
                else
                    presentation.KeepAsIs(target, designerDoc);
            }
            catch (Exception ex)
            {
                _logger?.LogError(ex, "[ViewSync] Could not update sheet view {ViewId}", target.Id.GetRevitIdValue());
            }
        }
        // Safe to dereference here, because `view` was read from `app`.
        app!.ActiveUIDocument.RefreshActiveView();

        // Approval wrote new values into this sheet's storage, so the ribbon's
        // reading of it goes stale.
        Host.GetService<RibbonScenePanelService>()?.RefreshForActivatedView(view, designerDoc);
    }

    /// <summary>
    /// Passes the view already active when the designer opens to the project
    /// view model and the data cache, without applying scenes.
    /// </summary>
    public void SeedActiveView(Autodesk.Revit.DB.View activeView)
    {
        // `_describedView` is left unchanged, so the first Idling call afterwards records this
        // view without running scene work for it.
        CreatedProjectViewModel?.OnHostActiveViewChanged(activeView);
        Host.GetService<ProjectDataCache>()?.SetActiveViewId(activeView.Id.GetRevitIdValue());
    }

    /// <summary>
    /// Null until something else has asked the Lazy for its value.
    /// </summary>
    private ExportViewModel? CreatedExportViewModel => _exportViewModel.IsValueCreated ? _exportViewModel.Value : null;

    private ProjectViewModel? CreatedProjectViewModel => _projectViewModel.IsValueCreated ? _projectViewModel.Value : null;

    private static bool IsActiveProjectDocument(Autodesk.Revit.DB.Document? document)
    {
        // Null and family documents are never the active project.
        if (document?.IsFamilyDocument != false) return false;

        var activeDocument = Nice3point.Revit.Toolkit.RevitContext.ActiveDocument;
        if (activeDocument is null) return false;
        // Same object means the same document, with no need to compare identities.
        if (ReferenceEquals(activeDocument, document)) return true;

        // Revit can expose the same active project as distinct API objects.
        return ProjectDocumentIdentity.AreSame(activeDocument, document);
    }

    private static void HydrateDocumentSettings(Autodesk.Revit.DB.Document? doc)
    {
        // The guard lets callers pass any document without checking it first.
        if (doc is null || doc.IsFamilyDocument) return;
        Host.GetService<RevitDocumentSessionHydrator>()?.Hydrate(doc);
    }
}
