/*
 * Builds the Fixture Schedule rows for the active Revit document. It adds one LightingFixtureItem
 * per lighting-fixture family type that has placed instances, then one per stored luminaire
 * definition that no such row already covers. mqk resolves the active view and phase, can index
 * luminaire GUIDs to scene names from the stored Designer document, and groups fixture instances
 * by symbol id. For each group it resolves a Visual GUID through a chain of fallbacks, matches a
 * definition, then derives scene tags, visibility, preview image, IES status and demolition
 * counts. Rows, the GUID-to-scene index and the timing and count values are written to variables
 * declared outside mqk.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Warp;
using Wpf.Ui.Abstractions.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Revit lighting fixture types in the project with their linked Visual Lighting design (if any).
/// Instances are iterated for visibility and phase status; Visual data is read once per type,
/// not per fixture instance.
/// </summary>
public sealed partial class ProjectViewModel : ObservableObject, IProjectSectionContext, IExportProjectContext, IProjectImportNavigation, IProjectBoundsStateSync, IPageHeaderAware, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage
{
    private sealed partial class cad
    {
        /// <summary>
        /// Needs an open document; without one it logs a warning and returns before any row, index
        /// entry or counter is touched.
        /// </summary>
        internal void mqk(Autodesk.Revit.UI.UIApplication app)
        {
            var doc = app.ActiveUIDocument?.Document;
            if (doc == null)
            {
                mqj._logger.LogWarning("[Fixtures] Cannot load: no active Revit document");
                return;
            }

            // Fixtures are LightingFixtures category
            var activeView = app.ActiveUIDocument?.ActiveView;
            // True when there is no active view or the view does not hide the Lighting Fixtures
            // category; when false, every instance row below is marked not visible whatever the
            // state of its instances.
            bool showUnassociatedFixtures = activeView == null
                || !activeView.GetCategoryHidden(new ElementId(BuiltInCategory.OST_LightingFixtures));

            // Null here means no phase could be resolved, which makes both per-phase demolition
            // counts zero and skips the phase-named branch later on.
            long? currentViewPhaseId;
            if (!mqj.UsePhasing)
            {
                // Without phasing the phase comes from the view's own VIEW_PHASE parameter; a view
                // without that parameter, or no view, yields null.
                currentViewPhaseId = activeView?
                    .get_Parameter(BuiltInParameter.VIEW_PHASE)?
                    .AsElementId() is ElementId viewPhaseId
                    ? RevitIdHelper.GetRevitIdValueOrNull(viewPhaseId)
                    : null;
            }
            else
            {
                // With phasing on, the workflow phase resolver decides, and only the first item of
                // its result (the phase id) is used.
                currentViewPhaseId = mqj.TryResolveWorkflowPhaseForLighting(doc, activeView)?.Item1;
            }

            // ── Pre-load: build guid → scene names index from stored Designer document ──
            if (needsStoredDocumentLookup)
            {
            // The timer is read in the finally block, so the elapsed time is recorded whether the
            // lookup succeeds or throws.
            var storedDocStopwatch = Stopwatch.StartNew();
            try
            {
                // The retrieval from data storage is passed as a delegate to the project data
                // cache instead of being called directly.
                var storedDoc = mqj._projectDataCache.GetOrFetch(
                    doc,
                    ProjectDataKind.DesignerDocument,
                    () => DocumentStorage.RetrieveDesignerDocFromDataStorage(doc));
                // A stored document is only taken when it has at least one luminaire definition;
                // one with scenes but no definitions counts as absent, and persistedDesignerDoc is
                // only assigned here.
                if (storedDoc != null && storedDoc.LuminaireDefinitions?.Count > 0)
                {
                    documentSource = "stored";
                    persistedDesignerDoc = storedDoc;
                    mqj._logger.LogInformation(
                        "[Fixtures] Using stored designer doc for cross-reference: {DefCount} defs, {SceneCount} scenes",
                        storedDoc.LuminaireDefinitions.Count,
                        storedDoc.SceneDefinitions.Count);
                }
                else
                {
                    documentSource = "revit-snapshot";
                    mqj._logger.LogDebug("[Fixtures] No Designer document found; building native schedule rows directly from the Revit fixture snapshot");
                }

                // Each scene that includes luminaire settings adds its name under every luminaire
                // GUID it lists. Example: scenes "Day" and "Night" both including GUID G leave G
                // mapped to ["Day", "Night"].
                foreach (var scene in (persistedDesignerDoc?.SceneDefinitions ?? new List<WarpSceneDefinition>())
                    .Where(s => s.IncludedLuminaireDefinitionSettings?.Count > 0))
                {
                    foreach (var lumGuid in scene.IncludedLuminaireDefinitionSettings.Keys)
                    {
                        if (!lumGuidToScenes.TryGetValue(lumGuid, out var list))
                        {
                            lumGuidToScenes[lumGuid] = list = new List<string>();
                        }

                        list.Add(scene.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed lookup does not stop the load; rows are still built from Revit data,
                // and the index keeps whatever was added before the exception.
                documentSource = "failed";
                mqj._logger.LogError(ex, "[Fixtures] Stored Designer document lookup failed");
            }
            finally
            {
                documentSourceElapsedMs = storedDocStopwatch.ElapsedMilliseconds;
            }
            }

            // Get all placed instances so we know which types are actually in the project (FamilySymbol-based)
            var fixtureCollectionStopwatch = Stopwatch.StartNew();
            // Instances without a symbol are dropped, and grouping by the symbol id value gives
            // one group per family type. ToList makes the query run once, since the groups are
            // walked several times below.
            var instancesBySymbol = ElementCollectors.GetLightingFixtureInstances(doc)
                .Where(fi => fi.Symbol != null)
                .GroupBy(fi => RevitIdHelper.GetRevitIdValue(fi.Symbol.Id))
                .ToList();
            // This elapsed time covers only the collection and grouping, not the work on each
            // symbol.
            fixtureCollectionElapsedMs = fixtureCollectionStopwatch.ElapsedMilliseconds;
            // Example: one family with three types placed 4, 2 and 1 times gives
            // fixtureInstanceCount 7 and symbolCount 3.
            fixtureInstanceCount = instancesBySymbol.Sum(group => group.Count());
            symbolCount = instancesBySymbol.Count;
            // The family of each group is taken from its first instance, and groups whose family
            // id cannot be read are not counted, so three types of one family count as 1.
            familyCount = instancesBySymbol
                .Select(group => group.First().Symbol?.Family?.Id.Value)
                .Where(id => id.HasValue)
                .Distinct()
                .Count();
            // Logs the number of symbol groups found.
            mqj._logger.LogDebug("[Fixtures] Revit query: {GroupCount} symbol groups found", instancesBySymbol.Count);

            // Live project bounds for View Frame filtering, falling back to the current bounds.
            var liveBounds = mqj._viewService.ReadLiveBounds(doc) ?? mqj._viewService.CurrentBounds;
            // The view bounds are only recomputed when live or current bounds exist; otherwise the
            // earlier values stay as they are.
            if (liveBounds != null)
            {
                (loadViewBounds, loadVisualViewBounds) = ComputeLightingFixtureViewBounds(
                    instancesBySymbol.SelectMany(group => group),
                    liveBounds);
            }

            // Fallback when a file has no stored Designer/luminaire metadata: infer one schedule row per Revit
            // lighting-fixture symbol from photometry, wattage, and labels.
            var revitSymbolFallbackDefs = mqj.BuildRevitSymbolFallbackDefinitions(
                doc,
                instancesBySymbol,
                persistedDesignerDoc ?? designerDoc);

            // Pre-build GUID fallback index for symbols missing the new type-parameter storage key
            var defByGuid = revitSymbolFallbackDefs.Values
                .GroupBy(def => def.Guid)
                .ToDictionary(
                    group => group.Key,
                    group => group.First());

            // The fallback definitions above are keyed by symbol id value, and defByGuid keeps the
            // first of them for each GUID. preferVisualSchedule is true only when the Revit-scene
            // preference is off and the definition document has no Revit scene; a null document
            // counts as having none.
            var supplementalDefinitionDoc = persistedDesignerDoc ?? designerDoc;
            // The synthetic Revit scene tag is only added when the document has no Revit scene of its own.
            bool preferVisualSchedule = !mqj._appearanceService.Preferences.UseRevitScene
                && supplementalDefinitionDoc?.SceneDefinitions?.Any(LuminaireDefinitionRules.IsRevitScene) != true;

            // Both image caches are local to this call, so they are reused across symbols in one
            // pass and dropped afterwards; product image keys ignore case.
            var appearanceImageCache = new Dictionary<string, BitmapSource>(StringComparer.OrdinalIgnoreCase);
            var instanceOwnedImageCache = new Dictionary<long, BitmapSource>();
            foreach (var symbolInstances in instancesBySymbol)
            {
                // Every group from GroupBy has at least one element, so index 0 is always present.
                var symbolInstanceList = symbolInstances.ToList();
                // The group is skipped when its symbol id no longer resolves to a FamilySymbol, so
                // no row is made for it.
                if (doc.GetElement(symbolInstanceList[0].Symbol.Id) is not FamilySymbol symbol) continue;
                // The ids are tracked before any Visual data is read, so a symbol whose read fails
                // below is still tracked.
                AddTrackedFixtureIds(trackedFixtureElementIds, symbol, symbolInstanceList);

                // These defaults stand for a type with no Visual data; the row is still added with
                // them if nothing below overwrites them.
                Guid? vlGuid = null;
                string vlLabel = "";
                float? vlLlf = null;
                string? vlProductImage = null;
                var swatchColor = DefaultLuminaireSymbolColor;
                bool hasStoredVisualData = false;
                bool isRevitGeometryLuminaire = false;
                bool canExportDefinitionWithoutInstances = false;
                try
                {
                    // HasValue means a synced Visual symbol was stored on the type; its first item
                    // can still be null, which is why each field is read with a null-conditional.
                    var warpLuminaireSymbol = LuminaireStorage.RetrieveWarpLuminaireSymbol(symbol);
                    hasStoredVisualData = warpLuminaireSymbol.HasValue;
                    if (warpLuminaireSymbol.HasValue)
                    {
                        vlGuid = warpLuminaireSymbol.Value.Item1?.Guid;
                        vlLabel = warpLuminaireSymbol.Value.Item1?.Label ?? "";
                        vlLlf = warpLuminaireSymbol.Value.Item1?.LLF;
                        vlProductImage = warpLuminaireSymbol.Value.Item1?.ProductImage;
                        swatchColor = GetLuminaireSymbolColor(warpLuminaireSymbol.Value.Item1);
                        isRevitGeometryLuminaire = IsRevitGeometryLuminaire(warpLuminaireSymbol.Value.Item1);
                        canExportDefinitionWithoutInstances = LuminaireDefinitionRules.CanExportWithoutInstances(
                            warpLuminaireSymbol.Value.Item1);
                        if (fixtureDebugLoggingEnabled)
                        {
                            mqj._logger.LogDebug(
                                "[Fixtures] Symbol '{Family}/{Type}' id={SymId}: WarpLuminaireSymbol found, guid={Guid}, label={Label}",
                                symbol.FamilyName,
                                symbol.Name,
                                RevitIdHelper.GetRevitIdValue(symbol.Id),
                                vlGuid,
                                vlLabel);
                        }
                    }

                    // Fallback for externally imported families that only carry RevitLuminaireDefinitionGuid on the family type.
                    if (!vlGuid.HasValue)
                    {
                        // GUID fallbacks run in this order, and the first hit wins: the type's own
                        // RevitLuminaireDefinitionGuid, then a sibling type of the same family,
                        // then the Revit snapshot definition for this symbol id.
                        vlGuid = LuminaireStorage.RetrieveRevitLuminaireDefinitionGuid(symbol);
                        if (fixtureDebugLoggingEnabled)
                        {
                            mqj._logger.LogDebug(
                                "[Fixtures] Symbol '{Family}/{Type}' id={SymId}: RevitLumDefGuid={Guid}",
                                symbol.FamilyName,
                                symbol.Name,
                                RevitIdHelper.GetRevitIdValue(symbol.Id),
                                vlGuid);
                        }

                        if (!vlGuid.HasValue && symbol.Family != null)
                        {
                            // Takes the GUID of the first other type that carries one, in the
                            // order the family returns its type ids.
                            foreach (var siblingSymbolId in symbol.Family.GetFamilySymbolIds())
                            {
                                if (siblingSymbolId == symbol.Id) continue;
                                if (doc.GetElement(siblingSymbolId) is not FamilySymbol siblingSymbol) continue;
                                var siblingGuid = LuminaireStorage.RetrieveRevitLuminaireDefinitionGuid(siblingSymbol);
                                if (!siblingGuid.HasValue) continue;
                                vlGuid = siblingGuid;
                                if (fixtureDebugLoggingEnabled)
                                {
                                    mqj._logger.LogDebug(
                                        "[Fixtures] Symbol '{Family}/{Type}': sibling-symbol GUID fallback, found on sibling id={SibId}, guid={Guid}",
                                        symbol.FamilyName,
                                        symbol.Name,
                                        RevitIdHelper.GetRevitIdValue(siblingSymbolId),
                                        vlGuid);
                                }
                                // Stops after the first sibling that has a GUID.
                                break;
                            }
                        }

                        if (!vlGuid.HasValue)
                        {
                            var symbolId = RevitIdHelper.GetRevitIdValue(symbol.Id);
                            // The snapshot definitions are keyed by the symbol's id value, not by
                            // GUID.
                            if (revitSymbolFallbackDefs.TryGetValue(symbolId, out var snapshotDef))
                            {
                                vlGuid = snapshotDef.Guid;
                                if (fixtureDebugLoggingEnabled)
                                {
                                    mqj._logger.LogDebug(
                                        "[Fixtures] Symbol '{Family}/{Type}': initial Revit snapshot fallback, guid={Guid}",
                                        symbol.FamilyName,
                                        symbol.Name,
                                        vlGuid);
                                }
                            }
                        }

                        // This block runs only when the stored symbol gave no GUID, so in that
                        // case its values are replaced by those of the matched definition.
                        if (vlGuid.HasValue)
                        {
                            // Definitions come from the stored document first, then from
                            // designerDoc; both may be null.
                            var refreshDefs = persistedDesignerDoc?.LuminaireDefinitions ?? designerDoc?.LuminaireDefinitions;
                            var luminaireDef = LuminaireIdentityResolver.FindDefinitionByGuidOrNativeAlias(
                                vlGuid.Value,
                                refreshDefs);
                            // An alias GUID is swapped for the GUID of the definition found.
                            // Example: alias A resolving to a definition with GUID B sets vlGuid
                            // to B, so the scene lookup and the row both use B.
                            if (luminaireDef is not null && luminaireDef.Guid != vlGuid.Value)
                            {
                                var aliasGuid = vlGuid.Value;
                                vlGuid = luminaireDef.Guid;
                                if (fixtureDebugLoggingEnabled)
                                {
                                    mqj._logger.LogDebug(
                                        "[Fixtures] Symbol '{Family}/{Type}': native alias {AliasGuid} remapped to returned definition {Guid}",
                                        symbol.FamilyName,
                                        symbol.Name,
                                        aliasGuid,
                                        vlGuid);
                                }
                            }

                            // Runs only when definitions exist but none matched by GUID or alias.
                            // It builds a probe from the Catalog parameter, or the family name,
                            // and the model description, or the type name.
                            if (luminaireDef == null && refreshDefs != null)
                            {
                                var catalog = symbol.FindParameter("Catalog")?.AsString() ?? symbol.FamilyName;
                                var description = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString() ?? symbol.Name;
                                luminaireDef = LuminaireIdentityResolver.FindEquivalentVisualDefinition(
                                    new WarpLuminaireDefinition { Catalog = catalog, Description = description },
                                    refreshDefs);
                                // A match by catalog and description also replaces vlGuid with
                                // that definition's GUID.
                                if (luminaireDef != null)
                                {
                                    vlGuid = luminaireDef.Guid;
                                    if (fixtureDebugLoggingEnabled)
                                    {
                                        mqj._logger.LogDebug(
                                            "[Fixtures] Symbol '{Family}/{Type}': Catalog+Description fallback, guid remapped to {Guid}",
                                            symbol.FamilyName,
                                            symbol.Name,
                                            vlGuid);
                                    }
                                }
                            }

                            // Last resort: the Revit snapshot definitions, first by GUID and then
                            // by this symbol's id. These matches leave vlGuid unchanged.
                            if (luminaireDef == null)
                            {
                                // Looks up the snapshot definition by the resolved GUID.
                                if (defByGuid.TryGetValue(vlGuid.Value, out var defByGuidMatch))
                                {
                                    luminaireDef = defByGuidMatch;
                                }
                                else if (revitSymbolFallbackDefs.TryGetValue(RevitIdHelper.GetRevitIdValue(symbol.Id), out var symbolSnapshotDef))
                                {
                                    luminaireDef = symbolSnapshotDef;
                                }
                            }

                            // Applies the matched definition's values; with no match the label
                            // becomes empty and LLF, image and flags are reset to what a null
                            // definition gives.
                            vlLabel = luminaireDef?.Label ?? "";
                            vlLlf = luminaireDef?.LLF;
                            vlProductImage = luminaireDef?.ProductImage;
                            swatchColor = GetLuminaireSymbolColor(luminaireDef);
                            isRevitGeometryLuminaire = IsRevitGeometryLuminaire(luminaireDef);
                            canExportDefinitionWithoutInstances = LuminaireDefinitionRules.CanExportWithoutInstances(luminaireDef);
                            // A multi-geometry base label replaces the label only when the
                            // resolver returns non-null.
                            vlLabel = ResolveMultiGeometryBaseLabel(vlLabel, luminaireDef, refreshDefs) ?? vlLabel;

                            if (fixtureDebugLoggingEnabled)
                            {
                                mqj._logger.LogDebug(
                                    "[Fixtures] Symbol '{Family}/{Type}': defSource={Source}, defMatch={Match}, label={Label}, llf={Llf}",
                                    symbol.FamilyName,
                                    symbol.Name,
                                    persistedDesignerDoc != null ? "persistedDesignerDoc" : designerDoc != null ? "designerDoc" : "null",
                                    luminaireDef != null,
                                    vlLabel,
                                    vlLlf);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Values assigned before the exception are kept, and the row is still added
                    // below.
                    mqj._logger.LogWarning(ex, "[Fixtures] Could not read VL data for symbol {SymbolId}", symbol.UniqueId);
                }

                // Revit-made native row: has a Visual GUID and either no synced Visual symbol or a
                // Revit-geometry definition.
                var hasRevitIdentity = vlGuid.HasValue;
                // A native row needs a GUID and either no synced Visual symbol or a Revit-geometry
                // definition. Revit IES export uses the same test without the GUID requirement.
                bool treatAsRevitNativeRow = hasRevitIdentity && (!hasStoredVisualData || isRevitGeometryLuminaire);
                // Same test as treatAsRevitNativeRow but without needing a GUID.
                bool canRevitIesExport = !hasStoredVisualData || isRevitGeometryLuminaire;

                // Scene tags: real Designer/Visual scene rows stay authoritative. The synthetic Revit scene is only
                // a presentation for disposable fixtures whose row label/photometry actually came from native Revit data.
                if (treatAsRevitNativeRow && preferVisualSchedule && vlGuid.HasValue)
                {
                    // The "Revit" tag is added to the shared index list for this GUID at most
                    // once, compared without regard to case.
                    if (!lumGuidToScenes.TryGetValue(vlGuid.Value, out var revitSceneTagList))
                    {
                        lumGuidToScenes[vlGuid.Value] = revitSceneTagList = new List<string>();
                    }
                    // Prevents a second "Revit" tag when several native types share one GUID.
                    if (!revitSceneTagList.Contains("Revit", StringComparer.OrdinalIgnoreCase))
                    {
                        revitSceneTagList.Add("Revit");
                    }
                }

                // Without a GUID, or with no index entry, the row starts with an empty scene list.
                var luminaireSceneNames = vlGuid.HasValue && lumGuidToScenes.TryGetValue(vlGuid.Value, out var scenes)
                    ? scenes
                    : (IReadOnlyList<string>)Array.Empty<string>();
                // The scene adjustments run in order, and the last to apply wins: add Revit when
                // no definition document exists, strip it from non-native rows unless the
                // preference allows it, and force exactly ["Revit"] for native rows when
                // isRevitFakeScene is set.
                if (treatAsRevitNativeRow && supplementalDefinitionDoc == null)
                {
                    luminaireSceneNames = EnsureRevitScene(luminaireSceneNames);
                }

                if (!treatAsRevitNativeRow && !mqj._appearanceService.Preferences.UseRevitScene)
                {
                    luminaireSceneNames = RemoveRevitScene(luminaireSceneNames);
                }

                // Forces the scene list to exactly "Revit" for native rows.
                if (treatAsRevitNativeRow && isRevitFakeScene)
                {
                    luminaireSceneNames = new[] { "Revit" };
                }

                // Partial visibility: a family type counts as visible if any instance is shown in the active view
                bool isVisible = showUnassociatedFixtures
                    && (activeView == null || !symbolInstanceList.All(fi => fi.IsHidden(activeView)));
                // Preview and photometry times add up across all symbols, with a matching counter
                // for each.
                var previewStopwatch = Stopwatch.StartNew();
                // Native and Revit-geometry rows use only the Revit type preview. Other rows try
                // the stored instance image, then the product image path, then the preview.
                var imageSource = treatAsRevitNativeRow || isRevitGeometryLuminaire
                    ? mqj.TryGetSymbolPreview(symbol)
                    : mqj.TryLoadStoredProductImage(symbol, instanceOwnedImageCache)
                      ?? mqj.TryLoadProductImage(vlProductImage, appearanceImageCache)
                      ?? mqj.TryGetSymbolPreview(symbol);
                previewElapsedMs += previewStopwatch.ElapsedMilliseconds;
                previewCount++;
                var photometryCheckStopwatch = Stopwatch.StartNew();
                var hasIesPhotometry = mqj.HasIesPhotometry(symbol);
                photometryCheckElapsedMs += photometryCheckStopwatch.ElapsedMilliseconds;
                photometryCheckCount++;

                // Stays null unless one of the two cases at the end of this block applies.
                string demolishedPhaseName = null;
                // Counts the instances that LuminaireEligibility.IsMarkedDeletedByVisual flags.
                int liveInstanceCount = symbolInstanceList.Count(Revit.Utilities.Warp.LuminaireEligibility.IsMarkedDeletedByVisual);
                // Null entries stand for instances without a demolished-phase parameter; they
                // never match the current phase.
                var instanceIds = symbolInstanceList.Select(fi => fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId()).ToList();
                // Counts instances whose demolished phase equals the current view phase; this is
                // zero when no phase was resolved.
                int existingInThisPhaseCount = currentViewPhaseId.HasValue
                    ? instanceIds.Count(id => id != null && id != ElementId.InvalidElementId
                        && RevitIdHelper.GetRevitIdValueOrNull(id) == currentViewPhaseId.Value)
                    : 0;
                // Counts instances that are both flagged and demolished in the current phase.
                int demolishedInThisPhaseCount = currentViewPhaseId.HasValue
                    ? symbolInstanceList.Count(fi =>
                        Revit.Utilities.Warp.LuminaireEligibility.IsMarkedDeletedByVisual(fi)
                        && (fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId() is ElementId demolishedPhaseId
                            ? RevitIdHelper.GetRevitIdValueOrNull(demolishedPhaseId)
                            : null) == currentViewPhaseId.Value)
                    : 0;
                // Native rows start from the flagged count, the others from the
                // demolished-in-phase count, and the larger of the two is kept. Example: 5
                // instances, 2 flagged and 3 demolished in phase give 3 for a non-native row and 2
                // for a native one.
                int demolishedInstanceCount = treatAsRevitNativeRow
                    ? liveInstanceCount
                    : existingInThisPhaseCount;
                // Raises the count to the flagged count when that is larger.
                if (liveInstanceCount > demolishedInstanceCount)
                {
                    demolishedInstanceCount = liveInstanceCount;
                }
                // The phase is named only when all instances are counted and either all are
                // demolished in this phase (non-native rows) or all are flagged and demolished in
                // it. The name comes from the Phase element, or "current phase" if that lookup
                // fails.
                if (currentViewPhaseId.HasValue
                    && demolishedInstanceCount == symbolInstanceList.Count
                    && ((!treatAsRevitNativeRow && existingInThisPhaseCount == symbolInstanceList.Count)
                        || demolishedInThisPhaseCount == symbolInstanceList.Count))
                {
                    demolishedPhaseName = doc.GetElement(RevitIdHelper.FromLong(currentViewPhaseId.Value)) is Phase phase
                        ? phase.Name
                        : "current phase";
                }
                else if (liveInstanceCount == symbolInstanceList.Count)
                {
                    demolishedPhaseName = "Visual Lighting";
                }

                // The shown label goes through the sticky schedule-label resolver with this type's
                // instances and IES-export eligibility.
                items.Add(new LightingFixtureItem
                {
                    FamilyName = symbol.FamilyName,
                    TypeName = symbol.Name,
                    VlLabel = mqj.ResolveStickyScheduleLabel(symbol, symbolInstanceList, vlLabel, canRevitIesExport),
                    Llf = vlLlf,
                    InstanceCount = symbolInstanceList.Count,
                    VlGuid = vlGuid,
                    SceneNames = luminaireSceneNames,
                    FamilyImage = imageSource,
                    HasIesPhotometry = hasIesPhotometry,
                    FamilyTypeId = RevitIdHelper.GetRevitIdValue(symbol.Id),
                    SymbolColor = swatchColor,
                    CanExportDefinitionWithoutInstances = canExportDefinitionWithoutInstances,
                    IsReplacedRevitDefinition = mqj.IsReplacedRevitGeometryDefinition(symbol, vlGuid),
                    IsPhasingEnabled = mqj.UsePhasing,
                    IsVisible = isVisible,
                    DemolishedPhaseName = demolishedPhaseName,
                    DemolishedInstanceCount = demolishedInstanceCount
                });
            }

            // Stored luminaire definitions without any native Revit geometry rows still appear in Fixture Schedule.
            // Skip designer definitions that were authored from Revit geometry: disposable Lighting Fixture families
            // are represented by the native Revit row above, so re-adding the old merged definition duplicates them.
            var existingGuids = items
                .Where(i => i.VlGuid.HasValue)
                .Select(i => i.VlGuid!.Value)
                .ToHashSet();
            // Uses the same document preference as above: the stored document first, then
            // designerDoc.
            var definitionsWithoutInstances = persistedDesignerDoc?.LuminaireDefinitions
                ?? designerDoc?.LuminaireDefinitions;
            foreach (var def in definitionsWithoutInstances ?? Enumerable.Empty<WarpLuminaireDefinition>())
            {
                // GUIDs already on instance rows are skipped, including GUIDs replaced by alias or
                // catalog matching, so a definition is not listed twice.
                if (existingGuids.Contains(def.Guid)) continue;
                // Definitions authored from Revit geometry are skipped here.
                if (IsRevitGeometryLuminaire(def)) continue;
                // Definition-only rows use the index as built, including any "Revit" tags added
                // above, and only the removal rule is applied to them.
                var scenes = lumGuidToScenes.TryGetValue(def.Guid, out var sceneList)
                    ? (IReadOnlyList<string>)sceneList
                    : Array.Empty<string>();
                if (!mqj._appearanceService.Preferences.UseRevitScene)
                {
                    scenes = RemoveRevitScene(scenes);
                }
                // Display name example: an empty label with catalog "X" shows "X"; when both are
                // blank the row shows "Unknown Luminaire".
                var displayName = !string.IsNullOrWhiteSpace(def.Label)
                    ? def.Label
                    : !string.IsNullOrWhiteSpace(def.Catalog)
                        ? def.Catalog
                        : "Unknown Luminaire";
                // Definition-only rows have zero instances, no family type id, no demolition data,
                // and are always visible.
                items.Add(new LightingFixtureItem
                {
                    FamilyName = displayName,
                    TypeName = def.Catalog ?? "",
                    VlLabel = def.Label ?? "",
                    Llf = def.LLF,
                    InstanceCount = 0,
                    VlGuid = def.Guid,
                    CanExportDefinitionWithoutInstances = LuminaireDefinitionRules.CanExportWithoutInstances(def),
                    SceneNames = scenes,
                    FamilyImage = mqj.TryLoadProductImage(def.ProductImage, appearanceImageCache),
                    SymbolColor = GetLuminaireSymbolColor(def),
                    IsPhasingEnabled = mqj.UsePhasing,
                    IsVisible = true
                });
            }

            // Logs the final row count, both instance rows and definition-only rows.
            mqj._logger.LogDebug("[Fixtures] Lambda done: {ItemCount} items after filter", items.Count);
        }
    }
}
