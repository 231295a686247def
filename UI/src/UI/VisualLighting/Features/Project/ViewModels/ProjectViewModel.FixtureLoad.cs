/*
 * Builds lighting-fixture schedule rows for the active Revit document and stores them, with counts
 * and timings, in this load state. Placed fixture instances are grouped by family symbol. For each
 * symbol a luminaire GUID is resolved through a chain of fallbacks: stored symbol data, the
 * symbol's own GUID, sibling types, then Revit-snapshot definitions. Label, LLF, colour, scenes,
 * preview, photometry and demolition counts are then derived and added to items. The optional
 * stored-document lookup must run first, because it fills the GUID-to-scenes map and the persisted
 * document that every later step reads; definitions with no placed instances are appended last as
 * zero-count rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Warp;
namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IProjectImportNavigation, Wpf.Ui.Abstractions.Controls.IPageHeaderAware, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IExportProjectContext, IProjectBoundsStateSync
{
    private sealed partial class FixtureLoadState
    {
        internal void LoadFixtures(UIApplication app)
        {
            // Without an active document the method only logs and returns, so every result field
            // of this state keeps its earlier value.
            var doc = app.ActiveUIDocument?.Document;
            if (doc is null)
            {
                owner._logger.LogWarning("[Fixtures] Cannot load: no active Revit document");
                return;
            }
            var activeView = app.ActiveUIDocument?.ActiveView;
            // True when there is no active view or the lighting-fixture category is not hidden in
            // it; it later gates each row's visibility flag.
            var showLightingFixturesGlobally = activeView is null
                || !activeView.GetCategoryHidden(new ElementId(BuiltInCategory.OST_LightingFixtures));

            // Phase used for the demolition counts. Without phasing it is the active view's phase
            // parameter; with phasing it is the first tuple item from
            // TryResolveWorkflowPhaseForLighting. It stays null when neither yields one, and then
            // both phase-based demolition counts below are zero.
            long? currentViewPhaseId;
            if (!owner.UsePhasing)
            {
                currentViewPhaseId = activeView?.get_Parameter(BuiltInParameter.VIEW_PHASE)?.AsElementId() is { } viewPhaseId
                    ? Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValueOrNull(viewPhaseId)
                    : null;
            }
            else
            {
                currentViewPhaseId = owner.TryResolveWorkflowPhaseForLighting(doc, activeView)?.Item1;
            }

            if (needsStoredDocumentLookup)
            {
                var documentLookupSw = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    // The cached stored document is adopted only when it has at least one
                    // luminaire definition. A null document or a null or empty list makes the
                    // lifted comparison false, so persistedDesignerDoc keeps its prior value and
                    // the source is recorded as the Revit snapshot.
                    var storedDoc = owner._projectDataCache.GetOrFetch(doc, ProjectDataKind.DesignerDocument,
                        () => DocumentStorage.RetrieveDesignerDocFromDataStorage(doc));
                    if (storedDoc?.LuminaireDefinitions?.Count > 0)
                    {
                        documentSource = "stored";
                        persistedDesignerDoc = storedDoc;
                        owner._logger.LogInformation("[Fixtures] Using stored designer doc for cross-reference: {DefCount} defs, {SceneCount} scenes",
                            storedDoc.LuminaireDefinitions.Count, storedDoc.SceneDefinitions.Count);
                    }
                    else
                    {
                        documentSource = "revit-snapshot";
                        owner._logger.LogDebug("[Fixtures] No Designer document found; building native schedule rows directly from the Revit fixture snapshot");
                    }

                    // Inverts scene membership into lumGuidToScenes: every luminaire GUID keyed in
                    // a scene's included settings gets that scene's name appended, so a GUID in
                    // scenes A and B maps to [A, B]; scenes with null or empty settings add
                    // nothing.
                    var sceneDefinitions = persistedDesignerDoc?.SceneDefinitions ?? new List<WarpSceneDefinition>();
                    foreach (var scene in sceneDefinitions.Where(s => s.IncludedLuminaireDefinitionSettings?.Count > 0))
                    {
                        foreach (var lumGuid in scene.IncludedLuminaireDefinitionSettings.Keys)
                        {
                            if (!lumGuidToScenes.TryGetValue(lumGuid, out var sceneNames))
                                lumGuidToScenes[lumGuid] = sceneNames = new List<string>();
                            sceneNames.Add(scene.Name);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed lookup is logged and recorded, but loading continues, so rows are
                    // still built from the Revit snapshot with whatever scene map and persisted
                    // document already exist.
                    documentSource = "failed";
                    owner._logger.LogError(ex, "[Fixtures] Stored Designer document lookup failed");
                }
                finally
                {
                    // Set in finally so the lookup time is recorded on success and failure alike.
                    documentSourceElapsedMs = documentLookupSw.ElapsedMilliseconds;
                }
            }

            var fixtureCollectionSw = System.Diagnostics.Stopwatch.StartNew();
            // Instances without a symbol are dropped before grouping, so each group is keyed by a
            // numeric symbol id. The list is materialized so that the counts below and the main
            // loop enumerate the same snapshot.
            var fixtureGroups = Revit.Utilities.Revit.ElementCollectors
                .GetLightingFixtureInstances(doc)
                .Where(fi => fi.Symbol != null)
                .GroupBy(fi => Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(fi.Symbol.Id))
                .ToList();
            fixtureCollectionSw.Stop();
            fixtureCollectionElapsedMs = fixtureCollectionSw.ElapsedMilliseconds;
            // Total placed instances across all groups; for example, groups of 3 and 2 instances
            // give 5, with a symbol count of 2.
            fixtureInstanceCount = fixtureGroups.Sum(group => group.Count());
            symbolCount = fixtureGroups.Count;
            familyCount = fixtureGroups
                .Select(group => (long?)group.Key)
                .Where(id => id.HasValue)
                .Distinct()
                .Count();
            owner._logger.LogDebug("[Fixtures] Revit query: {GroupCount} symbol groups found", fixtureGroups.Count);

            // Live bounds are preferred over the service's current bounds; when both are null the
            // two view-bound fields are left unchanged.
            var liveViewBounds = owner._viewService.ReadLiveBounds(doc) ?? owner._viewService.CurrentBounds;
            if (liveViewBounds is not null)
            {
                (loadViewBounds, loadVisualViewBounds) = ComputeLightingFixtureViewBounds(
                    fixtureGroups.SelectMany(group => group), liveViewBounds);
            }

            // Fallback definitions built from the Revit symbols, keyed by symbol id and indexed by GUID.
            var fallbackDefsBySymbolId = owner.BuildRevitSymbolFallbackDefinitions(doc, fixtureGroups, persistedDesignerDoc ?? designerDoc);
            // Several symbols can fall back to definitions with the same GUID; only the first per
            // GUID is kept, so ToDictionary never sees a duplicate key.
            var luminaireDefsByGuid = fallbackDefsBySymbolId
                .Values
                .GroupBy(def => def.Guid)
                .ToDictionary(group => group.Key, group => group.First());

            var designerSource = persistedDesignerDoc ?? designerDoc;
            // Revit membership is added by hand only when the Revit-scene preference is off and
            // the designer source has no Revit scene. A null source or a null scene list also
            // counts as having none, through the != true comparison.
            var addRevitSceneMembership = !owner._appearanceService.Preferences.UseRevitScene
                && designerSource?.SceneDefinitions?.Any(VisualRevitAddin.Core.Warp.LuminaireDefinitionRules.IsRevitScene) != true;

            // Both image caches live for this whole load and are passed to every preview lookup;
            // the product-image cache is keyed by the image string, ignoring case.
            var bitmapCache = new Dictionary<string, System.Windows.Media.Imaging.BitmapSource?>(StringComparer.OrdinalIgnoreCase);
            var storedImageCache = new Dictionary<long, System.Windows.Media.Imaging.BitmapSource?>();

            foreach (var group in fixtureGroups)
            {
                // instances[0] always exists because GroupBy never yields an empty group. A group
                // whose symbol id does not resolve to a FamilySymbol produces no row.
                var instances = group.ToList();
                var symbol = doc.GetElement(instances[0].Symbol.Id) as FamilySymbol;

                if (symbol == null)
                {
                    continue;
                }

                // Tracking happens before any luminaire data is read, so these ids are tracked
                // even when the reading below throws.
                ProjectViewModel.AddTrackedFixtureIds(trackedFixtureElementIds, symbol, instances);

                // Load WarpLuminaireSymbol data
                Guid? vlGuid = null;
                // Defaults for a symbol with no luminaire data. If reading throws partway, the
                // values assigned before the exception are kept and the row is still added.
                var vlLabel = "";
                float? vlLlf = null;
                string? productImage = null;
                var symbolColor = DefaultLuminaireSymbolColor;
                var hasVisualLightingData = false;
                var isVisualRevitDefinition = false;
                var orphanCapable = false;
                try
                {
                    // Stored symbol data, when present, directly supplies the GUID, label, LLF,
                    // image, colour and the geometry and export flags. The designer-document
                    // resolution below runs only when this leaves the GUID null.
                    var warpSymbol = LuminaireStorage.RetrieveWarpLuminaireSymbol(symbol);
                    hasVisualLightingData = warpSymbol.HasValue;
                    if (warpSymbol.HasValue)
                    {
                        var warpLum = warpSymbol.Value.Item1;
                        vlGuid = warpLum?.Guid;
                        vlLabel = warpLum?.Label ?? "";
                        vlLlf = warpLum?.LLF;
                        productImage = warpLum?.ProductImage;
                        symbolColor = GetLuminaireSymbolColor(warpLum);
                        isVisualRevitDefinition = IsRevitGeometryLuminaire(warpLum);
                        orphanCapable = VisualRevitAddin.Core.Warp.LuminaireDefinitionRules.CanExportWithoutInstances(warpLum);
                        if (fixtureDebugLoggingEnabled)
                            owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}' id={SymId}: WarpLuminaireSymbol found, guid={Guid}, label={Label}",
                                symbol.FamilyName, symbol.Name, Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(symbol.Id), vlGuid, vlLabel);
                    }
                    // GUID fallback order: the symbol's own stored definition GUID, then the first
                    // other type of the same family that has one, then the Revit-snapshot
                    // definition for this symbol id. The first hit stops the chain.
                    if (vlGuid == null)
                    {
                        vlGuid = LuminaireStorage.RetrieveRevitLuminaireDefinitionGuid(symbol);
                        if (fixtureDebugLoggingEnabled)
                            owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}' id={SymId}: RevitLumDefGuid={Guid}",
                                symbol.FamilyName, symbol.Name, Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(symbol.Id), vlGuid);
                        // Sibling-symbol fallback: if this symbol carries no GUID, look at the
                        // other types of the same family.
                        if (vlGuid == null && symbol.Family != null)
                        {
                            foreach (var siblingId in symbol.Family.GetFamilySymbolIds())
                            {
                                if (siblingId == symbol.Id) continue;
                                if (doc.GetElement(siblingId) is not FamilySymbol sibling) continue;
                                var siblingGuid = LuminaireStorage.RetrieveRevitLuminaireDefinitionGuid(sibling);
                                if (siblingGuid.HasValue)
                                {
                                    vlGuid = siblingGuid;
                                    if (fixtureDebugLoggingEnabled)
                                        owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}': sibling-symbol GUID fallback, found on sibling id={SibId}, guid={Guid}",
                                            symbol.FamilyName, symbol.Name, Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(siblingId), vlGuid);
                                    break;
                                }
                            }
                        }
                        if (vlGuid == null) // Initial Revit snapshot fallback
                        {
                            var symbolId = Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(symbol.Id);
                            if (fallbackDefsBySymbolId.TryGetValue(symbolId, out var initialDef))
                            {
                                vlGuid = initialDef.Guid;
                                if (fixtureDebugLoggingEnabled)
                                    owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}': initial Revit snapshot fallback, guid={Guid}",
                                        symbol.FamilyName, symbol.Name, vlGuid);
                            }
                        }
                        // Resolve label and LLF from the active designer document (authoritative for current state)
                        if (vlGuid != null)
                        {
                            // Looks the GUID up in the persisted document, else the in-memory
                            // designer document. When the match is found through a native alias,
                            // the row adopts the matched definition's GUID.
                            var bestDef = VisualRevitAddin.Core.Warp.LuminaireIdentityResolver.FindDefinitionByGuidOrNativeAlias(
                                vlGuid.Value, persistedDesignerDoc?.LuminaireDefinitions ?? designerDoc?.LuminaireDefinitions);
                            if (bestDef is not null && bestDef.Guid != vlGuid.Value)
                            {
                                var aliasGuid = vlGuid.Value;
                                vlGuid = bestDef.Guid;
                                if (fixtureDebugLoggingEnabled)
                                    owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}': native alias {AliasGuid} remapped to returned definition {Guid}",
                                        symbol.FamilyName, symbol.Name, aliasGuid, vlGuid);
                            }
                            if (bestDef == null)
                            {
                                // Probe values for the equivalent-definition search: the Catalog
                                // parameter or else the family name, and the model description or
                                // else the type name.
                                var rootCatalog = symbol.FindParameter("Catalog")?.AsString() ?? symbol.FamilyName;
                                var rootDescription = symbol.get_Parameter(BuiltInParameter.ALL_MODEL_DESCRIPTION)?.AsString() ?? symbol.Name;
                                var allDefs = persistedDesignerDoc?.LuminaireDefinitions ?? designerDoc?.LuminaireDefinitions;

                                if (allDefs != null)
                                {
                                    // Compiled geometry can carry a valid GUID but lost its real
                                    // Visual Revit product label. Never replace that label with the
                                    // diagnostic Revit/native equivalent just because it is the first match.
                                    bestDef = VisualRevitAddin.Core.Warp.LuminaireIdentityResolver.FindEquivalentVisualDefinition(
                                        new WarpLuminaireDefinition { Catalog = rootCatalog, Description = rootDescription },
                                        allDefs);
                                    if (bestDef is not null)
                                    {
                                        vlGuid = bestDef.Guid;
                                        if (fixtureDebugLoggingEnabled)
                                            owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}': Catalog+Description fallback, guid remapped to {Guid}",
                                                symbol.FamilyName, symbol.Name, vlGuid);
                                    }
                                }
                            }
                            // When no designer definition matched, the snapshot definitions are
                            // tried by GUID first and then by symbol id.
                            if (bestDef == null && luminaireDefsByGuid.TryGetValue(vlGuid.Value, out var initDef))
                                bestDef = initDef;                            // Initial snapshot fallback by GUID
                            else if (bestDef == null && fallbackDefsBySymbolId.TryGetValue(Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(symbol.Id), out var symDef))
                                bestDef = symDef;                             // Initial snapshot fallback by symbol id
                            // Every display field is overwritten from bestDef. A GUID with no
                            // matching definition therefore yields an empty label, a null LLF and
                            // whatever colour GetLuminaireSymbolColor gives for null.
                            vlLabel = bestDef?.Label ?? "";
                            vlLlf = bestDef?.LLF;
                            productImage = bestDef?.ProductImage;
                            symbolColor = GetLuminaireSymbolColor(bestDef);
                            isVisualRevitDefinition = IsRevitGeometryLuminaire(bestDef);
                            orphanCapable = VisualRevitAddin.Core.Warp.LuminaireDefinitionRules.CanExportWithoutInstances(bestDef);
                            // A non-null multi-geometry base label replaces the resolved label; a
                            // null result keeps it.
                            vlLabel = ResolveMultiGeometryBaseLabel(vlLabel, bestDef,
                                persistedDesignerDoc?.LuminaireDefinitions ?? designerDoc?.LuminaireDefinitions) ?? vlLabel;
                            if (fixtureDebugLoggingEnabled)
                                owner._logger.LogDebug("[Fixtures] Symbol '{Family}/{Type}': defSource={Source}, defMatch={Match}, label={Label}, llf={Llf}",
                                    symbol.FamilyName, symbol.Name,
                                    persistedDesignerDoc != null ? "persistedDesignerDoc" : designerDoc != null ? "designerDoc" : "null",
                                    bestDef != null, vlLabel, vlLlf);
                        }
                    }
                }
                catch (Exception ex)
                {
                    owner._logger.LogWarning(ex, "[Fixtures] Could not read VL data for symbol {SymbolId}", symbol.UniqueId);
                }

                // Determine scene memberships
                var hasGuidMatch = vlGuid.HasValue && (!hasVisualLightingData || isVisualRevitDefinition);
                // Both flags are true when the symbol has no stored luminaire data or that data is
                // a Revit-geometry definition, and the GUID flag also needs a GUID. For example, a
                // symbol carrying stored data for a non-Revit-geometry luminaire gets false for
                // both, even though it has a GUID.
                var hasLabelMatch = !hasVisualLightingData || isVisualRevitDefinition;
                // Adds "Revit" to this GUID's list in lumGuidToScenes at most once, ignoring case;
                // because the list is shared through the map, later symbols with the same GUID see
                // it too.
                if (hasGuidMatch && addRevitSceneMembership && vlGuid.HasValue)
                {
                    if (!lumGuidToScenes.TryGetValue(vlGuid.Value, out var sceneList))
                        lumGuidToScenes[vlGuid.Value] = sceneList = new List<string>();
                    if (!sceneList.Contains("Revit", StringComparer.OrdinalIgnoreCase))
                        sceneList.Add("Revit");
                }

                // Symbols without a GUID or without mapped scenes start with an empty list. The
                // three adjustments below run in order, so a later one overrides an earlier one:
                // the last replaces everything with just "Revit".
                IReadOnlyList<string> scenes = (vlGuid.HasValue && lumGuidToScenes.TryGetValue(vlGuid.Value, out var list))
                    ? list
                    : Array.Empty<string>();

                if (hasGuidMatch && designerDoc == null && persistedDesignerDoc == null)
                    scenes = EnsureRevitScene(scenes);

                if (!hasGuidMatch && !owner._appearanceService.Preferences.UseRevitScene)
                    scenes = RemoveRevitScene(scenes);

                if (hasGuidMatch && isRevitFakeScene)
                    scenes = new[] { "Revit" };

                // Feeds IsVisible. It is true when the category is shown and either there is no
                // view or at least one instance is not hidden; for example, 3 instances with 2
                // hidden gives true.
                var isHiddenInView = showLightingFixturesGlobally
                    && (activeView == null || !instances.All(fi => fi.IsHidden(activeView)));

                // Get preview image — stored product image > product image > symbol preview.
                var previewSw = System.Diagnostics.Stopwatch.StartNew();
                // Symbols with a GUID match or a Revit-geometry definition use only the Revit
                // symbol preview. Others try the stored product image, then the product image,
                // then the symbol preview, and the first non-null result wins.
                var preview = hasGuidMatch || isVisualRevitDefinition
                    ? owner.TryGetSymbolPreview(symbol)
                    : owner.TryLoadStoredProductImage(symbol, storedImageCache)
                        ?? owner.TryLoadProductImage(productImage, bitmapCache)
                        ?? owner.TryGetSymbolPreview(symbol);
                // Preview and photometry times are summed across symbols alongside call counts in
                // this state's fields.
                previewElapsedMs += previewSw.ElapsedMilliseconds;
                previewCount++;

                // IES photometry check
                var photometrySw = System.Diagnostics.Stopwatch.StartNew();
                var hasIes = owner.HasIesPhotometry(symbol);
                photometryCheckElapsedMs += photometrySw.ElapsedMilliseconds;
                photometryCheckCount++;

                // Phasing demolished info
                var demolishedPhaseName = (string?)null;
                // Demolition counting reads each instance's demolished phase, skips missing or
                // invalid ids, and only keeps those equal to the current phase id.
                var visualDemolishedCount = instances.Count(LuminaireEligibility.IsMarkedDeletedByVisual);
                var demolishedIds = instances.Select(fi => fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId()).ToList();
                var unfilteredDemolishedCount = currentViewPhaseId.HasValue
                    ? demolishedIds.Count(id => id is not null
                        && id != ElementId.InvalidElementId
                        && Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValueOrNull(id) == currentViewPhaseId.Value)
                    : 0;
                var currentPhaseDemolishedCount = currentViewPhaseId.HasValue
                    ? instances.Count(fi =>
                        LuminaireEligibility.IsMarkedDeletedByVisual(fi)
                        && fi.get_Parameter(BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId() is { } demoPhaseId
                        && Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValueOrNull(demoPhaseId) == currentViewPhaseId.Value)
                    : 0;
                // GUID-matched rows report only visual demolitions; others take the larger count.
                // For example, 4 instances with 1 visually marked and 3 demolished in the current
                // phase give 1 when GUID-matched and 3 otherwise.
                var demolishedCount = hasGuidMatch
                    ? visualDemolishedCount
                    : Math.Max(visualDemolishedCount, unfilteredDemolishedCount);
                // A phase name is set only when every instance counts as demolished and the phase
                // confirms it for all of them. It uses the phase's name, or "current phase" when
                // the id is not a Phase. Otherwise, if every instance is visually marked, the row
                // names Visual Lighting; for example, two marked GUID-matched instances demolished
                // in another phase get that name. Any other mix leaves the name null.
                if (currentViewPhaseId.HasValue
                    && demolishedCount == instances.Count
                    && ((!hasGuidMatch && unfilteredDemolishedCount == instances.Count) || currentPhaseDemolishedCount == instances.Count))
                {
                    var phaseElement = doc.GetElement(Revit.Utilities.Revit.RevitIdHelper.FromLong(currentViewPhaseId.Value));
                    demolishedPhaseName = (phaseElement as Phase)?.Name ?? "current phase";
                }
                else if (visualDemolishedCount == instances.Count)
                {
                    demolishedPhaseName = "Visual Lighting";
                }

                // Resolve the row label — see ResolveStickyScheduleLabel.
                vlLabel = owner.ResolveStickyScheduleLabel(symbol, instances, vlLabel, hasLabelMatch);

                // FamilyTypeId is the numeric symbol id, and the replaced-definition check uses
                // the final resolved GUID, after any alias or catalog remapping above.
                items.Add(new LightingFixtureItem
                {
                    FamilyName = symbol.FamilyName,
                    TypeName = symbol.Name,
                    VlLabel = vlLabel,
                    Llf = vlLlf,
                    InstanceCount = instances.Count,
                    VlGuid = vlGuid,
                    SceneNames = scenes,
                    FamilyImage = preview,
                    HasIesPhotometry = hasIes,
                    FamilyTypeId = Revit.Utilities.Revit.RevitIdHelper.GetRevitIdValue(symbol.Id),
                    SymbolColor = symbolColor,
                    CanExportDefinitionWithoutInstances = orphanCapable,
                    IsReplacedRevitDefinition = owner.IsReplacedRevitGeometryDefinition(symbol, vlGuid),
                    IsPhasingEnabled = owner.UsePhasing,
                    IsVisible = isHiddenInView,
                    DemolishedPhaseName = demolishedPhaseName,
                    DemolishedInstanceCount = demolishedCount
                });
            }

            // Append VL-created orphans (luminaire definitions with no placed instances) not already shown
            var existingGuids = items.Where(i => i.VlGuid.HasValue).Select(i => i.VlGuid!.Value).ToHashSet();
            // Orphan rows come from the persisted document, else the designer document, else an
            // empty list. GUIDs already shown by a placed-symbol row are skipped, as are
            // Revit-geometry definitions.
            var definitions = persistedDesignerDoc?.LuminaireDefinitions ?? designerDoc?.LuminaireDefinitions ?? new();
            foreach (var d in definitions)
            {
                if (existingGuids.Contains(d.Guid)) continue;
                if (IsRevitGeometryLuminaire(d)) continue;
                // Orphans keep their mapped scenes, with Revit removed when the Revit-scene
                // preference is off.
                IReadOnlyList<string> dScenes = lumGuidToScenes.TryGetValue(d.Guid, out var sl) ? sl : Array.Empty<string>();
                if (!owner._appearanceService.Preferences.UseRevitScene)
                    dScenes = RemoveRevitScene(dScenes);
                // Display name falls back from label to catalog to Unknown Luminaire, skipping
                // blank values; for example, label "  " with catalog "X" gives "X".
                var familyName = !string.IsNullOrWhiteSpace(d.Label) ? d.Label
                    : !string.IsNullOrWhiteSpace(d.Catalog) ? d.Catalog
                    : "Unknown Luminaire";
                items.Add(new LightingFixtureItem
                {
                    FamilyName = familyName,
                    TypeName = d.Catalog ?? "",
                    VlLabel = d.Label ?? "",
                    Llf = d.LLF,
                    InstanceCount = 0,
                    VlGuid = d.Guid,
                    CanExportDefinitionWithoutInstances = VisualRevitAddin.Core.Warp.LuminaireDefinitionRules.CanExportWithoutInstances(d),
                    SceneNames = dScenes,
                    FamilyImage = owner.TryLoadProductImage(d.ProductImage, bitmapCache),
                    SymbolColor = GetLuminaireSymbolColor(d),
                    IsPhasingEnabled = owner.UsePhasing,
                    IsVisible = true
                });
            }

            // The count covers every row in items, orphans included.
            owner._logger.LogDebug("[Fixtures] Lambda done: {ItemCount} items after filter", items.Count);
        }
    }
}
