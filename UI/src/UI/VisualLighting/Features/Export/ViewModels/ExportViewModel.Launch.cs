using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Turbolift;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Failures;
using VisualRevitAddin.Core.Visual;
using UI.VisualLighting.Helpers;
using Warp.BridgeCore.Models;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// Launch and session-ending steps the partial files call and no file declared. Where a version
/// named a step that another version wrote under another name, the name points at the written one.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>Shows Visual® Lighting once the launch is prepared: the session launch.</summary>
    private Task OnShow() => LaunchAsync();

    /// <summary>The launch card's launch (file-version, sign-in, working-view and running checks first).</summary>
    private Task<bool> LaunchVisualAsync() => LaunchFromCardAsync();

    /// <summary>
    /// Launches again after the blocking Visual® Lighting session was closed, through the same
    /// gates as a click on the card (sign-in, licence, file version).
    /// </summary>
    [RelayCommand]
    private async Task<bool> RetryVisualLaunch() => IsCardClickable && await LaunchFromCardAsync();

    /// <summary>The project and an eligible 3D source view are there (else the launch stops).</summary>
    private Task<bool> EnsureSelectedExportViewAsync(CancellationToken ct) => EnsureVisualLightingLaunchAllowedAsync(ct);

    /// <summary>Applies the pending designer changes, then closes the session.</summary>
    private Task Closing() => ApplyDesignerDocumentAndCloseAsync();

    /// <summary>Ends the session and drops its saved state.</summary>
    private Task DiscardSessionAsync() => CancelAndClearSessionAsync();

    /// <summary>Start-over confirmed: the session and its saved state are dropped.</summary>
    private void DiscardSession() => DiscardSessionAsync().FireAndForget(_logger, nameof(DiscardSession));

    /// <summary>Ends the session but keeps the saved designer document loaded.</summary>
    private Task CloseSessionKeepSavedAsync() =>
        CancelSessionAsync(loadDesignerDocument: true, clearSavedSessionState: false);

    /// <summary>The designer's phase is applied back to Revit when the export followed a phase.</summary>
    private bool ShouldApplyRevitPhaseIntegration() => UsePhasing && EffectiveSessionPhaseId.HasValue;

    /// <summary>
    /// Leaves the preparing-workspace wait for the sign-in gate (its fallback): the session work
    /// stops and the welcome gate shows.
    /// </summary>
    private void ForcePreparingWorkspaceToSignIn(string reason)
    {
        _logger.LogWarning("[LAUNCH] Preparing-workspace fallback triggered ({Reason}); returning to sign-in gate", reason);
        CanForceSignInFromInitializing = false;
        _sessionCts?.Cancel();
        _isInitializingPageData = false;
        Interlocked.Exchange(ref _loadSettingsInFlight, 0);
        WelcomeStage = WelcomeGateStage.NeedsSignIn;
        EnterWelcomeGate();
        NotifyPreparingWorkspaceChanged();
        RefreshUI();
    }

    /// <summary>From the general error back to the launch card, the failed bridge closed.</summary>
    private void ResetFailedLaunchForRetry()
    {
        CloseLaunchBridgeForRetry();
        ClearSurfacedError();
        _lastException = null;
        IsLaunchInProgress = false;
        SoftResetToLaunchPage();
        RefreshUI();
    }

    /// <summary>After a failed import: the session is torn down and the page loads again.</summary>
    private async Task ReturnToLaunchPageAfterImportErrorAsync()
    {
        ImportState = ImportState.None;
        ClearSurfacedError();
        TearDownSession(true);
        RefreshUI();
        _initTask = InitializePageDataAsync(false);
        await _initTask;
    }

    /// <summary>Visual® Lighting already runs outside this session: the launch ends in that failure.</summary>
    private void EnterVisualAlreadyRunningFailure()
    {
        CloseLaunchBridgeForRetry();
        EnterFailureState(
            WorkflowOperation.Export,
            VisualLightingAlreadyRunningException.For(_bridgeLaunchService.IsDesignerProcessRunning));
    }

    /// <summary>The licence the engine answered with at launch becomes the account's licence.</summary>
    private void AdoptLaunchLicenseResult(WarpLicenseResult? licenseResult) =>
        _accountService.ApplyBridgeLicenseResult(licenseResult, authWasInteractive: false);

    /// <summary>Opens the designer window through the session's bridge.</summary>
    private void OpenDesigner()
    {
        BridgeManager?.SendOpenCommand(WarpComponent.DESIGNER, settings.IsConsoleVisible);
    }

    /// <summary>Waits until the designer is connected to the bridge.</summary>
    private static Task WaitForDesignerConnectionAsync(BridgeManager bridge, CancellationToken ct) =>
        bridge.WaitForDesignerConnectedAsync(ct);

    /// <summary>Waits (bounded) for a login bridge that is closing to be gone before a new one starts.</summary>
    private Task DrainRetiringBridgeAsync() => AwaitLaunchPreparationAsync();
}
