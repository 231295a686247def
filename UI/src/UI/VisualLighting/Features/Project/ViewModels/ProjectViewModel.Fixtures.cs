/*
 * Adds demolish and undemolish actions for a fixture family type to the project view model. Each
 * action acts on every lighting fixture instance in the active document whose type id matches the
 * item. Both actions find the active document, collect the matching instances and write their
 * storage flags in one named transaction. They then refresh the active view. Demolish either
 * writes each instance's demolished phase, or marks the instances export-excluded and hides every
 * demolished fixture in the active view. Undemolish clears those flags and the phase, and unhides
 * the family's hidden instances. IsFixtureDemolished supports the hide query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using UI.VisualLighting.Features.Project.Models;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel
    {
        // ─── Fixtures actions ──────────────────────────────────────────────────

        /// <summary>
        /// Demolishes all instances of a fixture family type. With phasing, each instance
        /// gets the workflow phase as its demolished phase; without phasing, the instances
        /// are marked export-excluded and hidden in the active view.
        /// </summary>
        public void DemolishFixture(FixtureFamilyItem item)
        {
            var typeId = item.TypeId;
            string? phaseName = null;
            bool verified = false;
            _revitApi.TryAction(application =>
            {
                var uiDoc = application.ActiveUIDocument;
                var doc = uiDoc?.Document;
                if (doc == null) return;

                // UsePhasing: Revit-native demolition via per-element PHASE_DEMOLISHED,
                // authored in the workflow phase of the active view. UsePhasing off:
                // ExportExcluded, and the excluded instances are hidden in the active view.
                var resolvedPhase = TryResolveWorkflowPhaseForLighting(doc, uiDoc?.ActiveView);
                // Revit demolition needs both the phasing setting and a resolved workflow phase.
                // If phasing is on but no phase resolves, this is false and the instances are
                // marked export-excluded.
                bool useRevitDemolition = UsePhasing
                    && resolvedPhase.HasValue;

                // Matches instances by the numeric id of their type. Instances whose type id can't
                // be read yield null and never match.
                var fixtures = ElementCollectors.GetLightingFixtureInstances(doc)
                    .Where(fi => fi.GetTypeId()?.GetRevitIdValue() == typeId)
                    .ToList();

                // With no matching instances, nothing is written and the view is not refreshed.
                if (fixtures.Count == 0)
                {
                    _logger.LogWarning(
                        "[Fixtures] Demolish: no Revit instances found for typeId={TypeId} '{Family}'",
                        typeId, item.FamilyName);
                    return;
                }

                // Without Revit demolition, this gets a fixed label instead of a phase name.
                phaseName = useRevitDemolition
                    ? resolvedPhase!.Value.Name
                    : "Visual Lighting";
                // InvalidElementId is only a placeholder here, because the phase write below runs
                // only when useRevitDemolition is true.
                var phaseElementIdForWrite = useRevitDemolition
                    ? resolvedPhase!.Value.Id.FromLong()
                    : ElementId.InvalidElementId;
                // These counters record how many PHASE_DEMOLISHED writes succeeded and why the
                // rest were skipped, for the logging after the transaction.
                int phaseWriteCount = 0;
                int phaseSkippedReadOnly = 0;
                int phaseSkippedMissingParam = 0;

                // All instances are written in one transaction, so the demolition is a single
                // named step in the document's undo history.
                RevitTransaction.Run(doc, $"Demolish {item.FamilyName}", () =>
                {
                    foreach (var fi in fixtures)
                    {
                        // Datastore order: StoreExportedStatus first, then
                        // StoreRevitLuminaireExportExcludedForLightingFixtureFamily.
                        LuminaireStorage.StoreExportedStatusForLightingFixtureFamily(fi, true);
                        // Export-excluded is set only on the non-phasing path. On the phasing path
                        // the flag is explicitly written as false.
                        LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(
                            fi, !useRevitDemolition);

                        // A blank VlLabel leaves any existing stored label untouched.
                        if (!string.IsNullOrWhiteSpace(item.VlLabel))
                            LuminaireStorage.StoreRevitLuminaireLabelForLightingFixtureFamily(fi, item.VlLabel);

                        if (useRevitDemolition)
                        {
                            // Per-element PHASE_DEMOLISHED write.
                            var pDemolished = fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                            // A missing or read-only parameter is counted and skipped rather than
                            // thrown on, so one instance can't stop the rest of the loop.
                            if (pDemolished == null)
                                phaseSkippedMissingParam++;
                            else if (pDemolished.IsReadOnly)
                                phaseSkippedReadOnly++;
                            else
                            {
                                pDemolished.Set(phaseElementIdForWrite);
                                phaseWriteCount++;
                            }
                        }
                    }
                }, _logger);

                // Unlike the flag writes, this branch tests the UsePhasing setting itself rather
                // than useRevitDemolition.
                if (!UsePhasing)
                {
                    // UsePhasing off: hide the demolished instances that are still
                    // visible in the active view.
                    var activeView = uiDoc?.ActiveView;
                    // View templates are excluded, so hiding only happens in a real active view.
                    if (activeView != null && !activeView.IsTemplate)
                    {
                        try
                        {
                            // Caches the catalog result per type id, so instances sharing a type
                            // are only checked against the catalog once in this query.
                            var visualOwnedTypeCache = new Dictionary<long, bool>();
                            // Collects every demolished fixture in the document that is still
                            // visible in the view, not only this family's instances. Instances
                            // already hidden are filtered out, so HideElements only receives
                            // elements that are currently visible.
                            var demolishedIds = Revit.Utilities.Revit.ElementCollectors.GetLightingFixtureInstances(doc)
                                .Where(fi => IsFixtureDemolished(fi, visualOwnedTypeCache))
                                .Where(fi => !fi.IsHidden(activeView))
                                .Select(fi => fi.Id)
                                .ToList();
                            if (demolishedIds.Count > 0)
                            {
                                // The hide runs in its own transaction after the demolish one has
                                // committed. throwOnFailure is false and the surrounding catch
                                // logs any exception, so a hide failure does not undo the
                                // demolition.
                                RevitTransaction.Run(doc, "Hide Excluded Lighting Fixtures", () =>
                                {
                                    activeView.HideElements(demolishedIds);
                                }, _logger, throwOnFailure: false);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex,
                                "[Fixtures] Failed to hide excluded lighting fixtures in the active view");
                        }
                    }
                }

                if (useRevitDemolition)
                {
                    // Logs a warning when no instance could take the phase, and gives the two skip
                    // counts. For example, 3 instances with 2 read-only and 1 missing give 0/3.
                    if (phaseWriteCount == 0)
                    {
                        _logger.LogWarning(
                            "[Fixtures] Demolish PHASE_DEMOLISHED: wrote 0/{Count} instances for " +
                            "'{Family}' (missingParam={Miss}, readOnly={Ro}); transaction used " +
                            "failure swallower like import DemolishLuminaires",
                            fixtures.Count, item.FamilyName, phaseSkippedMissingParam,
                            phaseSkippedReadOnly);
                    }
                    else if (phaseSkippedReadOnly > 0 || phaseSkippedMissingParam > 0)
                    {
                        _logger.LogDebug(
                            "[Fixtures] Demolish PHASE_DEMOLISHED: wrote {Ok}/{Total} for " +
                            "'{Family}' (missingParam={Miss}, readOnly={Ro})",
                            phaseWriteCount, fixtures.Count, item.FamilyName,
                            phaseSkippedMissingParam, phaseSkippedReadOnly);
                    }
                }

                uiDoc?.RefreshActiveView();

                verified = useRevitDemolition
                    ? fixtures.Select(fi => fi.Id).All(id =>
                        id != null &&
                        id != ElementId.InvalidElementId &&
                        id.GetRevitIdValueOrNull() is { } resultId &&
                        resultId == resolvedPhase!.Value.Id)
                    : fixtures.All(fi => LuminaireEligibility.IsMarkedDeletedByVisual(fi));
            });
        }

        /// <summary>
        /// Undemolishes a fixture family type — clears the exported and ExportExcluded
        /// flags and the demolished phase of all its instances, and unhides them in the
        /// active view.
        /// </summary>
        public void UndemolishFixture(FixtureFamilyItem item)
        {
            var typeId = item.TypeId;
            bool changed = false;
            _revitApi.TryAction(application =>
            {
                var uiDoc = application.ActiveUIDocument;
                var doc = uiDoc?.Document;
                var view = uiDoc?.ActiveView;
                if (doc == null) return;

                var fixtures = ElementCollectors.GetLightingFixtureInstances(doc)
                    .Where(fi => fi.GetTypeId()?.GetRevitIdValue() == typeId)
                    .ToList();

                if (fixtures.Count == 0)
                {
                    _logger.LogWarning(
                        "[Fixtures] Undemolish: no Revit instances found for typeId={TypeId} '{Family}'",
                        typeId, item.FamilyName);
                    return;
                }

                // Set to true once matching instances exist, before the transaction runs.
                changed = true;
                RevitTransaction.Run(doc, $"Undemolish {item.FamilyName}", () =>
                {
                    foreach (var fi in fixtures)
                    {
                        // Resets both storage flags on every instance, whichever path demolished
                        // it.
                        LuminaireStorage.StoreExportedStatusForLightingFixtureFamily(fi, false);
                        LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(fi, false);

                        // Clear PHASE_DEMOLISHED.
                        var pDemolished = fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED);
                        // Writing InvalidElementId clears the demolished phase. Instances whose
                        // parameter is missing or read-only keep their current phase.
                        if (pDemolished != null && !pDemolished.IsReadOnly)
                        {
                            pDemolished.Set(ElementId.InvalidElementId);
                        }
                    }

                    // Unhide the family's instances that are hidden in the active view.
                    if (view != null && !view.IsTemplate
                        && (!HideGenericPhotometry || item.HasIesPhotometry))
                    {
                        // Only this family's instances that are currently hidden in the view are
                        // unhidden. If none are hidden, UnhideElements is skipped.
                        var hiddenIds = fixtures
                            .Select(fi => fi.Id)
                            .Where(id => doc.GetElement(id) is Element el
                                && el.IsHidden(view))
                            .ToList();
                        if (hiddenIds.Count > 0)
                            view.UnhideElements(hiddenIds);
                    }
                }, _logger);

                uiDoc?.RefreshActiveView();
            });
        }

        /// <summary>Returns true if the fixture instance (or its type) is marked as demolished.</summary>
        private static bool IsFixtureDemolished(Autodesk.Revit.DB.FamilyInstance fi, Dictionary<long, bool>? visualOwnedTypeCache = null)
        {
            // The instance-level export-excluded flag decides first. Only when it is absent does
            // the check go on to the type.
            if (Revit.Utilities.Warp.Storage.LuminaireStorage.IsRevitLuminaireExportExcludedForLightingFixtureFamily(fi))
                return true;

            var typeId = fi.GetTypeId()?.GetRevitIdValue();
            // An instance whose type id can't be read counts as not demolished.
            if (!typeId.HasValue) return false;

            // Checks the instance against the catalog using its type id. The optional cache lets a
            // caller reuse per-type results across many instances.
            return Revit.Utilities.Warp.Export.ExportMarkedFixtures.IsLuminaireExportExcludedAgainstCatalog(fi, typeId.Value, visualOwnedTypeCache);
        }
    }
}
