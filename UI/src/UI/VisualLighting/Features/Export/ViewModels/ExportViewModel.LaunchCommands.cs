/*
 * Runs a Visual Lighting launch from the export page and keeps the chosen export view in line with
 * Revit. LaunchAsync clears any earlier bridge manager and opens a new cancellation scope. It then
 * waits, up to a time limit, for pending page setup and cleanup, starts the bridge, and checks the
 * license through it. After that it exports the document and view, and opens the designer only if
 * it is not yet connected. Every failure path closes the launch bridge and moves CurrentState to a
 * reset, error or sign-in state, so a retry starts fresh. LaunchStudioAsync gates launches on
 * sign-in and license state, and ApplySelectedViewAsync and ExportWarpDocumentAsync reconcile the
 * selected view with user choice and Revit's active view.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Warp.BridgeCore;
using Warp.BridgeCore.Models;
using VisualRevitAddin.Core.Visual;
using UI.VisualLighting.Features.Export.Application;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// MVVM ViewModel for the Visual Lighting export page.
/// Handles launching the designer, license verification, export and bridge communication.
/// </summary>
public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit,
    IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset,
    IHostDocumentClosingHandler
{
    [RelayCommand]
    public async Task LaunchAsync()
    {
        // Without a Revit project, only the UI is refreshed; no bridge or session state is
        // touched.
        if (!IsRevitProjectAvailable)
        {
            RefreshUI();
            return;
        }

        // Clean slate: throw out the previous manager so we don't accidentally reuse a
        // dead/legacy bridge or fool ourselves into the fast-connect path with stale state.
        if (BridgeManager != null)
        {
            var oldManager = BridgeManager;
            // Handlers are detached before the close, so events from the old manager no longer
            // reach this view model.
            DetachBridgeManagerHandlers(oldManager);
            osd.CloseBridgeManagerIfCurrent(oldManager);
            BridgeManager = null;
        }

        // Fresh cancellation scope for this session - subsequent calls
        // cancel this to abort in-flight bridge setup.
        _sessionCts?.Cancel();
        // The cancel comes before the dispose, so an earlier launch still awaiting its token exits
        // through the OperationCanceledException handler.
        _sessionCts?.Dispose();
        _sessionCts = new CancellationTokenSource();
        // The token is copied locally, so a later launch replacing _sessionCts does not change
        // what this run checks.
        var ct = _sessionCts.Token;

        SendToDesignerYet = false;
        ClearSurfacedError();
        WarpDocument = null;

        if (ImportState != ImportState.None) ImportState = ImportState.None;

        osu.RefreshSignedInState();

        // Going through Reset first makes the move to Initializing a real change even when the
        // state was already Initializing.
        CurrentState = UIState.Reset;
        CurrentState = UIState.Initializing;

        try
        {
            // The pending init task is taken and cleared, so only this launch awaits it.
            var pendingInit = _initTask;
            _initTask = null;
            if (pendingInit is not null && !pendingInit.IsCompleted)
            {
                var delayTask = Task.Delay(LaunchPreparationWaitLimit, ct);
                if (await Task.WhenAny(pendingInit, delayTask) == delayTask)
                {
                    // The delay shares the token, so a cancel also ends it early; this check then
                    // turns that case into cancellation rather than a timeout.
                    ct.ThrowIfCancellationRequested();
                    await ForceInitializingToSignInAsync("page initialization timeout");
                    return;
                }
                // Awaiting the finished task rethrows any failure from page setup into the
                // handlers below.
                await pendingInit;
                ct.ThrowIfCancellationRequested();
            }

            var cleanupTask = _sessionCoordinator.DrainCleanupAsync(ct);
            // Same time-limited wait as above, applied to draining session cleanup.
            if (await Task.WhenAny(cleanupTask, Task.Delay(LaunchPreparationWaitLimit, ct)) != cleanupTask)
            {
                ct.ThrowIfCancellationRequested();
                await ForceInitializingToSignInAsync("cleanup timeout");
                return;
            }
            await cleanupTask;
            ct.ThrowIfCancellationRequested();

            // A false result ends the launch without entering a failure state.
            if (!await EnsureSelectedExportViewAsync(ct))
            {
                return;
            }

            osd.ValidateInstallation();

            // A stale manager is cleared before the running-process check and again before a
            // manager is ensured.
            ClearStaleBridgeManagerIfNeeded();
            if (osd.IsAnyVisualLightingProcessRunning)
            {
                EnterVisualAlreadyRunningFailure();
                return;
            }

            ClearStaleBridgeManagerIfNeeded();
            var showConsole = osf.IsConsoleVisible;
            BridgeManager = osd.EnsureBridgeManager(
                showConsole,
                UIThread.GetBridgeCallbackDispatcher(),
                false,
                BridgeStartupMode.Session);
            // RPC handlers and events are wired before the connection wait, so no early bridge
            // message is missed.
            RegisterBridgeRpcHandlers(BridgeManager);
            AttachBridgeManagerHandlers(BridgeManager);
            await WaitForBridgeConnectionAsync(BridgeManager, ct);

            CurrentState = UIState.WaitingForAuth;

            var installerVersion = Turbolift.Utilities.InstallerVersion().ToString();
            // The license query needs the connected bridge, so it comes after the connection wait.
            var licenseResult = await BridgeManager.GetLicenseAsync(
                installerVersion,
                false,
                ct);

            // For an unauthorized result, a displayable rejection returns to the launch page. Any
            // other result keeps its message and shows a connection error. In both cases the
            // result is still adopted.
            if (!AccountService.IsEngineAuthorizedLicenseResult(licenseResult))
            {
                CloseLaunchBridgeForRetry();

                if (AccountService.IsDisplayableRejectedLicenseResult(licenseResult))
                {
                    CurrentState = UIState.Reset;
                }
                else
                {
                    _licenseVerificationDetail = AccountService.GetLicenseResultMessage(licenseResult);
                    CurrentState = UIState.AuthErrorConnection;
                }
                AdoptLaunchLicenseResult(licenseResult);
                return;
            }

            CurrentState = UIState.ExportingProject;

            AdoptLaunchLicenseResult(licenseResult);

            if (osu.IsSignedIn)
            {
                // When signed in, the export waits one second; the wait can be cancelled.
                await Task.Delay(1000, ct);
            }

            // The document export runs before the view export.
            await ExportWarpDocumentAsync(ct);
            await ExportViewAsync(ct);

            if (BridgeManager is not null)
            {
                CurrentState = UIState.LaunchingDesigner;
                // Handlers may clear BridgeManager during the awaits above; a null manager
                // compares unequal to false, so the designer is not opened.
                if (BridgeManager?.IsDesignerConnected == false)
                {
                    OpenDesigner();
                    await WaitForDesignerConnectionAsync(BridgeManager, ct);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // User navigated away mid-flight - cleanup already ran, just stop.
            _logger.LogInformation("Session cancelled by user");
        }
        catch (ExportViewUnavailableException ex)
        {
            _logger.LogWarning(ex, "[EXPORT] Selected export view became unavailable.");
            CloseLaunchBridgeForRetry();
            // The bridge is closed before the dialog, so no session stays open while the user
            // reads it.
            await ShowExportViewUnavailableDialogAsync();
            SoftResetToLaunchPage();
            // Settings reload into _initTask, so the next launch waits for it before continuing.
            _initTask = LoadExportSettingsAsync();
        }
        catch (Autodesk.Revit.Exceptions.ExternalApplicationException ex)
        {
            // The three handlers differ only in the log message. The more specific Revit exception
            // must be caught before its base type.
            _logger.LogError(ex, "Add-In Exception");
            await osz.ReportExportExceptionAsync(ex);
            CloseLaunchBridgeForRetry();
            EnterFailureState(WorkflowOperation.Export, ex);
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException ex)
        {
            _logger.LogError(ex, "Revit Exception");
            await osz.ReportExportExceptionAsync(ex);
            CloseLaunchBridgeForRetry();
            EnterFailureState(WorkflowOperation.Export, ex);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception");
            await osz.ReportExportExceptionAsync(ex);
            CloseLaunchBridgeForRetry();
            EnterFailureState(WorkflowOperation.Export, ex);
        }
    }

    /// <summary>
    /// Gates a Studio launch: starts sign-in while the welcome gate is shown
    /// and blocks the launch while the license gate is active.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanLaunchStudio))]
    private async Task<bool> LaunchStudioAsync()
    {
        if (RequiresWelcomeGate)
        {
            // While the welcome gate is up, sign-in starts and the launch is refused.
            await osu.LogInAsync();
            return false;
        }

        if (IsLicenseGate)
        {
            _logger.LogWarning("[LAUNCH] Launch blocked: license gate is active");
            return false;
        }

        // Only an allowed launch hides the sign-in success bar.
        ShowSignInSuccessInfoBar = false;
        return true;
    }

    /// <summary>
    /// When the user picks a different view in the dropdown, asks for confirmation
    /// before switching. A rejected switch restores the previous selection.
    /// </summary>
    private async Task ApplySelectedViewAsync(Autodesk.Revit.DB.View? value)
    {
        if (!await osm.ConfirmSwitchAsync())
        {
            RestoreSelectedViewAfterRejectedSelection();
            return;
        }

        // The working view is activated before the new selection is applied.
        await osm.ActivateWorkingViewAsync();
        ApplyViewSelection(value);
    }

    /// <summary>
    /// Reconciles the view dropdowns with Revit's active view.
    /// </summary>
    public async Task ExportWarpDocumentAsync(CancellationToken ct = default)
    {
        // With no selection, -1 stands in, so any resolved view counts as a change. Both ids are
        // read before RunAsync, so the comparison uses the values from the time of the call.
        var existingSelectionId = SelectedView?.ElementId ?? -1L;
        var currentSourceViewId = _sourceViewId;
        try
        {
            await revit.RunAsync(uiapp =>
            {
                var doc = uiapp.ActiveUIDocument.Document;
                var resolvedView = ResolveActiveView(doc, existingSelectionId);
                // Views reload when either the dropdown selection or the source view differs from
                // the resolved view. For example, a selection of 10 with a resolved view of 12
                // triggers a reload.
                if (resolvedView is not null &&
                    (existingSelectionId != resolvedView.Id.Value ||
                     currentSourceViewId != resolvedView.Id.Value))
                {
                    _logger.LogInformation(
                        "Active view changed from Revit {ActiveViewId} ({ActiveViewName}) to {ResolvedViewId} ({ResolvedViewName}). Reconciling view/sun state.",
                        existingSelectionId,
                        SelectedView?.Name ?? "Revit active view",
                        resolvedView.Id.Value,
                        resolvedView.Name);
                    // The flag is set before LoadExportViews, so the reload can put the focus on
                    // the export view selection.
                    focusExportViewSelectionOnInit = true;
                    LoadExportViews(resolvedView.Id.Value);
                }

            });
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so LaunchAsync goes on to ExportViewAsync even when
            // this refresh fails.
            _logger?.LogError(ex, "Failed to refresh view dropdowns from Revit");
        }
    }
}
