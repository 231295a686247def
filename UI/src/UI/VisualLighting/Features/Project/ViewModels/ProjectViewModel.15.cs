/*
 * Handles the guided design-area scope switches, per-type fixture demolition and undemolition in
 * the working phase, soloing one fixture type in the active view, and a fast-path check that skips
 * a full project reload. Revit work runs inside `_revit.RunAsync` callbacks. Outcomes are captured
 * into locals there and applied to the `LightingFixtureItem` only after the callback returns.
 * Visibility toggles are serialized through `_fixtureVisibilityLock` so overlapping requests don't
 * interleave their show and hide passes. The fast path ends the coordinator's load before
 * re-arming active-view monitoring, and disarms itself when monitoring can't be armed.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;

using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Switches the guided design area to the full project.
    /// </summary>
    private async Task UseFullProjectScopeAsync()
    {
        IsGuidedDesignAreaInteracted = true;
        // Level and room selection memory is cleared before the view is switched to the full
        // project, so the earlier selection isn't carried into the reset view.
        ClearLevelsRoomsSelectionMemoryForViewReset();
        await _viewService.SetFullProjectAsync(null);
        SetOrRefreshGuidedScope(GuidedExportScope.FullProject);
    }

    /// <summary>
    /// Switches the guided design area to a section box and prepares it for editing.
    /// </summary>
    private async Task UseSectionBoxScopeAsync()
    {
        IsGuidedDesignAreaInteracted = true;
        // The scope is recorded first, then the section box is prepared, then scope-box options
        // are loaded, each awaited in turn.
        SetOrRefreshGuidedScope(GuidedExportScope.SectionBox);
        await PrepareGuidedSectionBoxForEditingAsync();
        await LoadScopeBoxOptionsAsync();
    }

    /// <summary>
    /// Demolishes a fixture type in the current phase group only.
    /// </summary>
    public async Task<bool> DemolishFixtureInCurrentPhaseAsync(LightingFixtureItem item)
    {
        // A null item makes the null-conditional yield null, which is not `true`, so both a null
        // item and a missing family type id return false.
        if (item?.FamilyTypeId.HasValue != true)
            return false;

        var typeId = item.FamilyTypeId.Value;
        // `phaseName` is set inside the callback and doubles as the success flag: it stays null
        // when there is no document, no working phase, or an exception occurs before the phase is
        // found.
        string? phaseName = null;
        var verified = false;

        _logger.LogDebug("[Fixtures] Demolish requested for '{Family}' (typeId={TypeId})", item.FamilyName, typeId);

        try
        {
            await _revit.RunAsync(uiApp =>
            {
                var revitDoc = uiApp.ActiveUIDocument?.Document;
                if (revitDoc == null)
                {
                    _logger.LogDebug("[Fixtures] Demolish aborted: no active document");
                    return;
                }

                Phase? phase = null;
                // The working phase is resolved inside a transaction that is always rolled back,
                // so nothing the lookup touches is kept. If `Start` does not report `Started`,
                // `phase` stays null and the demolish aborts.
                using (var t = new Transaction(revitDoc, "Find phase for demolish"))
                {
                    if (t.Start() == TransactionStatus.Started)
                    {
                        phase = _instanceService.ResolveWorkingPhase(revitDoc);
                        t.RollBack();
                    }
                }

                if (phase == null)
                {
                    _logger.LogDebug("[Fixtures] Demolish aborted for '{Family}': no working phase found", item.FamilyName);
                    return;
                }

                phaseName = phase.Name;
                // The returned count is only logged. The item's `DemolishedInstanceCount` is taken
                // from `item.InstanceCount` instead.
                var count = _instanceService.DemolishInstancesInPhase(revitDoc, typeId, phase.Id);
                _logger.LogDebug("[Fixtures] Demolish result for '{Family}': {Count} instance(s) updated in phase '{Phase}'",
                    item.FamilyName, count, phaseName);
                verified = _instanceService.VerifyInstanceDemolishedInPhase(revitDoc, typeId, phase.Id);
                if (verified)
                    _logger.LogDebug("[Fixtures] Verification passed for '{Family}' in phase '{Phase}'", item.FamilyName, phaseName);
            });

            // The item is marked demolished whenever a working phase was found, even if zero
            // instances changed or verification failed.
            if (phaseName != null)
            {
                item.DemolishedPhaseName = phaseName;
                item.DemolishedInstanceCount = item.InstanceCount;
            }

            if (!verified)
                _logger.LogWarning("[Fixtures] Demolished phase verification failed for '{Family}'", item.FamilyName);

            // A failed verification only logs a warning and still returns true.
            return phaseName != null;
        }
        catch (Exception ex)
        {
            // `phaseName` may be null here if the failure happened before the phase was resolved.
            _logger.LogError(ex, "[Fixtures] Failed to mark '{Family}' demolished in phase '{Phase}'", item.FamilyName, phaseName);
            return false;
        }
    }

    /// <summary>
    /// Clears working-phase demolition for this fixture type so instances show as new.
    /// </summary>
    public async Task<bool> UndemolishFixtureAsync(LightingFixtureItem item)
    {
        if (item?.FamilyTypeId.HasValue != true)
            return false;

        var typeId = item.FamilyTypeId.Value;
        _logger.LogDebug("[Fixtures] Undemolish requested for '{Family}' (typeId={TypeId})", item.FamilyName, typeId);

        try
        {
            var changed = false;
            await _revit.RunAsync(uiApp =>
            {
                var revitDoc = uiApp.ActiveUIDocument?.Document;
                if (revitDoc == null)
                {
                    _logger.LogDebug("[Fixtures] Undemolish aborted: no active document");
                    return;
                }
                changed = _instanceService.UndemolishInstancesInWorkingPhase(revitDoc, typeId);
            });

            // The item is left untouched when there is no active document or the service reports
            // that nothing changed.
            if (!changed)
                return false;

            // Replacement and demolition state are both cleared, so the item reads as an
            // unreplaced, non-demolished type.
            item.IsReplaced = false;
            item.ReplacementSortLabel = null;
            item.DemolishedPhaseName = null;
            item.DemolishedInstanceCount = 0;
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Fixtures] Failed to undemolish '{Family}'", item.FamilyName);
            return false;
        }
    }


    /// <summary>
    /// Shows the geometry of a fixture type in the floor plan and optionally isolates all other geometry.
    /// Must NOT be run inside a Revit transaction because it starts several.
    /// </summary>
    public async Task ShowFixtureInViewAsync(LightingFixtureItem item, bool target)
    {
        if (item.FamilyTypeId == null) return;

        // Only one visibility toggle runs at a time. The lock is released in `finally` even when
        // the Revit call throws.
        await _fixtureVisibilityLock.WaitAsync();
        try
        {
            var typeId = item.FamilyTypeId.Value;
            // Every other item with a type id is collected from the in-memory list before entering
            // Revit. The list is used only when `target` is true.
            var hiddenTypeIds = _allLightingFixtureItems
                .Where(i => i.FamilyTypeId.HasValue && i.FamilyTypeId.Value != typeId)
                .Select(i => i.FamilyTypeId!.Value)
                .ToList();

            await _revit.RunAsync(uiApp =>
            {
                var revitDoc = uiApp.ActiveUIDocument?.Document;
                if (revitDoc == null) return;

                // While specific-instance CAD is active, the callback returns without showing or
                // hiding anything.
                if (HasActiveSpecificInstanceCad())
                {
                    _logger.LogInformation(
                        "[Fixtures] Source-family soloing skipped while specific-instance CAD is active; " +
                        "solo uses HighlightOverrides only; LinearArrays preserves fixture hide layers. Typeid = {fixtureTypeId}", 
                        typeId
                        );

                    return;
                }

                var allTypes = _instanceService.FindTypes(revitDoc);
                // For the requested type, only instances whose ids are in `ids` are revealed in
                // the active view.
                var matching = allTypes.Where(t => t.Id == typeId).ToList();
                foreach (var type in matching)
                {
                    var ids = _instanceService.GetInstances(revitDoc, type.Id)
                        .Select(i => i.Id)
                        .ToList();
                    // Source fixture families stay hidden; Linear Arrays own their visibility layer.
                    _categoryVisibility.ShowCategory<FamilyInstance>(
                        new[] { revitDoc.ActiveView }, revitDoc,
                        i => ids.Contains(i.Id), excludeIds: null,
                        revealWithProxies: true);
                }

                // With `target` true, every other type's instances are hidden to isolate this one.
                // With false, other types keep their current visibility.
                if (target)
                {
                    foreach (var hiddenTypeId in hiddenTypeIds)
                    {
                        foreach (var type in allTypes.Where(t => t.Id == hiddenTypeId))
                        {
                            var ids = _instanceService.GetInstances(revitDoc, type.Id)
                                .Select(i => i.Id)
                                .ToList();
                            _categoryVisibility.HideCategory<FamilyInstance>(
                                new[] { revitDoc.ActiveView }, revitDoc,
                                i => ids.Contains(i.Id), excludeIds: null,
                                revealWithProxies: true);
                        }
                    }
                }
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Fixtures] Failed to toggle visibility for '{Family}'", item.FamilyName);
            // On failure, `IsSoloed` is set back to the opposite of `target` on the UI thread, so
            // the toggle doesn't show a state that wasn't applied.
            await UIThread.GetDispatcher().InvokeAsync(() => item.IsSoloed = !target);
        }
        finally
        {
            _fixtureVisibilityLock.Release();
        }
    }

    /// <summary>
    /// Reuses the coordinator's completed snapshot instead of reloading. It ends the load, re-arms
    /// active-view monitoring, and returns true only when monitoring was armed.
    /// </summary>
    private async Task<bool> TryFastPathLoadAsync()
    {
        // `CompletedSnapshot` must be present. Reading `.Value` on an empty nullable throws
        // `InvalidOperationException`.
        var snapshot = _loadCoordinator.CompletedSnapshot!.Value;
        var workingViewId = _viewService.SessionWorkingViewId;

        // Navigation, load and bounds-handoff flags are reset before Revit is called, so they are
        // already reset when the method returns false.
        _isNavigatedAway = false;
        _loadCoordinator.EndLoad();
        _boundsHandoffPending = false;
        var monitoringArmed = false;
        await _revit.RunAsync(uiApp =>
        {
            var uidoc = uiApp.ActiveUIDocument;
            if (uidoc?.Document == null)
                return;

            monitoringArmed = ArmActiveViewMonitoring(uidoc);
        });

        // Monitoring stays unarmed when there is no active document or arming fails. In that case
        // the fast path is disarmed and false is returned.
        if (!monitoringArmed)
        {
            _loadCoordinator.DisarmFastPath();
            return false;
        }
        // Pending fixture reloads are flushed only after monitoring is confirmed armed.
        FlushPendingFixtureReloadAfterProjectLoad();
        _logger.LogDebug(
            "[ViewComposer] LoadAsync fast path: document and active view unchanged, skipped full reload (version={Version})",
            snapshot.CacheVersion);
        return true;
    }
}
