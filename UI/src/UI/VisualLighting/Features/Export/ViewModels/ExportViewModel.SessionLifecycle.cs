using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Warp.BridgeCore;
using Warp.BridgeCore.Models;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Features.Export.ViewModels;

public sealed partial class ExportViewModel
{
    /// <summary>
    /// After a short settle delay, decides whether an observed designer disconnect
    /// cancels the session or counts as a lost bridge connection.
    /// </summary>
    private async Task ReconcileObservedDesignerDisconnectAsync(BridgeManager bridge)
    {
        // The delay lets process-exit and crash flags settle before they are read, so a designer
        // close is not taken for a lost connection.
        await Task.Delay(250);

        // The result is dropped if a newer session replaced this bridge or the state moved past
        // waiting for completion; this stops a late check from overriding a newer state.
        if (!ReferenceEquals(BridgeManager, bridge) ||
            CurrentState != UIState.WaitingForCompletion)
        {
            return;
        }

        var cancelSessionForMissingOutcome = ShouldTreatSessionDisconnectAsCanceled(
            _designerDisconnectObserved,
            bridge.HasOwnedBridgeProcessExited,
            bridge.DidOwnedBridgeProcessCrash);

        _logger.LogDebug(
            $"[BRIDGE] Disconnect reconciliation: designerClosed={_designerDisconnectObserved}, " +
            $"processExited={bridge.HasOwnedBridgeProcessExited}, " +
            $"processCrashed={bridge.DidOwnedBridgeProcessCrash}, cancelSession={cancelSessionForMissingOutcome}.");

        if (!cancelSessionForMissingOutcome)
        {
            EnterBridgeConnectionLostState("The WarpBridge connection was lost while the project was open in Visual Lighting.");
            return;
        }

        // Designer closed without sending objects - user opted out of export.
        // No payload to send back; just reset state and tear down the session.
        _logger.LogInformation("[BRIDGE] Designer closed without returning a WarpDesignerDocument; treating session as canceled.");
        // A canceled session tears down and reloads page data, unlike the lost-connection path,
        // which keeps the error state on screen.
        TearDownSession(false);
        _initTask = InitializePageDataAsync(false);
    }

    /// <summary>
    /// Refreshes the user-facing guided-bounds summary.
    /// </summary>
    private async Task RefreshGuidedBoundsSummaryAsync(bool isSectionBoxActive)
    {
        try
        {
            // Errors are logged and swallowed so a bounds change never fails the caller.
            await osk.RefreshGuidedBoundsSummaryFromCurrentViewAsync(isSectionBoxActive);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "[GuidedExport] Failed to refresh summary after bounds change");
        }
    }

}
