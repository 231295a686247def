/*
 * Handles switching to a new active project document, turning a newly created view into the export
 * reference view, pushing the selected export scenes into that view, and the dialogs shown when a
 * close is requested. All Revit API work runs inside revit.RunAsync callbacks. Values those
 * callbacks produce, such as adopted, are set in captured locals and read after the await. The
 * close flow checks, in a fixed order, cancellation, login state, export progress and whether a
 * session document exists. It then routes to a discard, apply, or keep-saved path. Several paths
 * restart page loading by replacing _initTask.
 */
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Dialogs;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin;
using VisualRevitAddin.Core.Visual;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Features.Export.Services;
using Warp.Import;
using Wpf.Ui.Controls;
using Revit.Utilities.Revit;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    public sealed partial class ExportViewModel(
        RevitEventPump revit,
        AccountService loginOrchestrator,
        IProfileSessionClearService profileSessionClear,
        ExportSessionCoordinator sessionCoordinator,
        IAppearanceService settings,
        IAppVersionService appVersionService,
        IUserMessageService messageService,
        ILogger<ExportViewModel> logger,
        AddinEventBus eventBus) : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler, INotifyPropertyChanged
    {
        private void ApplyActiveProjectDocument(string documentKey)
        {
            // A repeated notice for the document that is already active and available returns
            // here, so session and import state are not reset for the same project.
            if (IsRevitProjectAvailable && global::Revit.Utilities.Revit.ProjectDocumentIdentity.KeysEqual(_activeProjectDocumentKey, documentKey))
                return;

            _activeProjectDocumentKey = documentKey;
            IsRevitProjectAvailable = true;
            SessionCompletedFromStorage = false;
            ImportState = ImportState.None;
            ResetForProjectReload();
            // While the export page is hidden, the reload is only marked pending and the UI
            // refreshed; page data is not loaded.
            if (!_isExportPageVisible)
            {
                _pendingHiddenProjectReload = true;
                RefreshUI();
                return;
            }

            _pendingHiddenProjectReload = false;
            RefreshUI();
            // The initialization task is stored rather than awaited, so this method returns before
            // the page data is loaded.
            _initTask = InitializePageDataAsync(true);
        }

        public async Task EnsurePreferredExportReferenceViewAsync(long viewId)
        {
            // Negative ids mean no view, so nothing is adopted.
            if (viewId < 0) return;
            // The working view is captured before adoption so the navigation below can leave the
            // view that was active beforehand.
            var priorWorking = _workingViewId;
            // Set inside the Revit callback and read only after RunAsync completes.
            bool adopted = false;
            await revit.RunAsync(
                app =>
                {
                    Autodesk.Revit.DB.Document? doc = app.ActiveUIDocument?.Document;
                    if (doc is null) return;

                    View? createdView = doc.GetElement(global::Revit.Utilities.Revit.RevitIdHelper.FromLong(viewId)) as View;
                    if (createdView is null) return;

                    var document = global::Warp.Import.ReferenceViewAdoptionService.GetReferenceDocument(doc);
                    // Without a reference document there is nothing to adopt into, and adopted
                    // stays false.
                    if (document is null) return;

                    adopted = global::Warp.Import.ReferenceViewAdoptionService.AdoptCreatedViewAsReference(
                        createdView,
                        document,
                        relocateOutOfPreferredCategory: true);
                    if (adopted)
                    {
                        // The view id is written to settings only after a successful adoption, so
                        // a failed adoption leaves the stored reference untouched.
                        Warp.Import.Importer.UpdateReferenceViewIdInWaSettings(doc, viewId);
                        app.ActiveUIDocument?.RefreshActiveView();
                    }
                });
            // Navigation needs a real change. For example, prior 120 and new 345 navigates away,
            // while a prior of -1, or a prior equal to viewId, skips it.
            if (adopted && priorWorking >= 0 && priorWorking != viewId)
            {
                await _designerCoordinator.NavigateAwayFromWorkingViewsAsync(
                    priorWorking,
                    viewId,
                    -1,
                    refreshActiveView: true,
                    "[REFVIEW] Created-view adoption navigation failed",
                    _logger);
            }
        }

        private async Task TryApplyExportScenesToReferenceViewAsync()
        {
            long workingViewId = ActiveWorkingViewId;
            // A negative working view id means there is no reference view to apply scenes to.
            if (workingViewId < 0) return;

            // The selection is read before entering the Revit callback. Ids of non-Revit scenes go
            // into a set, and the Revit scene is passed separately as the includeRevit flag.
            var selectedIds = _exportSceneItems
                .Where(i => i.IsSelected && !i.IsRevitScene)
                .Select(i => i.Id)
                .ToHashSet();
            bool includeRevit = _exportSceneItems.Any(i => i.IsRevitScene && i.IsSelected);

            await revit.RunAsync(
                app =>
                {
                    Autodesk.Revit.DB.Document? doc = app.ActiveUIDocument?.Document;
                    if (doc is null) return;

                    View? referenceView = doc.GetElement(global::Revit.Utilities.Revit.RevitIdHelper.FromLong(workingViewId)) as View;
                    if (referenceView is null) return;

                    Warp.Import.Importer.ApplySceneSelection(
                        referenceView,
                        doc,
                        selectedIds,
                        includeRevit,
                        _settings.Preferences.UseRevitScene,
                        refreshUi: true,
                        previewAnalysisMode: _analysisDisplay.GlobalAnalysisDisplayMode);

                    app.ActiveUIDocument?.RefreshActiveView();
                });
        }

        private async Task HandleCloseRequestAsync()
        {
            // Close requests are ignored while a cancellation is already running, so teardown is
            // not started twice.
            if (CurrentState == UIState.CancelRequested || _sessionCoordinator.IsCancellationInProgress)
                return;

            if (_loginOrchestrator.IsLoginBridgeRetiring)
                return;

            // This check comes before the export-state checks, so an active login takes its own
            // dialog even during export states.
            if (RequiresWelcomeGate && _loginOrchestrator.IsLoggingIn)
            {
                if (await _messageService.ShowAsync(VisualLightingDialogs.AuthInProgress()) == ContentDialogResult.Primary)
                    _loginOrchestrator.CancelLogin();
                return;
            }

            if (CurrentState == UIState.PreparingExport
                || CurrentState == UIState.WaitingForAuth
                || CurrentState == UIState.ExportingProject)
            {
                // On confirmation the session token is cancelled first, then the session is
                // discarded. Any other answer leaves the export running.
                if (await _messageService.ShowAsync(VisualLightingDialogs.ExportInProgress()) == ContentDialogResult.Primary)
                {
                    _sessionCts?.Cancel();
                    await DiscardSessionAsync();
                }
                return;
            }

            if (HasSessionDocument)
            {
                // Primary applies the session through Closing and resets ImportState, Secondary
                // discards it, and any other result leaves the session as it was.
                var result = await _messageService.ShowAsync(VisualLightingDialogs.PendingChangesUnapplied());
                if (result == ContentDialogResult.Primary)
                {
                    await Closing();
                    ImportState = ImportState.None;
                }
                else if (result == ContentDialogResult.Secondary)
                {
                    await DiscardSessionAsync();
                }
                return;
            }

            // With no session document, confirming keeps a saved designer document if one exists.
            // Otherwise it discards.
            if (await _messageService.ShowAsync(VisualLightingDialogs.VlRunningNoDoc(HasSavedDesignerDocument)) == ContentDialogResult.Primary)
            {
                if (HasSavedDesignerDocument)
                    await CloseSessionKeepSavedAsync();
                else
                    await DiscardSessionAsync();
            }
        }

        private async Task CancelSessionAsync(bool loadDesignerDocument, bool clearSavedSessionState)
        {
            // LaunchPreparationWaitLimit bounds how long the coordinator waits for launch
            // preparation before cancelling.
            await _sessionCoordinator.CancelAsync(
                new SessionCancellationHandler(this, loadDesignerDocument),
                clearSavedSessionState,
                LaunchPreparationWaitLimit);
        }

        [RelayCommand(CanExecute = nameof(IsCardClickable))]
        private async Task LaunchVisualFromCardAsync()
        {
            // The guard inside the body means a direct call while the card is not clickable still
            // does nothing.
            if (!IsCardClickable) return;
            await LaunchVisualAsync();
        }

        [RelayCommand]
        private async Task ResetFailedLaunchAttemptAsync()
        {
            // ErrorGeneral only resets for a retry. ErrorWhileImporting returns to the launch
            // page, and other states close only when the support button is shown.
            if (CurrentState == UIState.ErrorGeneral)
            {
                ResetFailedLaunchForRetry();
                return;
            }

            if (CurrentState == UIState.ErrorWhileImporting)
                await ReturnToLaunchPageAfterImportErrorAsync();
            else if (ShowEmailSupportButton)
                await Closing();
        }

        private async Task CloseViewTabsAsync(IEnumerable<long> viewIds, string logContext)
        {
            // Negative ids are dropped and duplicates removed. For example, 5, -1, 5, 9 becomes 5,
            // 9, and an empty result skips the Revit call entirely.
            var ids = viewIds.Where(id => id >= 0).Distinct().ToList();
            if (ids.Count == 0) return;

            await revit.RunAsync(
                app =>
                {
                    UIDocument? uiDoc = app.ActiveUIDocument;
                    if (uiDoc is null) return;

                    RevitViewTabCloser.CloseOpenViewTabs(uiDoc, ids, logContext, _logger, true);
                });
        }

        private async Task CancelAndClearSessionAsync()
        {
            // Does not load the designer document, and clears saved session state.
            await CancelSessionAsync(false, true);
        }

        private async Task ApplyDesignerDocumentAndCloseAsync()
        {
            try
            {
                long? phaseId = EffectiveSessionPhaseId;
                // The same phase id is passed for both phase arguments.
                var result = await ImportDesignerDocumentAsync(DesignerDocument, ShouldApplyRevitPhaseIntegration(), phaseId, phaseId);
                await ShowImportWarningsAsync(result.Warnings);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Exception");
                ImportState = ImportState.None;
                EnterFailureState(WorkflowOperation.Import, ex);
                // Keeps the failure state on screen for four seconds before the finally block
                // tears the session down.
                await Task.Delay(4000);
            }
            finally
            {
                // Runs after both success and failure: the session is torn down, the UI refreshed,
                // and page data reloaded with false.
                TearDownSession(true);
                RefreshUI();
                _initTask = InitializePageDataAsync(false);
            }
        }
    }
}
