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
        internal void CreateDefinitionFilters()
        {
            foreach (WarpLuminaireDefinition definition in definitionsNeedingFilters)
            {
                Guid definitionId = definition.Guid;
                string label = definition.Label;
                bool isRevitGeometry = LuminaireDefinitionRules.IsRevitGeometry(definition);
                ParameterFilterElement existing;
                // Filters are cached by label; a null label is looked up as the empty string, so
                // every unlabeled definition probes the same key.
                if (rsw().TryGetValue(label ?? string.Empty, out existing))
                {
                    // A cached filter of the other kind (visual versus Revit geometry) is left
                    // unassigned rather than reused, so that definition ends up with no filter in
                    // the result.
                    if (FilterMatchesDefinitionKind(existing, isRevitGeometry))
                        result[definitionId] = existing;
                }
                else
                {
                    // A failure to create one filter is logged and the loop moves on, so the
                    // remaining definitions still get their filters.
                    try
                    {
                        // Visual filters are matched by name, while Revit-geometry filters also
                        // take the definition ID and type parameter, so one label can back either
                        // kind depending on the definition.
                        ParameterFilterElement filter = isRevitGeometry ? CreateRevitGeometryLuminaireFilterInTransaction(
                            doc, label, definition.ID, typeParameterId, categoriesToFilter, rtb()) : CreateVisualLuminaireFilterInTransaction(
                            doc, label, rta(), categoriesToFilter);
                        if ((object)filter != null)
                        {
                            result[definitionId] = filter;
                            // Only labeled filters go into the name cache and the document cache;
                            // an unlabeled filter is still returned for its definition but is
                            // never found again by name.
                            if (!string.IsNullOrWhiteSpace(label))
                            {
                                rsw()[label] = filter;
                                AnalysisDisplayElementCache.Remember<ParameterFilterElement>(doc,
                                    ParameterFilterCacheKey(label), filter);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        ILogger logger = _logger;
                        if (logger != null)
                            logger.LogError(ex, "Luminaire definition filter '{FilterName}' not created.", new object[] {label});
                    }
                }
            }
        }
    }

    private sealed class FilterNameScope
    {
        public string filterName;
        public DefinitionFilterScope filterScope;

        internal ParameterFilterElement FindCachedFilter()
        {
            ParameterFilterElement filter;
            // A null filter name is looked up as the empty string; on a miss the out value is
            // null, which is what the caller receives.
            filterScope.rsw().TryGetValue(filterName ?? string.Empty, out filter);
            return filter;
        }

        internal bool MatchesFilterName(ParameterFilterElement filter)
        {
            // Filter names are compared without regard to case, unlike the exact-case match used
            // for schedule names.
            return string.Equals(((Element) filter).Name, filterName, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class FilterDeletionScope
    {
        public List<(string Name, ElementId Id)> deletableFilters;
        public DefinitionFilterScope filterScope;

        internal ICollection<ElementId> DeleteFilters()
        {
            // Every listed filter is deleted in a single call; the Id list is built before the
            // call, so the collection is not read during deletion.
            return filterScope.doc.Delete((ICollection<ElementId>) deletableFilters.Select(
                (pair => pair.Id)).ToList<ElementId>());
        }
    }

    private sealed class RowCounter
    {
        /// <summary>
        /// Shared between rows so that each placed instance gets the next Y offset, even across
        /// rooms.
        /// </summary>
        public int rowIndex;
    }

    private sealed class ScheduleImportScope
    {
        public string scheduleName;
        public string familyName;
        public Family family;
        public string modelFile;
        public FamilySymbol symbol;
        public ViewSchedule existingSchedules;
        public List<Element> exElements;
        public DefinitionFile defFile;
        public string[] headers;
        public string markerName;
        public List<string[]> dataRows;
        public RowCounter rowCounter;

        internal bool MatchesScheduleName(ViewSchedule vs)
        {
            // Schedule names match case-sensitively, while family names are matched ignoring case.
            return ((Element) vs).Name.Equals(scheduleName);
        }

        internal bool MatchesFamilyName(Family f)
        {
            return ((Element) f).Name.Equals(familyName, StringComparison.OrdinalIgnoreCase);
        }

        internal bool LoadFamilySymbol()
        {
            // The family is only loaded when no existing one was found by name; once loaded it is
            // renamed to the expected family name so the next import finds it.
            if ((object)family == null)
            {
                RevitContext.ActiveDocument.LoadFamily(modelFile, (IFamilyLoadOptions) new FamilyLoadOptions(), out family);
                if ((object) family != null)
                    ((Element) family).Name = familyName;
            }

            Family loadedFamily = family;
            ElementId symbolId;
            if ((object) loadedFamily == null)
                symbolId = null;
            else
                symbolId = loadedFamily.GetFamilySymbolIds().FirstOrDefault<ElementId>();
            ElementId elementId = symbolId;
            if (elementId != (ElementId) null)
                symbol = RevitContext.ActiveDocument.GetElement(elementId) as FamilySymbol;
            // Without a symbol no instances can be placed, so the caller gets false whether or not
            // a logger exists.
            if ((object) symbol == null)
            {
                ILogger logger = Importer._logger;
                if (logger == null)
                    return false;
                logger.LogError("Import Schedule: Failed to load Family Symbol from the model file.", Array.Empty<object>());
                return false;
            }

            // A symbol must be active before instances of it are created.
            if (!symbol.IsActive)
                symbol.Activate();
            return true;
        }

        internal void CreateScheduleElements()
        {
            // Re-importing a schedule replaces it: the old schedule and its tagged elements are
            // removed, skipping any the document refuses to delete.
            if ((object) existingSchedules != null)
            {
                if (((Element) existingSchedules).Id.CanBeDeleted(RevitContext.ActiveDocument))
                    RevitContext.ActiveDocument.Delete(((Element) existingSchedules).Id);
                if (exElements != null)
                {
                    foreach (Element element in exElements)
                    {
                        if (element.Id.CanBeDeleted(RevitContext.ActiveDocument))
                            RevitContext.ActiveDocument.Delete(element.Id);
                    }
                }
            }

            DefinitionGroup group =
                VisualLightingSharedParameter.GetOrCreateGroup(defFile, scheduleName + " Parameters", _logger);
            CategorySet categories = new CategorySet();
            // Every header becomes a shared text parameter bound to Generic Model instances, which
            // is the category the placeholder instances and the schedule use.
            categories.Insert(
                RevitContext.ActiveDocument.Settings.Categories[BuiltInCategory.OST_GenericModel]);
            Binding binding = RevitApiContext.Application.Create.NewInstanceBinding(categories);
            for (int l = 0; l < headers.Length; l++)
            {
                string header = headers[l].Trim();
                Definition definition = VisualLightingSharedParameter.GetOrCreateDefinition(defFile, group, header,
                    new ExternalDefinitionCreationOptions(header, SpecTypeId.String.Text), _logger);
                RevitContext.ActiveDocument.ParameterBindings.Insert(definition, binding, GroupTypeId.Data);
            }

            // The marker parameter stores the schedule name on each instance, so the schedule
            // filter can show only this import's rows.
            Definition markerDefinition = VisualLightingSharedParameter.GetOrCreateDefinition(defFile, group, markerName,
                new ExternalDefinitionCreationOptions(markerName, SpecTypeId.String.Text), _logger);
            RevitContext.ActiveDocument.ParameterBindings.Insert(markerDefinition, binding, GroupTypeId.Data);
            // Is -1 when no "Room" column exists, and then every row is placed from the origin.
            int roomColumn = headers.ToList<string>().IndexOf("Room");
            foreach (string[] row in dataRows)
            {
                // Rows whose column count differs from the header count are skipped, so the
                // indexing by header position below stays in range.
                if (row.Length != headers.Length)
                {
                    ILogger logger = Importer._logger;
                    if (logger == null)
                        continue;
                    logger.LogWarning(
                        $"Skipping malformed row in schedule '{scheduleName}': expected {headers.Length} columns, got {row.Length}",
                        Array.Empty<object>());
                    continue;
                }

                XYZ location = XYZ.Zero;
                Room room = null;
                if (roomColumn >= 0)
                {
                    string roomName = row[roomColumn];
                    // Room names must match exactly; when no room matches, the row falls back to
                    // the origin.
                    room = Enumerable.FirstOrDefault<Room>(
                        new FilteredElementCollector(RevitContext.ActiveDocument).OfCategory(
                            BuiltInCategory.OST_Rooms).WhereElementIsNotElementType().Cast<Room>(),
                        (Func<Room, bool>) (r => ((Element) r).Name.Equals(roomName)));
                }

                if ((object) room != null)
                {
                    // Instances are stacked one unit apart in Y, in row order. For example the
                    // third placed row sits at the room point plus (0, 2, 0).
                    XYZ point = (((Element) room).Location as LocationPoint).Point;
                    double offsetX = 0.0;
                    int index = rowCounter.rowIndex;
                    rowCounter.rowIndex = index + 1;
                    location = point + new XYZ(offsetX, (double) index, 0.0);
                }
                else
                {
                    double offsetX = 0.0;
                    int index = rowCounter.rowIndex;
                    rowCounter.rowIndex = index + 1;
                    location = new XYZ(offsetX, (double) index, 0.0);
                }

                FamilyInstance instance =
                    RevitContext.ActiveDocument.Create.NewFamilyInstance(location, symbol, StructuralType.NonStructural);
                for (int i = 0; i < headers.Length; i++)
                {
                    string value = row[i].Trim();
                    IEnumerator<Parameter> enumerator = ((Element) instance).GetParameters(headers[i].Trim()).GetEnumerator();
                    try
                    {
                        while (enumerator.MoveNext())
                        {
                            Parameter current = enumerator.Current;
                            // Only writable shared parameters are set, so built-in parameters that
                            // happen to share a header's name are left alone.
                            if (!((APIObject) current).IsReadOnly && current.IsShared)
                                current.Set(value);
                        }
                    }
                    finally
                    {
                        enumerator?.Dispose();
                    }
                }

                Parameter parameter = ((Element) instance).LookupParameter(markerName);
                if (parameter != null && !((APIObject) parameter).IsReadOnly)
                    parameter.Set(scheduleName);
            }

            ViewSchedule viewSchedule =
                ViewSchedule.CreateSchedule(RevitContext.ActiveDocument,
                    RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_GenericModel));
            ((Element) viewSchedule).Name = scheduleName;
            // Fields are added in the order the schedule lists them, not in header order.
            ScheduleDefinition definition = viewSchedule.Definition;
            List<SchedulableField> list1 = definition.GetSchedulableFields().ToList<SchedulableField>();
            ScheduleFieldId scheduleFieldId = (ScheduleFieldId) null;
            List<string> stringList = new List<string>();
            IEnumerator<SchedulableField> enumerator3 = list1.GetEnumerator();
            try
            {
                while (enumerator3.MoveNext())
                {
                    SchedulableField current = enumerator3.Current;
                    string name = current.GetName(RevitContext.ActiveDocument);
                    // Names already added are skipped, so a header that matches several
                    // schedulable fields is added only once.
                    if (!stringList.Contains(name) && (((Span<string>) this.headers).Contains<string>(name) ||
                                                       (name == this.markerName)))
                    {
                        ScheduleField scheduleField = definition.AddField(current);
                        stringList.Add(name);
                        if (name == this.markerName)
                        {
                            // The marker column is hidden but kept, because the filter below needs
                            // its field ID.
                            scheduleField.IsHidden = true;
                            scheduleFieldId = scheduleField.FieldId;
                        }

                        // Fields with a negative parameter id are hidden as well.
                        if (RevitIdHelper.GetValueOrInvalid(current.ParameterId) < 0L)
                            scheduleField.IsHidden = true;
                    }
                }
            }
            finally
            {
                enumerator3?.Dispose();
            }

            if (scheduleFieldId != (ScheduleFieldId) null)
            {
                // Limits the schedule to instances whose marker equals this schedule's name, so
                // rows from other imports do not show.
                ScheduleFilter scheduleFilter =
                    new ScheduleFilter(scheduleFieldId, ScheduleFilterType.Equal, this.scheduleName);
                definition.AddFilter(scheduleFilter);
            }
            else
            {
                ILogger logger = Importer._logger;
                if (logger == null)
                    return;
                logger.LogError("Import Schedule: Could not find VisualSchedule parameter in schedule fields.",
                    Array.Empty<object>());
            }
        }
    }

    private sealed class AnalysisViewScope
    {
        public WarpDesignerDocument designerDoc;
        public View3D existingView3D;
        public bool hasMultipleScenes;
        public View mainView;
        public Document doc;
        public List<(Guid SceneId, View View)> generatedViews;
        public long? importPhaseElementId;
        public Dictionary<Guid, ParameterFilterElement> visualLuminaireFilters;
        public ParameterFilterElement revitLuminaireFilter;
        public List<View> ceilingPlanViews;
        public List<View> floorPlanViews;

        internal bool IsSceneIncluded(WarpSceneDefinition def)
        {
            // A scene with no luminaire settings and no calc areas is included only when it is the
            // active scene; any other scene is always included.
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
            // Templates and the main view are excluded; only 3D, floor plan and ceiling plan views
            // qualify as sources.
            return !v.IsTemplate && ((Element) v).Id != ((Element) mainView).Id && (v.ViewType == ViewType.ThreeD ||
                                                                                    v.ViewType == ViewType.FloorPlan ||
                                                                                    v.ViewType == ViewType.CeilingPlan);
        }

        internal ICollection<ElementId> DeleteMainView()
        {
            return this.doc.Delete(((Element) this.mainView).Id);
        }
    }

    private sealed class SceneScope
    {
        public WarpSceneDefinition scene;
        public AnalysisViewScope viewScope;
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

        internal void CreateSceneViews()
        {
            // The existing 3D view is reused only when a single scene is imported; with several
            // scenes each one gets a duplicate of the main view.
            bool reuseExistingView = sceneScope.viewScope.existingView3D != null && !sceneScope.viewScope.hasMultipleScenes;
            View3D view3D;
            if (reuseExistingView)
            {
                view3D = sceneScope.viewScope.existingView3D;
                mainResultViewId = ((Element) sceneScope.viewScope.existingView3D).Id;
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
                // A reused perspective view is left as it is; a duplicated view is switched to
                // isometric even when it was perspective. Locked views cannot be toggled.
                if (view3D != null && !view3D.IsLocked && !(reuseExistingView & isPerspective))
                    view3D.ToggleToIsometric();
                // Renaming happens only for new views, so a reused view keeps its name. Names get
                // the scene suffix only when several scenes exist.
                if (!reuseExistingView)
                {
                    string name = "Visual Lighting Analysis";
                    if (sceneScope.viewScope.hasMultipleScenes)
                        name = name + " (" + sceneScope.scene.Name + ")";

                    ((Element) view3D).Name = Importer.GetUniqueViewName(sceneScope.viewScope.doc, name, ViewType.ThreeD);
                }
            }
            catch (Exception ex)
            {
                ILogger logger = Importer._logger;
                if (logger != null)
                    logger.LogDebug(ex, "Failed to prepare 3D analysis view {ViewName}", new object[] {view3D?.Name});
            }

            ((Element) view3D).ChangeTypeId(((Element) visualExportView3DType).Id);
            sceneScope.viewScope.generatedViews.Add((sceneScope.scene.Id, (View) view3D));
            long? phaseElementId;
            // The phase is set only when an import phase is known; otherwise the view keeps the
            // phase copied from its source.
            if (sceneScope.viewScope.importPhaseElementId.HasValue)
            {
                phaseElementId = sceneScope.viewScope.importPhaseElementId;
                Parameter parameter = ((Element) view3D).get_Parameter(BuiltInParameter.VIEW_PHASE);
                if (parameter != null)
                    parameter.Set(RevitIdHelper.FromLong(phaseElementId.Value));
            }

            WarpSceneDefinition sceneDefinition = sceneScope.viewScope.designerDoc.SceneDefinitions.FirstOrDefault<WarpSceneDefinition>(
                (Func<WarpSceneDefinition, bool>) (sceneScope.sceneMatcher ??= (s => s.Id == sceneScope.scene.Id)));
            bool isRevitScene = LuminaireDefinitionRules.IsRevitScene(sceneScope.scene);

            HashSet<Guid> visibleVlDefIds = Importer.ComputeVisibleLuminaireDefIds(sceneScope.viewScope.designerDoc,
                new HashSet<Guid> { sceneScope.scene.Id }, true);

            // A luminaire shows when its definition is visible in this scene, or when it uses
            // Revit geometry and the scene is a Revit scene.
            Func<Guid, bool> luminaireFilter = (luminaireDefId => {
                WarpLuminaireDefinition definition = sceneScope.viewScope.designerDoc?.LuminaireDefinitions.FirstOrDefault<WarpLuminaireDefinition>(
                    (Func<WarpLuminaireDefinition, bool>)(d => d.Guid == luminaireDefId));
                bool isRevitGeometry = Importer.IsRevitGeometryDefinition(definition);
                return (visibleVlDefIds != null && visibleVlDefIds.Contains(luminaireDefId)) || (isRevitGeometry & isRevitScene);
            });

            Importer.ViewImportCalcGridsInternal(view3D, sceneScope.viewScope.designerDoc, sceneDefinition, null, null, true);
            Importer.ViewSaveVisualAnalysisFlag(view3D, true);
            // Individual filters are applied first, and only then is the legacy combined filter
            // removed, so the view never ends up without luminaire filtering.
            if (sceneScope.viewScope.visualLuminaireFilters != null && sceneScope.viewScope.visualLuminaireFilters.Count > 0)
            {
                Importer.ViewSetIndividualFilterCore(view3D, sceneScope.viewScope.visualLuminaireFilters, luminaireFilter,
                    sceneScope.viewScope.designerDoc);
                Importer.ViewRemoveLegacyVisualLuminaireFilter(sceneScope.viewScope.doc, view3D);
            }

            if (sceneScope.viewScope.revitLuminaireFilter != null)
                Importer.ViewSetRevitFilterCore(view3D, sceneScope.viewScope.revitLuminaireFilter, isRevitScene);
            foreach (View ceilingPlanView in sceneScope.viewScope.ceilingPlanViews)
            {
                // Every scene gets its own copy of each source ceiling plan, and the copy is
                // configured like the 3D view.
                ElementId viewId = ceilingPlanView.Duplicate(ViewDuplicateOption.WithDetailing);
                View view = sceneScope.viewScope.doc.GetElement(viewId) as View;
                try
                {
                    string baseViewName = Importer.GetBaseViewName(((Element) view).Name);
                    string str = !sceneScope.viewScope.hasMultipleScenes ? baseViewName + " (Visual Lighting Analysis)" : baseViewName + " (" + sceneScope.scene.Name + ")";
                    ((Element) view).Name = Importer.GetUniqueViewName(sceneScope.viewScope.doc, str, ViewType.CeilingPlan);
                }
                catch (Exception ex)
                {
                    ILogger logger = Importer._logger;
                    if (logger != null)
                        logger.LogDebug(ex, "Failed to rename ceiling analysis view {ViewName}", new object[] {view?.Name});
                }

                ((Element) view).ChangeTypeId(((Element) visualExportViewCeilingPlanType).Id);
                sceneScope.viewScope.generatedViews.Add((sceneScope.scene.Id, view));
                long phaseId;
                if (sceneScope.viewScope.importPhaseElementId.HasValue)
                {
                    phaseId = sceneScope.viewScope.importPhaseElementId.Value;
                    Parameter parameter = ((Element) view).get_Parameter(BuiltInParameter.VIEW_PHASE);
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

            foreach (View floorPlanView in sceneScope.viewScope.floorPlanViews)
            {
                ElementId viewId1 = floorPlanView.Duplicate(ViewDuplicateOption.WithDetailing);
                View view = sceneScope.viewScope.doc.GetElement(viewId1) as View;
                // The view range is set before the rename, so a rename failure does not skip it.
                Importer.SetViewRange(view);
                try
                {
                    string baseViewName = Importer.GetBaseViewName(((Element) view).Name);
                    string str1 = !sceneScope.viewScope.hasMultipleScenes ? baseViewName + " (Visual Lighting Analysis)" : baseViewName + " (" + sceneScope.scene.Name + ")";
                    Document doc = sceneScope.viewScope.doc;
                    string str2 = str1;
                    ((Element) view).Name = Importer.GetUniqueViewName(doc, str2, ViewType.FloorPlan);
                }
                catch (Exception ex)
                {
                    ILogger logger = Importer._logger;
                    if (logger != null)
                    {
                        object[] args = new object[1] { view?.Name };
                        logger.LogDebug(ex, "Failed to rename floor analysis view {ViewName}", args);
                    }
                }

                ((Element) view).ChangeTypeId(((Element) visualExportViewFloorPlanType).Id);
                sceneScope.viewScope.generatedViews.Add((sceneScope.scene.Id, view));
                long phaseId;
                if (sceneScope.viewScope.importPhaseElementId.HasValue)
                {
                    phaseId = sceneScope.viewScope.importPhaseElementId.Value;
                    Parameter parameter = ((Element) view).get_Parameter(BuiltInParameter.VIEW_PHASE);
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

    private sealed class LuminaireVisibilityScope
    {
        public HashSet<Guid> visibleVlDefIds;
        public bool isRevitScene;
        public SceneViewScope sceneViewScope;

        internal bool IsLuminaireVisible(Guid luminaireDefId)
        {
            // Uses the same visibility rule as the lambda in CreateSceneViews; the two must be
            // kept in step.
            return (this.visibleVlDefIds != null && this.visibleVlDefIds.Contains(luminaireDefId))
                   || (Importer.IsRevitGeometryDefinition(sceneViewScope.sceneScope.viewScope.designerDoc?.LuminaireDefinitions.FirstOrDefault<WarpLuminaireDefinition>
                       (d => d.Guid == luminaireDefId)) & this.isRevitScene);
        }
    }

    private sealed class LuminaireDefinitionMatcher
    {
        public Guid luminaireDefId;

        internal bool Matches(WarpLuminaireDefinition d)
        {
            return d.Guid == luminaireDefId;
        }
    }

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

        internal bool MatchesViewFamilyAndName(ViewFamilyType x)
        {
            // Looks for a type already created for this import by family and name, so that
            // duplicates are not made on every run.
            return x.ViewFamily == this.viewFamilyType && ((Element) x).Name == this.viewTypeName;
        }

        internal ViewFamilyType DuplicateViewType()
        {
            // The duplicate is stored as the visual type, so later lookups use it.
            return this.visualViewType = ((ElementType) this.anyViewType).Duplicate(this.viewTypeName) as ViewFamilyType;
        }
    }

    private sealed partial class VisibleLuminaireScope
    {
        public WarpDesignerDocument designerDoc;
        public HashSet<Guid> visibleLuminaireDefIds;
        public bool includeRevit;
    }
}
