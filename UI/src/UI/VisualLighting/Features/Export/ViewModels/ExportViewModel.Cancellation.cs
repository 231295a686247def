/*
 * Export page's handling of session cancellation and Revit document activation.
 * SessionCancellationHandler gives the export cancellation flow access to the view model's private
 * session token, state properties and reload methods. OnDocumentActivated runs inside a Revit
 * request through _requestHandler. It compares the cached working view and source view ids with
 * the newly active view and then does one of four things: reloads export settings, switches back
 * to the working view, adopts the active view, or fully resets the page. View-model state is
 * changed through the UI dispatcher. Small reset helpers bundle the same reload steps for other
 * navigation and document events.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin;
using VisualRevitAddin.Core.Logging;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Features.Export.ViewModels
{
	public sealed partial class ExportViewModel
		: ObservableObject,
		  IRequiresExternalEventInit,
          IExportReferenceViewStateSync,
          IPhasingPolicyContext,
          UI.VisualLighting.Features.Settings.Interfaces.IVisualLightingDataReset,
          IHostDocumentClosingHandler
	{
        /// <summary>
        /// Wraps its owner and exposes selected private operations through the handler interface.
        /// The designer-document flag is fixed at construction and is reused each time
        /// ReinitializeAsync runs.
        /// </summary>
        private sealed class SessionCancellationHandler : IExportSessionCancellationHandler
        {
            private readonly ExportViewModel _owner;
            private readonly bool _loadDesignerDocument;

            public SessionCancellationHandler(ExportViewModel owner, bool loadDesignerDocument)
            {
                _owner = owner;
                _loadDesignerDocument = loadDesignerDocument;
            }

            /// <summary>
            /// Does nothing when no session token exists, so cancelling before a session starts is
            /// harmless.
            /// </summary>
            public void CancelActiveWork() => _owner._sessionCts?.Cancel();

            public void ClearImportState()
            {
                _owner.ImportState = ImportState.None;
            }

            public void TearDownSession() => _owner.TearDownSession(true);

            public void ClearSavedSessionState()
            {
                _owner.ClearSavedSessionState();
            }

            public void EnterCancelRequestedState()
            {
                _owner.CurrentState = UIState.CancelRequested;
            }

            public async Task ReinitializeAsync()
            {
                // The task is stored in _initTask before it is awaited, so other owner code that
                // reads _initTask sees the running initialization.
                _owner._initTask = _owner.InitializePageDataAsync(_loadDesignerDocument);
                await _owner._initTask;
            }

            /// <summary>
            /// Moves to Reset only while the state is still CancelRequested, so a state set by
            /// other code meanwhile is not overwritten.
            /// </summary>
            public void ExitCancelRequestedState()
            {
                if (_owner.CurrentState == UIState.CancelRequested)
                    _owner.CurrentState = UIState.Reset;
            }

            public void RefreshUi() => _owner.RefreshUI();
        }

        /// <summary>
        /// Being async void, this handler has no caller to receive exceptions, so failures from the
        /// request or dispatcher are caught and logged below.
        /// </summary>
        private async void OnDocumentActivated(object? sender, DocumentActivatedEventArgs e)
        {
            try
            {
                await _requestHandler.RunAsync(app =>
                {
                    var doc = app.ActiveUIDocument?.Document;
                    // A cleared id of -1 or a deleted element, or an element that is not a View3D,
                    // leaves wsView null and leads to Case 2 or 3.
                    var wsView = doc?.GetElement(RevitIdHelper.FromLong(_workingViewId)) as View3D;
                    var activeView = app.ActiveUIDocument?.ActiveView as View3D;

                    // Classify the active view so we know how to treat the cached working view.
                    var cachedKind = VisualLightingViewHelper.ClassifyView(activeView);
                    // Despite the cached prefix, cachedKind and the flags derived from it describe
                    // the active view, not the working view.
                    var cachedIsUserOwned = VisualViewKindPolicy.IsUserOwned(cachedKind);
                    // The value falls back to -1 when the active view is not 3D or its id has no
                    // value. For example, a plan view gives activeView null, so activeIdValue is
                    // -1.
                    var activeIdValue = activeView?.Id is ElementId activeId
                        ? RevitIdHelper.GetRevitIdValueOrNull(activeId) ?? -1
                        : -1;
                    var cachedIsRevitSource = cachedKind == VisualLightingViewKind.RevitSource;

                    if (wsView != null)
                    {
                        // Case 1 — cached working view still exists.
                        // If the active view is user-owned, the page stays where the user
                        // went and only reloads the export settings.
                        if (cachedIsUserOwned)
                        {
                            // Dispatcher Invoke is synchronous, so the settings reload is started
                            // before this request lambda returns.
                            UIThread.GetDispatcher().Invoke(() =>
                            {
                                _initTask = LoadExportSettingsAsync();
                            });
                            return;
                        }

                        // The user moved to a different Revit source view: follow the active
                        // view by reloading rather than forcing the previous view back.
                        if (cachedIsRevitSource && activeIdValue != _sourceViewId)
                        {
                            UIThread.GetDispatcher().Invoke(() =>
                            {
                                _initTask = LoadExportSettingsAsync();
                            });
                            return;
                        }

                        // Moved to something else (drafting plan, ceiling plan, etc.);
                        // switching back to the working view is the correct behaviour.
                        try
                        {
                            // This stays inside the Revit request because changing the active view
                            // and reading it into the session need the Revit API context.
                            app.ActiveUIDocument.ActiveView = wsView;
                            if (doc != null)
                                _sessionService.InitializeSessionFromView(wsView, doc);
                        }
                        catch (Exception ex)
                        {
                            // Failure here is only logged, and the page keeps its current state.
                            _logger?.LogWarning(ex, "[REFVIEW] Could not re-activate Visual Lighting View on page return");
                        }

                        return;
                    }

                    // Case 2 — cached working view is missing but a user-owned view is active.
                    // Adopt the active view rather than resetting.
                    if (cachedIsUserOwned)
                    {
                        _logger?.LogInformation(
                            "[REFVIEW] Transient view (id={Id}) no longer exists but VisualCreatedView is active — adopting without reset.",
                            _workingViewId);
                        UIThread.GetDispatcher().Invoke(() =>
                        {
                            // -1 clears the cached working view, so later activations skip Case 1.
                            _workingViewId = -1;
                            _initTask = LoadExportSettingsAsync();
                        });
                        return;
                    }

                    // Case 3 — neither: reset the page and reload it as on a fresh load.
                    _logger?.LogWarning(
                        "[REFVIEW] Cached Visual Lighting View (id={Id}) no longer exists — resetting.",
                        _workingViewId);
                    UIThread.GetDispatcher().Invoke(() =>
                    {
                        _workingViewId = -1;
                        ImportState = ImportState.None;
                        ResetForPageReload();
                        RefreshUI();
                        _initTask = InitializePageDataAsync(true);
                    });
                });

                // Window activation is queued without waiting, and FireAndForget receives the
                // logger and a label for any failure.
                UIThread.GetDispatcher().InvokeAsync(() => UIThread.ActiveWindow?.Activate()).Task
                    .FireAndForget(_logger, "session refresh");
            }
                catch (Exception ex)
            {
                _logger?.LogWarning(ex, "[REFVIEW] Re-activate failed");
            }
        }

        /// <summary>
        /// Like ResetExportDataForCurrentDocument, this only restarts the settings load and keeps
        /// _workingViewId.
        /// </summary>
        private void ResetExportDataIfSessionCompleted()
        {
            _initTask = LoadExportSettingsAsync();
        }

        private void ResetExportDataForCurrentDocument()
        {
            _initTask = LoadExportSettingsAsync();
        }

        /// <summary>
        /// Clearing _workingViewId first makes the next activation treat the old view as gone.
        /// </summary>
        private void ReinitializeForNewDocument()
        {
            _workingViewId = -1;
            _initTask = LoadExportSettingsAsync();
        }

        /// <summary>
        /// Runs the same sequence as Case 3 of OnDocumentActivated: clear ids and import state,
        /// reset, refresh, then fully re-initialize with the designer document.
        /// </summary>
        private void ResetDataForDataNavigation()
        {
            _workingViewId = -1;
            ImportState = ImportState.None;
            ResetForPageReload();
            RefreshUI();
            _initTask = InitializePageDataAsync(true);
        }

        /// <summary>
        /// Flags are cleared before ResetForDocumentUnavailable runs, so that reset sees the
        /// project as unavailable and the session as not completed.
        /// </summary>
        private void ResetDataForDocumentUnavailable()
        {
            IsRevitProjectAvailable = false;
            SessionCompletedFromStorage = false;
            ImportState = ImportState.None;
            ResetForDocumentUnavailable();
        }

    }
}
