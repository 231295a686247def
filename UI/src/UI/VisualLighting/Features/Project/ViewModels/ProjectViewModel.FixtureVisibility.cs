/*
 * Handles per-family show, hide, demolish and undemolish actions from the fixture list. Each
 * action updates the matching FixtureItems row on the calling side and queues work on the
 * FixtureVisibilityHide external event. That work finds the lighting fixture instances of the
 * family type and changes them inside a Revit transaction. Demolishing writes the demolition phase
 * on each instance when UsePhasing is on and a workflow phase resolves; otherwise it marks the
 * instances through LuminaireStorage as excluded and hides them. Undemolishing clears the phase
 * and the stored label and resets related flags, and both directions go through
 * DemolishFixtureType.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.ViewManagement;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using System.Collections.Concurrent;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel
{
    /// <summary>
    /// Shows or hides the instances of one family type in a 3D view; only the first row with that
    /// type is updated here.
    /// </summary>
    public void SetFixtureFamilyInstanceVisibility(long typeId, bool visible)
    {
        var target = visible;
        // Stays empty unless a family is being shown while other rows are hidden or demolished;
        // the queued work reads it only when it has to re-enable the category.
        var hiddenTypeIds = new List<long>();

        // Update the affected row only.
        var item = FixtureItems.FirstOrDefault(i => i.FamilyTypeId == typeId);
        // If no row has the type, the Revit instances are still toggled and the transaction label
        // falls back to the type id.
        if (item is not null)
        {
            // Set the row inside the suppress scope so the toggle handler does not re-enter.
            using (SuppressScope.Begin(
                () => _suppressFixtureVisibilityToggle,
                v => _suppressFixtureVisibilityToggle = v))
            {
                item.IsVisible = target;
            }

            // When showing a family while other families are hidden or demolished, remember
            // their types so they stay hidden if the Lighting Fixtures category has to be re-enabled.
            if (target && FixtureItems.Any(i =>
                    i != item
                    && i.FamilyTypeId.HasValue
                    && (!i.IsVisible || (!UsePhasing && i.IsDemolished))))
            {
                // Takes every typed row that is hidden, or demolished while UsePhasing is off;
                // with rows of type 10 hidden, type 20 demolished and type 30 being shown, phasing
                // off, the list is [10, 20].
                hiddenTypeIds = FixtureItems
                    .Where(i => i.FamilyTypeId.HasValue
                                && (!i.IsVisible || (!UsePhasing && i.IsDemolished)))
                    .Select(i => i.FamilyTypeId!.Value)
                    .ToList();
            }
        }

        ExternalEvents.ExternalEvents.FixtureVisibilityHide.SetWork(application =>
        {
            var uiDoc = application.ActiveUIDocument;
            var doc = uiDoc?.Document;
            if (doc is null || uiDoc is null) return;

            var activeView = GetFixtureVisibilityView(uiDoc);
            // Only a 3D view is acted on; any other view, or none, ends the work.
            if (activeView is not View3D view3D) return;

            var catId = RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures);
            // The category state is read before the transaction because it decides both the early
            // exit and the re-enable step.
            var categoryIsHidden = view3D.GetCategoryHidden(catId);

            var fixtureInstances = ElementCollectors.GetLightingFixtureInstances(doc);
            var instanceIds = fixtureInstances
                .Where(fi => fi.GetTypeId() is { } fiTypeId && RevitIdHelper.GetRevitIdValue(fiTypeId) == typeId)
                .Select(fi => fi.Id)
                .ToList();

            // When the category is hidden the transaction still runs even with no instances of
            // this type, so showing can switch the category back on.
            if (instanceIds.Count == 0 && !categoryIsHidden) return;

            // Gives for example "Show Pendant" for a named row, or "Hide TypeId 42" when no row
            // matched.
            var txLabel = (target ? "Show" : "Hide") + " " + (item?.FamilyName ?? $"TypeId {typeId}");
            RevitTransaction.Run(doc, txLabel,
                () =>
                {
                    // Switching the category on would reveal every lighting fixture, so the types
                    // collected in hiddenTypeIds are hidden element by element in the same
                    // transaction, before this family is unhidden.
                    if (target && categoryIsHidden)
                    {
                        view3D.SetCategoryHidden(catId, false);
                        if (hiddenTypeIds.Count > 0)
                        {
                            var idsToRehide = fixtureInstances
                                .Where(fi => hiddenTypeIds.Contains(
                                    fi.GetTypeId() is { } fiTypeId ? RevitIdHelper.GetRevitIdValue(fiTypeId) : -1L))
                                .Select(fi => fi.Id)
                                .ToList();
                            if (idsToRehide.Count > 0)
                                view3D.HideElements(idsToRehide);
                        }
                    }

                    // Only the instances of this type are unhidden or hidden here; other families
                    // are not touched outside the re-enable step.
                    if (instanceIds.Count > 0)
                    {
                        if (target)
                            view3D.UnhideElements(instanceIds);
                        else
                            view3D.HideElements(instanceIds);
                    }
                }, logger: _logger);
        });
    }

    public void DemolishFixtureFamily(long typeId)
    {
        DemolishFixtureType(typeId, demolish: true);
    }

    public void UndemolishFixtureFamily(long typeId)
    {
        DemolishFixtureType(typeId, demolish: false);
    }

    /// <summary>
    /// Does nothing when no row has the type. The row flags are set right after queueing, whatever
    /// the queued work later finds in the document.
    /// </summary>
    private void DemolishFixtureType(long typeId, bool demolish)
    {
        var item = FixtureItems.FirstOrDefault(i => i.FamilyTypeId == typeId);
        if (item is null) return;

        if (demolish)
        {
            // phaseName and verified are written by the queued work; the log calls after SetWork
            // read whatever they hold at that moment, which is an empty string and false until
            // that work has run.
            var phaseName = string.Empty;
            var verified = false;

            ExternalEvents.ExternalEvents.FixtureVisibilityHide.SetWork(application =>
            {
                var uiDoc = application.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc is null) return;

                // resolvedPhase is a pair of phase id and phase name, or null when
                // TryResolveWorkflowPhaseForLighting finds none.
                var resolvedPhase = TryResolveWorkflowPhaseForLighting(doc, uiDoc?.ActiveView);
                // «Используя фазы Revit»: записывать фазу сноса, только пока инструмент фаз включён;
                // выключенный «обход» (UsePhasing=false) не трогает активную фазу —
                // сносим через VL-теги.
                var useRevitDemolition = UsePhasing && resolvedPhase.HasValue;

                var fixtures = ElementCollectors.GetLightingFixtureInstances(doc)
                    .Where(fi => fi.GetTypeId() is { } fiTypeId && RevitIdHelper.GetRevitIdValue(fiTypeId) == typeId)
                    .ToList();

                // With no matching instances only the warning is logged; no transaction, hide,
                // refresh or verification runs.
                if (fixtures.Count == 0)
                {
                    _logger.LogWarning(
                        "[Fixtures] Demolish: no Revit instances found for typeId={TypeId} '{Family}'",
                        typeId, item.FamilyName);
                    return;
                }

                // Without Revit demolition the phase name becomes "Visual Lighting" and the id
                // stays invalid; the id is written only on the Revit path.
                phaseName = useRevitDemolition ? resolvedPhase!.Value.Item2 : "Visual Lighting";
                var phaseElementIdForWrite = useRevitDemolition
                    ? RevitIdHelper.FromLong(resolvedPhase!.Value.Item1)
                    : ElementId.InvalidElementId;
                var phaseWriteCount = 0;
                var phaseSkippedReadOnly = 0;
                var phaseSkippedMissingParam = 0;

                RevitTransaction.Run(doc, "Demolish " + item.FamilyName, () =>
                {
                            // Every instance gets the exported status, an export-excluded flag
                            // that is true only on the non-phase path, and the row's VlLabel when
                            // it is not blank.
                            foreach (var fi in fixtures)
                            {
                                LuminaireStorage.StoreExportedStatusForLightingFixtureFamily(fi, true);
                                LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(
                                    fi, excluded: !useRevitDemolition);

                                if (!string.IsNullOrWhiteSpace(item.VlLabel))
                                    LuminaireStorage.StoreRevitLuminaireLabelForLightingFixtureFamily(fi, item.VlLabel);

                                // A missing or read-only PHASE_DEMOLISHED parameter is counted and
                                // skipped; continue skips only the phase write, since it is the
                                // last step of the loop body.
                                if (useRevitDemolition)
                                {
                                    var hp = fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                                    if (hp is null)
                                    {
                                        phaseSkippedMissingParam++;
                                        continue;
                                    }

                                    if (hp.IsReadOnly)
                                    {
                                        phaseSkippedReadOnly++;
                                        continue;
                                    }

                                    hp.Set(phaseElementIdForWrite);
                                    phaseWriteCount++;
                                }
                            }
                }, logger: _logger, useWarningSwallower: true);

                // Hide excluded (VL-demolished) fixtures in the active view so the toggle feels instant.
                if (!UsePhasing)
                {
                    var activeView = GetFixtureVisibilityView(uiDoc);
                    if (activeView is not null)
                    {
                        try
                        {
                            var visualOwnedTypeCache = new Dictionary<long, bool>();
                            // Scans all lighting fixture instances, not only this type, so every
                            // still-visible instance that IsFixtureDemolished reports is hidden in
                            // a second transaction.
                            var demolishedIds = ElementCollectors.GetLightingFixtureInstances(doc)
                                .Where(fi => IsFixtureDemolished(fi, visualOwnedTypeCache))
                                .Where(fi => !fi.IsHidden(activeView))
                                .Select(fi => fi.Id)
                                .ToList();
                            if (demolishedIds.Count > 0)
                                RevitTransaction.Run(doc, "Hide Excluded Lighting Fixtures",
                                    () => activeView.HideElements(demolishedIds),
                                    logger: _logger);
                        }
                        catch (Exception ex)
                        {
                            // The error is logged and not rethrown, so the logging, refresh and
                            // verification below still run.
                            _logger.LogError(ex, "[Fixtures] Failed to hide excluded lighting fixtures in the active view");
                        }
                    }
                }

                if (useRevitDemolition)
                {
                    // Zero writes gives a warning; a partial write, such as 3 of 5 with 2
                    // read-only, gives only a debug message.
                    if (phaseWriteCount == 0)
                    {
                        _logger.LogWarning(
                            "[Fixtures] Demolish PHASE_DEMOLISHED: wrote 0/{Count} instances for '{Family}' (missingParam={Miss}, readOnly={Ro}); transaction used failure swallower like import DemolishLuminaires",
                            fixtures.Count,
                            item.FamilyName,
                            phaseSkippedMissingParam,
                            phaseSkippedReadOnly);
                    }
                    else if (phaseSkippedReadOnly > 0 || phaseSkippedMissingParam > 0)
                    {
                        _logger.LogDebug(
                            "[Fixtures] Demolish PHASE_DEMOLISHED: wrote {Ok}/{Total} for '{Family}' (missingParam={Miss}, readOnly={Ro})",
                            phaseWriteCount,
                            fixtures.Count,
                            item.FamilyName,
                            phaseSkippedMissingParam,
                            phaseSkippedReadOnly);
                    }
                }

                uiDoc?.RefreshActiveView();

                // On the Revit path every instance's PHASE_DEMOLISHED must hold the resolved phase
                // id; otherwise every instance must pass IsMarkedDeletedByVisual. The list is not
                // empty here, since an empty one returned earlier.
                verified = useRevitDemolition
                    ? fixtures
                        .Select(fi => fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId())
                        .All(id => id is not null
                                   && id != ElementId.InvalidElementId
                                   && RevitIdHelper.GetRevitIdValueOrNull(id) == resolvedPhase!.Value.Item1)
                    : fixtures.All(LuminaireEligibility.IsMarkedDeletedByVisual);
            });

            // Set on the calling side right after queueing, so the row shows demolished and hidden
            // even if no instances were found.
            item.IsDemolished = true;
            item.IsVisible = false;
            // Branches on UsePhasing alone, not on whether a phase resolved.
            if (UsePhasing)
            {
                _logger.LogInformation(
                    "Demolished fixture typeId={TypeId} ({Family}) via PHASE_DEMOLISHED in phase '{Phase}' — verified={Result}",
                    typeId, item.FamilyName, phaseName, verified);
            }
            else
            {
                _logger.LogInformation(
                    "Demolished fixture typeId={TypeId} ({Family}) via VL_LabelOverride=PHASE_DEMOLISHED (exported as VL)",
                    typeId, item.FamilyName);

                _logger.LogInformation(
                    "VL Excluded fixture typeId={TypeId} ({Family}) — verified={Result}",
                    typeId, item.FamilyName, verified);
            }
        }
        else
        {
            ExternalEvents.ExternalEvents.FixtureVisibilityHide.SetWork(application =>
            {
                var uiDoc = application.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc is null) return;

                // Undemolish reads no phasing setting: it matches instances by type and clears the
                // markers of both demolition paths.
                var fixtures = ElementCollectors.GetLightingFixtureInstances(doc)
                    .Where(fi => fi.GetTypeId() is { } fiTypeId && RevitIdHelper.GetRevitIdValue(fiTypeId) == typeId)
                    .ToList();

                if (fixtures.Count == 0)
                {
                    _logger.LogWarning(
                        "[Fixtures] Undemolish: no Revit instances found for typeId={TypeId} '{Family}'",
                        typeId, item.FamilyName);
                    return;
                }

                RevitTransaction.Run(doc, "Undemolish " + item.FamilyName, () =>
                {
                    foreach (var fi in fixtures)
                    {
                        var phaseParam = fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                        // The phase is cleared only where the parameter exists and is writable;
                        // other instances keep their value.
                        if (phaseParam is not null && !phaseParam.IsReadOnly)
                        {
                            phaseParam.Set(ElementId.InvalidElementId);
                        }

                        // Exported status goes back to true; in the light-return reset below, the
                        // type id falls back to 0 and the family name to an empty string when the
                        // instance has no type or symbol.
                        LuminaireStorage.StoreExportedStatusForLightingFixtureFamily(fi, true);
                        // Remove the saved VL label (VL_LabelOverride == VL_visual_lighting)
                        // so the fixture returns to the neutral "no label" state; this is a
                        // no-op when the parameter does not exist.
                        LuminaireStorage.ClearRevitLuminaireLabelForLightingFixtureFamily(fi);
                        // Clear light-return demolition flag (T) on all families of the same physical type so
                        // undemolishing restarts T, clears the import pill, and enables warp/calibrate again.
                        LuminaireStorage.ResetLightReturnFlagOnPhysicalType(doc,
                            fi.GetTypeId()?.Value ?? 0L,
                            fi.Symbol?.FamilyName ?? string.Empty);
                        // Purple help-return flow (N) leaves pill-part-2 G as KeyValue only; demolish sets VL_LabelOverride
                        // and flips export off, so undemolish must bring the statement back to "yes" for this view.
                        if (LuminaireStorage.IsHelpReturnStatementCommitted(fi))
                        {
                            // Export-excluded is set back to false only for instances whose
                            // help-return statement is committed; for the rest the flag is left as
                            // it is.
                            LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(fi, false);
                            // The sync's return value is discarded, so the loop continues either
                            // way.
                            _ = QuickEditViewModel.TrySyncPhotometricAndRelatedFromRevit(fi, force: true);
                        }
                    }
                }, logger: _logger, useWarningSwallower: true);

                uiDoc?.RefreshActiveView();
            });

            // Only IsDemolished is reset; IsVisible is not changed here, so the row keeps its
            // current visibility.
            item.IsDemolished = false;
            _logger.LogInformation(
                "Undemolished fixture typeId={TypeId} ({Family}) - cleared PHASE_DEMOLISHED and export-excluded flag",
                typeId, item.FamilyName);
        }
    }
}
