/*
 * Checks whether the active 3D view exposes a section box the user can drag. When it does not, and
 * the capture asks for a prepared view, a working view is provisioned and activated, then captured
 * again. Diagnostics are logged for each capture and for each failure. Sync-back stays suppressed
 * for the whole sequence.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using System;
using System.Threading.Tasks;
using Turbolift.WarpClasses;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel
    {
        private async Task CaptureOriginalSectionBoxForDocumentAsync()
        {
            // The using scope spans every await, so suppression lasts until the last capture and
            // log finish.
            using (_syncService.SuppressSyncBack())
            {
                GuidedSectionBoxStateLog result = null;
                await _revit.RunAsync(app =>
                {
                    result = _guidedSectionBoxExperimentService.CaptureActiveViewState(
                        app.ActiveUIDocument?.ActiveView as View3D,
                        system => _logger?.LogInformation(
                            "[GuidedSectionBox] Active view input. {Diagnostics}",
                            system.ToDiagnosticString()));
                });

                // The fallback needs both conditions. A null result fails the second check, so no
                // prepared view is created.
                if (result?.HostSectionBoxUserDraggable != true && result?.ShouldUsePreparedView == true)
                {
                    _logger.LogWarning(
                        "[GuidedSectionBox] Active view could not expose a draggable host section box; creating prepared view. {Diagnostics}",
                        result.ToDiagnosticString());

                    long sourceViewId = -1;
                    await _revit.RunAsync(app =>
                    {
                        Document doc = app.ActiveUIDocument?.Document;
                        sourceViewId = WorkingViewProjectSettings.ResolveCurrentWorkingView3d(doc);
                    });

                    // A negative id from resolution means there is no working 3D view, and the
                    // fallback stops without logging.
                    if (sourceViewId >= 0)
                    {
                        WorkingViewProvisioningResult provisioning = await _workingViewProvisioningService
                            .ProvisionAsync(sourceViewId, -1, _logger, activateOpenView: true);

                        // A second capture happens only when activation succeeded. It reads the
                        // element for sourceViewId rather than the active view.
                        if (provisioning.ActivationSucceeded)
                        {
                            GuidedSectionBoxStateLog preparedResult = null;
                            await _revit.RunAsync(app =>
                            {
                                Document doc = app.ActiveUIDocument?.Document;

                                preparedResult = _guidedSectionBoxExperimentService.CaptureActiveViewState(
                                    doc?.GetElement(RevitIdHelper.FromLong(sourceViewId)) as View3D,
                                    system => _logger?.LogInformation(
                                        "[GuidedSectionBox] Prepared view input. {Diagnostics}",
                                        system.ToDiagnosticString()));
                            });

                            // A second failure is only logged, and there is no further fallback.
                            if (preparedResult?.HostSectionBoxUserDraggable != true)
                            {
                                _logger.LogWarning(
                                    "[GuidedSectionBox] Prepared fallback view still could not expose a draggable host section box. {Diagnostics}",
                                    preparedResult?.ToDiagnosticString() ?? "<no diagnostics>");
                            }
                        }
                    }
                }
            }
        }
    }
}
