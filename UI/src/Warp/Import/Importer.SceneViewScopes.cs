/*
 * Holds the state objects and steps that set up luminaire parameter filters and lighting-analysis
 * views inside a Revit document during a Warp import.
 * DefinitionFilterScope.CreateDefinitionFilters reuses or creates one filter per luminaire
 * definition and records it in a result map keyed by definition Guid. AnalysisViewScope carries
 * the document, source views, phase and filters shared by every scene. SceneScope pairs one scene
 * with that shared state. SceneViewScope.CreateSceneViews then produces the 3D, ceiling-plan and
 * floor-plan views for that scene, and ViewTypeScope finds or duplicates the view family types
 * those views are switched to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Extensions;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Turbolift.WarpClasses;
using VisualRevitAddin.Core.Warp;
using ViewType = Autodesk.Revit.DB.ViewType;

namespace Warp.Import;

public static partial class Importer
{
    private sealed partial class DefinitionFilterScope
    {
        /// <summary>
        /// Walks each definition in turn and tries an existing filter with the same label first,
        /// creating a new one only when no such name exists. A name hit whose kind does not match
        /// leaves the definition out of result and creates no replacement.
        /// </summary>
        internal void CreateDefinitionFilters()
        {
            foreach (WarpLuminaireDefinition definition in definitionsNeedingFilters)
            {
                Guid definitionId = definition.Guid;
                string label = definition.Label;
                bool isRevitGeometry = LuminaireDefinitionRules.IsRevitGeometry(definition);
                ParameterFilterElement existing;
                // A null label is looked up under the empty-string key, so it can still hit an
                // entry stored under that key.
                if (GetFiltersByName().TryGetValue(label ?? string.Empty, out existing))
                {
                    if (FilterMatchesDefinitionKind(existing, isRevitGeometry))
                        result[definitionId] = existing;
                }
                else
                {
                    try
                    {
                        // Revit-geometry definitions get a filter built from the definition ID,
                        // the type parameter and the Revit-geometry shared parameters. All other
                        // definitions get a visual filter built from shared parameters looked up
                        // by name.
                        ParameterFilterElement filter = isRevitGeometry ? CreateRevitGeometryLuminaireFilterInTransaction(
                            doc, label, definition.ID, typeParameterId, categoriesToFilter, GetRevitGeometrySharedParameters()) : CreateVisualLuminaireFilterInTransaction(
                            doc, label, GetSharedParametersByName(), categoriesToFilter);
                        if (filter != null)
                        {
                            result[definitionId] = filter;
                            // Only non-blank labels go into the name map and the document cache. A
                            // later definition with the same label in this loop therefore reuses
                            // this filter instead of creating a second one.
                            if (!string.IsNullOrWhiteSpace(label))
                            {
                                GetFiltersByName()[label] = filter;
                                AnalysisDisplayElementCache.Remember<ParameterFilterElement>(doc,
                                    ParameterFilterCacheKey(label), filter);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed creation is only logged. That definition stays absent from
                        // result and the loop moves on to the next one.
                        _logger?.LogError(ex, "Luminaire definition filter '{FilterName}' not created.", new object[] {label});
                    }
                }
            }
        }
    }

    /// <summary>
    /// Looks up a single filter by name through the shared name map of a DefinitionFilterScope.
    /// </summary>
    private sealed class FilterNameScope
    {
        public string filterName;
        public DefinitionFilterScope filterScope;

        internal ParameterFilterElement FindCachedFilter()
        {
            ParameterFilterElement filter;
            // A null filterName looks up the empty-string key. A miss returns null.
            filterScope.GetFiltersByName().TryGetValue(filterName ?? string.Empty, out filter);
            return filter;
        }

        internal bool MatchesFilterName(ParameterFilterElement filter)
        {
            // Ordinal and case-insensitive, so a filter named "AREA A" matches filterName "Area
            // A".
            return string.Equals(filter.Name, filterName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class FilterDeletionScope
    {
        public List<(string Name, ElementId Id)> deletableFilters;
        public DefinitionFilterScope filterScope;

        /// <summary>
        /// Deletes every listed filter id in one Document.Delete call. The returned collection
        /// holds the ids Revit removed, which can include elements that depended on those filters.
        /// </summary>
        internal ICollection<ElementId> DeleteFilters()
        {
            return filterScope.doc.Delete(deletableFilters.Select(
                (pair => pair.Id)).ToList<ElementId>());
        }
    }

    /// <summary>
    /// Shared state for generating analysis views; every field is read by
    /// SceneViewScope.CreateSceneViews for each scene.
    /// </summary>
    private sealed class AnalysisViewScope
    {
        public WarpDesignerDocument designerDoc;
        public View3D existingView3D;
        public bool hasMultipleScenes;
        public View mainView;
        public Document doc;
        public List<(Guid SceneId, View View)> generatedViews;
        /// <summary>
        /// Held as a long and converted with RevitIdHelper.FromLong when applied. Null leaves each
        /// generated view on the phase it was duplicated with.
        /// </summary>
        public long? importPhaseElementId;
        public Dictionary<Guid, ParameterFilterElement> visualLuminaireFilters;
        public ParameterFilterElement revitLuminaireFilter;
        public List<View> ceilingPlanViews;
        public List<View> floorPlanViews;

        /// <summary>
        /// A scene that includes any luminaire settings or any calc areas always counts. An empty
        /// scene counts only when it is the active scene, and never when no scene is active.
        /// </summary>
        internal bool IsSceneIncluded(WarpSceneDefinition def)
        {
            if (!def.IncludedLuminaireDefinitionSettings.Any() && !def.IncludedCalcAreas.Any())
            {
                Guid sceneId = def.Id;
                Guid? activeScene = designerDoc.ActiveScene;
                if (!activeScene.HasValue)
                    return false;
                return sceneId == activeScene.GetValueOrDefault();
            }

            return true;
        }

        internal bool IsAnalysisSourceView(View v)
        {
            // Rejects templates and the main view itself, and accepts only 3D, floor-plan and
            // ceiling-plan views.
            return !v.IsTemplate && v.Id != mainView.Id && (v.ViewType == ViewType.ThreeD ||
                                                            v.ViewType == ViewType.FloorPlan ||
                                                            v.ViewType == ViewType.CeilingPlan);
        }

        internal ICollection<ElementId> DeleteMainView()
        {
            return this.doc.Delete(this.mainView.Id);
        }
    }

    private sealed class SceneScope
    {
        public WarpSceneDefinition scene;
        public AnalysisViewScope viewScope;
        /// <summary>
        /// Starts null and is filled in lazily by CreateSceneViews through ??=, so later lookups
        /// reuse the same delegate.
        /// </summary>
        public Func<WarpSceneDefinition, bool> sceneMatcher;

        internal bool MatchesScene(WarpSceneDefinition s)
        {
            return s.Id == scene.Id;
        }
    }

    private sealed class SceneViewScope
    {
        public ElementId mainResultViewId;
        public ViewFamilyType visualExportView3DType;
        public ViewFamilyType visualExportViewCeilingPlanType;
        public ViewFamilyType visualExportViewFloorPlanType;
        public SceneScope sceneScope;

        /// <summary>
        /// Builds one 3D view and one duplicate of each ceiling and floor plan for the scene. Every
        /// view gets the same steps: switch to the export view type, record it with the scene id,
        /// apply the import phase, add calc grids, set the analysis flag, and apply the luminaire
        /// filters.
        /// </summary>
        internal void CreateSceneViews()
        {
            // An existing 3D view is reused only in single-scene imports. With several scenes,
            // each scene gets its own detailed duplicate of the main view.
            bool reuseExistingView = sceneScope.viewScope.existingView3D != null && !sceneScope.viewScope.hasMultipleScenes;
            View3D view3D;
            if (reuseExistingView)
            {
                view3D = sceneScope.viewScope.existingView3D;
                mainResultViewId = sceneScope.viewScope.existingView3D.Id;
            }
            else
            {
                mainResultViewId = sceneScope.viewScope.mainView.Duplicate(ViewDuplicateOption.WithDetailing);
                view3D = sceneScope.viewScope.doc.GetElement(mainResultViewId) as View3D;
            }

            try
            {
                bool isPerspective;
                if (view3D != null)
                    isPerspective = view3D.IsPerspective;
                else
                    isPerspective = false;
                // Locked views are never toggled. A reused perspective view also stays
                // perspective, while a duplicated perspective view is switched to isometric.
                if (view3D != null && !view3D.IsLocked && !(reuseExistingView & isPerspective))
                    view3D.ToggleToIsometric();
                if (!reuseExistingView)
                {
                    // The duplicate is named "Visual Lighting Analysis", or "Visual Lighting
                    // Analysis (Evening)" for a scene named Evening when there are several scenes.
                    // A reused view keeps its own name.
                    string name = "Visual Lighting Analysis";
                    if (sceneScope.viewScope.hasMultipleScenes)
                        name = name + " (" + sceneScope.scene.Name + ")";

                    view3D.Name = Importer.GetUniqueViewName(sceneScope.viewScope.doc, name, ViewType.ThreeD);
                }
            }
            catch (Exception ex)
            {
                // Failures while preparing the view are logged at debug level, and type, phase,
                // grids and filters are still applied afterwards.
                Importer._logger?.LogDebug(ex, "Failed to prepare 3D analysis view {ViewName}", new object[] {view3D?.Name});
            }

            view3D.ChangeTypeId(visualExportView3DType.Id);
            sceneScope.viewScope.generatedViews.Add((sceneScope.scene.Id, view3D));
            long? phaseElementId;
            // The phase is written only when an import phase was given and the view exposes
            // VIEW_PHASE.
            if (sceneScope.viewScope.importPhaseElementId.HasValue)
            {
                phaseElementId = sceneScope.viewScope.importPhaseElementId;
                Parameter parameter = view3D.get_Parameter(BuiltInParameter.VIEW_PHASE);
                if (parameter != null)
                    parameter.Set(RevitIdHelper.FromLong(phaseElementId.Value));
            }

            // Finds the designer document's scene with this scene's id for calc-grid import. The
            // result is null when none matches.
            WarpSceneDefinition sceneDefinition = sceneScope.viewScope.designerDoc.SceneDefinitions.FirstOrDefault<WarpSceneDefinition>(
                (sceneScope.sceneMatcher ??= (s => s.Id == sceneScope.scene.Id)));
            bool isRevitScene = LuminaireDefinitionRules.IsRevitScene(sceneScope.scene);

            // Visibility is computed for this one scene only, so each scene's views show their own
            // luminaires.
            HashSet<Guid> visibleVlDefIds = Importer.ComputeVisibleLuminaireDefIds(sceneScope.viewScope.designerDoc,
                new HashSet<Guid> { sceneScope.scene.Id }, true);

            // A definition is visible when it is in the scene's visible set, or when it is Revit
            // geometry and the scene is a Revit scene. The definition is looked up by Guid on each
            // call, and the single & evaluates both operands.
            Func<Guid, bool> luminaireFilter = (luminaireDefId => {
                WarpLuminaireDefinition definition = sceneScope.viewScope.designerDoc?.LuminaireDefinitions.FirstOrDefault<WarpLuminaireDefinition>(
                    (d => d.Guid == luminaireDefId));
                bool isRevitGeometry = Importer.IsRevitGeometryDefinition(definition);
                return (visibleVlDefIds != null && visibleVlDefIds.Contains(luminaireDefId)) || (isRevitGeometry & isRevitScene);
            });

            Importer.ViewImportCalcGridsInternal(view3D, sceneScope.viewScope.designerDoc, sceneDefinition, null, null, true);
            Importer.ViewSaveVisualAnalysisFlag(view3D, true);
            // Per-definition filters are applied only when some exist, and the legacy visual
            // luminaire filter is then removed from the view.
            if (sceneScope.viewScope.visualLuminaireFilters != null && sceneScope.viewScope.visualLuminaireFilters.Count > 0)
            {
                Importer.ViewSetIndividualFilterCore(view3D, sceneScope.viewScope.visualLuminaireFilters, luminaireFilter,
                    sceneScope.viewScope.designerDoc);
                Importer.ViewRemoveLegacyVisualLuminaireFilter(sceneScope.viewScope.doc, view3D);
            }

            if (sceneScope.viewScope.revitLuminaireFilter != null)
                Importer.ViewSetRevitFilterCore(view3D, sceneScope.viewScope.revitLuminaireFilter, isRevitScene);
            // Each source ceiling plan is duplicated with detailing and its base name gets a
            // suffix. For example "Level 1" becomes "Level 1 (Visual Lighting Analysis)" with one
            // scene, or "Level 1 (Evening)" with several scenes.
            foreach (View ceilingPlanView in sceneScope.viewScope.ceilingPlanViews)
            {
                ElementId viewId = ceilingPlanView.Duplicate(ViewDuplicateOption.WithDetailing);
                View view = sceneScope.viewScope.doc.GetElement(viewId) as View;
                try
                {
                    string baseViewName = Importer.GetBaseViewName(view.Name);
                    string viewName = !sceneScope.viewScope.hasMultipleScenes ? baseViewName + " (Visual Lighting Analysis)" : baseViewName + " (" + sceneScope.scene.Name + ")";
                    view.Name = Importer.GetUniqueViewName(sceneScope.viewScope.doc, viewName, ViewType.CeilingPlan);
                }
                catch (Exception ex)
                {
                    // A failed rename is only logged, and the duplicate keeps its default name.
                    Importer._logger?.LogDebug(ex, "Failed to rename ceiling analysis view {ViewName}", new object[] {view?.Name});
                }

                // The type change and the remaining steps run whether or not the rename succeeded.
                view.ChangeTypeId(visualExportViewCeilingPlanType.Id);
                sceneScope.viewScope.generatedViews.Add((sceneScope.scene.Id, view));
                long phaseId;
                if (sceneScope.viewScope.importPhaseElementId.HasValue)
                {
                    phaseId = sceneScope.viewScope.importPhaseElementId.Value;
                    Parameter parameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
                    if (parameter != null)
                        parameter.Set(RevitIdHelper.FromLong(phaseId));
                }

                Importer.ViewImportCalcGridsInternal(view, sceneScope.viewScope.designerDoc, sceneDefinition, null, null, true);
                Importer.ViewSaveVisualAnalysisFlag(view, true);
                if (sceneScope.viewScope.visualLuminaireFilters != null && sceneScope.viewScope.visualLuminaireFilters.Count > 0)
                {
                    Importer.ViewSetIndividualFilterCore(view, sceneScope.viewScope.visualLuminaireFilters, luminaireFilter,
                        sceneScope.viewScope.designerDoc);
                    Importer.ViewRemoveLegacyVisualLuminaireFilter(sceneScope.viewScope.doc, view);
                }

                if (sceneScope.viewScope.revitLuminaireFilter != null)
                    Importer.ViewSetRevitFilterCore(view, sceneScope.viewScope.revitLuminaireFilter, isRevitScene);
            }

            // Floor plans follow the same steps as ceiling plans, except SetViewRange is applied
            // to each duplicate before it is renamed.
            foreach (View floorPlanView in sceneScope.viewScope.floorPlanViews)
            {
                ElementId floorPlanViewId = floorPlanView.Duplicate(ViewDuplicateOption.WithDetailing);
                View view = sceneScope.viewScope.doc.GetElement(floorPlanViewId) as View;
                Importer.SetViewRange(view);
                try
                {
                    string baseViewName = Importer.GetBaseViewName(view.Name);
                    string viewName = !sceneScope.viewScope.hasMultipleScenes ? baseViewName + " (Visual Lighting Analysis)" : baseViewName + " (" + sceneScope.scene.Name + ")";
                    view.Name = Importer.GetUniqueViewName(sceneScope.viewScope.doc, viewName, ViewType.FloorPlan);
                }
                catch (Exception ex)
                {
                    Importer._logger?.LogDebug(ex, "Failed to rename floor analysis view {ViewName}", new object[] {view?.Name});
                }

                view.ChangeTypeId(visualExportViewFloorPlanType.Id);
                sceneScope.viewScope.generatedViews.Add((sceneScope.scene.Id, view));
                long phaseId;
                if (sceneScope.viewScope.importPhaseElementId.HasValue)
                {
                    phaseId = sceneScope.viewScope.importPhaseElementId.Value;
                    Parameter parameter = view.get_Parameter(BuiltInParameter.VIEW_PHASE);
                    if (parameter != null)
                        parameter.Set(RevitIdHelper.FromLong(phaseId));
                }

                Importer.ViewImportCalcGridsInternal(view, sceneScope.viewScope.designerDoc, sceneDefinition, null, null, true);
                Importer.ViewSaveVisualAnalysisFlag(view, true);
                if (sceneScope.viewScope.visualLuminaireFilters != null && sceneScope.viewScope.visualLuminaireFilters.Count > 0)
                {
                    Importer.ViewSetIndividualFilterCore(view, sceneScope.viewScope.visualLuminaireFilters, luminaireFilter,
                        sceneScope.viewScope.designerDoc);
                    Importer.ViewRemoveLegacyVisualLuminaireFilter(sceneScope.viewScope.doc, view);
                }

                if (sceneScope.viewScope.revitLuminaireFilter != null)
                    Importer.ViewSetRevitFilterCore(view, sceneScope.viewScope.revitLuminaireFilter, isRevitScene);
            }
        }
    }

    /// <summary>
    /// Applies the same visibility rule as the luminaireFilter delegate in CreateSceneViews, using
    /// its own visible set and Revit-scene flag.
    /// </summary>
    private sealed class LuminaireVisibilityScope
    {
        public HashSet<Guid> visibleVlDefIds;
        public bool isRevitScene;
        public SceneViewScope sceneViewScope;

        internal bool IsLuminaireVisible(Guid luminaireDefId)
        {
            // True when the definition is in the visible set, or when it is Revit geometry and the
            // scene is a Revit scene. The definition is found by Guid through the owning
            // SceneViewScope's designer document.
            return (this.visibleVlDefIds != null && this.visibleVlDefIds.Contains(luminaireDefId))
                   || (Importer.IsRevitGeometryDefinition(sceneViewScope.sceneScope.viewScope.designerDoc?.LuminaireDefinitions.FirstOrDefault<WarpLuminaireDefinition>
                       (d => d.Guid == luminaireDefId)) & this.isRevitScene);
        }
    }

    /// <summary>
    /// Predicate state for finding one luminaire definition by Guid.
    /// </summary>
    private sealed class LuminaireDefinitionMatcher
    {
        public Guid luminaireDefId;

        internal bool Matches(WarpLuminaireDefinition d)
        {
            return d.Guid == luminaireDefId;
        }
    }

    /// <summary>
    /// Holds the view family and type name to search for, plus the matched or newly made type.
    /// </summary>
    private sealed class ViewTypeScope
    {
        public ViewFamily viewFamilyType;
        public string viewTypeName;
        public ViewFamilyType visualViewType;
        public ViewFamilyType anyViewType;

        internal bool MatchesViewFamily(ViewFamilyType x)
        {
            return x.ViewFamily == this.viewFamilyType;
        }

        /// <summary>
        /// Unlike the filter-name match, this name comparison is exact and case-sensitive.
        /// </summary>
        internal bool MatchesViewFamilyAndName(ViewFamilyType x)
        {
            return x.ViewFamily == this.viewFamilyType && x.Name == this.viewTypeName;
        }

        /// <summary>
        /// Duplicates anyViewType under viewTypeName, stores the copy in visualViewType and returns
        /// it. The result is null when the duplicate is not a ViewFamilyType.
        /// </summary>
        internal ViewFamilyType DuplicateViewType()
        {
            return this.visualViewType = this.anyViewType.Duplicate(this.viewTypeName) as ViewFamilyType;
        }
    }

    private sealed partial class VisibleLuminaireScope
    {
        /// <summary>
        /// Inputs for working out which luminaire definitions are visible: the designer document,
        /// the visible-id set, and whether Revit-geometry luminaires are included.
        /// </summary>
        public WarpDesignerDocument designerDoc;
        public HashSet<Guid> visibleLuminaireDefIds;
        public bool includeRevit;
    }
}
