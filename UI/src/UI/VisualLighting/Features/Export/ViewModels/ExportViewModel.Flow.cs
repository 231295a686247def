using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Common.Failures;
using UI.VisualLighting.Helpers;
using VisualRevitAddin.Core.Visual;
using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The page's state machine steps no file declared: what each <see cref="UIState"/> shows, the
/// stall watchdog, the settings and designer-document loads, and the reset after a designer
/// disconnect.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>Sets the card's title, status line and buttons for <paramref name="state"/>.</summary>
    private void UpdateUIForState(UIState state)
    {
        if (!IsRevitProjectAvailable)
        {
            TitleText = DesignWithVisualTitle;
            SetStatusText(NoProjectStatusText);
            ResetButtons();
            IsGlowActive = false;
            UpdateNavPagesEnabled();
            return;
        }

        switch (state)
        {
            case UIState.Initializing:
            case UIState.Initialized:
            case UIState.Reset:
                TitleText = DesignWithVisualTitle;
                SetStatusText(RequiresWelcomeGate ? WelcomeGateStatusText : LaunchCardStatusText);
                ResetButtons();
                IsGlowActive = false;
                break;
            case UIState.Opened:
            case UIState.Ready:
                TitleText = DesignWithVisualTitle;
                SetStatusText(RequiresWelcomeGate ? WelcomeGateStatusText : LaunchCardStatusText);
                ResetButtons();
                IsGlowActive = false;
                break;
            case UIState.PreparingExport:
            case UIState.WaitingForAuth:
            case UIState.ExportingProject:
            case UIState.LaunchingDesigner:
            case UIState.TransmittingProject:
                TitleText = ExportingTitle;
                SetStatusText(state switch
                {
                    UIState.WaitingForAuth => "Verifying your license",
                    UIState.ExportingProject => "Exporting the Revit project",
                    UIState.LaunchingDesigner => "Opening Visual® Lighting",
                    UIState.TransmittingProject => "Sending the project to Visual® Lighting",
                    _ => "Preparing the export",
                }, append: true);
                CancelVisible = true;
                ButtonVisible = false;
                DiscardVisible = false;
                IsGlowActive = true;
                break;
            case UIState.WaitingForResponse:
            case UIState.WaitingForCompletion:
                TitleText = "Visual® Lighting is Open";
                SetStatusText("Design in Visual® Lighting, then send the design back to Revit.");
                CancelVisible = true;
                ButtonVisible = false;
                DiscardVisible = false;
                IsGlowActive = true;
                break;
            case UIState.PreviousSessionActiveGate:
                TitleText = DesignWithVisualTitle;
                SetStatusText("Waiting for the previous Visual® Lighting session to close");
                ResetButtons();
                IsGlowActive = false;
                break;
            case UIState.CancelRequested:
                SetStatusText("Canceling", append: true);
                CancelVisible = false;
                IsGlowActive = false;
                break;
            case UIState.ImportingDesignerDoc:
                TitleText = "Applying the Design";
                SetStatusText("Applying the changes from Visual® Lighting to the Revit project");
                ResetButtons();
                IsGlowActive = true;
                break;
            case UIState.Completed:
                TitleText = "Visual® Lighting is Open";
                SetStatusText("Review the design on the Import page.");
                ResetButtons();
                IsGlowActive = false;
                break;
            case UIState.ErrorRecoverable:
            case UIState.ErrorUnrecoverable:
                TitleText = ClosedUnexpectedlyTitle;
                SetStatusText(null);
                ButtonVisible = state == UIState.ErrorRecoverable;
                ButtonText = "Recover";
                CancelVisible = false;
                DiscardVisible = true;
                DiscardText = "Close";
                IsGlowActive = false;
                break;
            case UIState.AuthErrorConnection:
            case UIState.ErrorGeneral:
            case UIState.ErrorWhileImporting:
                TitleText = DesignWithVisualTitle;
                SetStatusText(null);
                ResetButtons();
                IsGlowActive = false;
                break;
        }

        UpdateNavPagesEnabled();
    }

    /// <summary>
    /// Arms the stall watchdog for the wait the page is in (initializing, or preparing the
    /// workspace) and disarms it when the page is in neither.
    /// </summary>
    private void UpdateStallWatchdog()
    {
        var kind = CurrentState == UIState.Initializing
            ? StallKind.Initializing
            : IsPreparingWorkspace ? StallKind.PreparingWorkspace : StallKind.None;
        if (kind == _armedStall)
            return;

        _stallWatchdogCts?.Cancel();
        _stallWatchdogCts?.Dispose();
        _stallWatchdogCts = null;
        _armedStall = kind;
        if (kind == StallKind.None)
            return;

        _stallWatchdogCts = new CancellationTokenSource();
        MonitorStallsAsync(kind, _stallWatchdogCts.Token).FireAndForget(_logger, nameof(MonitorStallsAsync));
    }

    /// <summary>The preparing-workspace fallback is the stall watchdog's second wait.</summary>
    private void UpdatePreparingWorkspaceFallback() => UpdateStallWatchdog();

    /// <summary>The settings load of one page-load generation (the load from Revit).</summary>
    private Task RunExportSettingsLoadAsync(int generation, CancellationToken ct) => LoadFromRevitAsync(generation, ct);

    /// <summary>Reads the saved designer document and export settings from the project (on the Revit thread).</summary>
    private void ReadDesignerDocumentFromStorage(UIApplication application) => ApplyRevit2026Changes(application);

    private void LoadDesignerDocumentFromStorage(UIApplication application) => ApplyRevit2026Changes(application);

    /// <summary>The designer session ended without a result: the session is torn down and the page loads again.</summary>
    private void resetViewModel()
    {
        TearDownSession(false);
        RefreshUI();
        _initTask = InitializePageDataAsync(loadDesignerDocument: false);
    }

    /// <summary>Gives an exiting bridge process a moment to finish, so its exit status is known.</summary>
    private async Task SettleBridgeExitAsync(BridgeManager bridge)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(2);
        while (bridge.IsOwnedBridgeProcessRunning && DateTime.UtcNow < deadline)
            await Task.Delay(ProgressThrottleMs).ConfigureAwait(true);
    }

    /// <summary>Enters the general error with a message of its own (no exception).</summary>
    private void EnterGeneralErrorState(string message, WorkflowOperation operation)
    {
        AuthMessage = message;
        CurrentFailure = WorkflowFailure.Describe(operation, exception: null);
        CurrentState = operation == WorkflowOperation.Import ? UIState.ErrorWhileImporting : UIState.ErrorGeneral;
    }

    /// <summary>Runs <paramref name="work"/> and logs its failure instead of throwing.</summary>
    private async Task RunGuardedAsync(Func<Task> work)
    {
        try
        {
            await work().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[INIT] {Work} failed", work.Method.Name);
        }
    }
}
