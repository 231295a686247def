using System.Text.Json;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Microsoft.Extensions.Logging;
using Nice3point.Revit.Toolkit;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using VelreBex.ExtensionMethods;
using VelreBex.Revit;
using VisualRevitAddin.Core.Warp;

namespace Warp.Import;

/// <summary>Which Revit luminaires an import marks as replaced by the designer's.</summary>
public enum RevitLuminaireReplacementScope
{
    AllInstancesOfExportedTypes,
    ExportedInstancesOnly,
}

/// <summary>
/// The Warp importer's own state and methods: brings a designer document (luminaire definitions,
/// scenes, calculation grids) into the Revit project and shows its scenes and results in views.
/// The closure classes in Importer.cs, .2 and .3 hold the larger steps.
/// </summary>
public static partial class Importer
{
    internal static ILogger _logger;

    public static void SetLogger(ILogger logger) => _logger = logger;

    private const string RevitLuminaireFilterName = "Revit Lighting Fixtures";
    private const string LegacyVisualLuminaireFilterName = "Visual Lighting Fixtures";
    private const string VisualLuminaireParameterName = "Visual Luminaire";
    private const string AnalysisViewTypeName = "Visual Lighting Analysis";

    // Bumped whenever a document's designer data changes, so calculation display keys go stale.
    private static readonly Dictionary<string, long> VisualDataVersions = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Runs the work in its own transaction, or in the caller's where the document is already
    /// being modified (the importer's steps call each other). Failures are logged, and rethrown
    /// only where asked.
    /// </summary>
    private static void InTransaction(Document doc, string name, Action action, bool throwOnFailure = false)
    {
        if (doc.IsModifiable) action();
        else RevitTransaction.Run(doc, name, action, _logger, throwOnFailure);
    }

    #region Import

    /// <summary>
    /// Brings the designer document back into the project: makes or refreshes a lighting fixture
    /// type per Visual luminaire definition and places the design's luminaires on them, keeps the
    /// document in the Visual data storage, marks the exported Revit luminaires as replaced, creates
    /// the luminaire filters, and makes one analysis 3D view (and a copy of each lighting plan) per
    /// scene with its calculation results. The definitions' index defaults to the document's own.
    /// </summary>
    public static void ImportDesignerDocument(
        Document doc,
        View activeView,
        WarpDesignerDocument designerDoc,
        bool createDirectShades = false,
        double? x = null,
        double? y = null,
        double? z = null,
        bool createBeforePreview = false,
        IReadOnlyDictionary<Guid, WarpLuminaireDefinition> luminaireIndex = null,
        IReadOnlyDictionary<Guid, string> luminaireLibrary = null,
        Action<string> importAction = null,
        RevitLuminaireReplacementScope luminaireReplacementScope = RevitLuminaireReplacementScope.AllInstancesOfExportedTypes)
    {
        if (doc is null || designerDoc is null) return;
        importAction?.Invoke("Import Visual Lighting design");
        // The family edits run in their own transactions; each definition gets its type's id.
        VelreBex.Import.Importer.ImportLuminaireDefinitions(new WarpDesignerDocument
        {
            LuminaireDefinitions = designerDoc.LuminaireDefinitions.Where(LuminaireDefinitionRules.IsVisualLuminaire).ToList(),
            AlternateLuminaireDefinitions = designerDoc.AlternateLuminaireDefinitions,
            PhotometryDefinitions = designerDoc.PhotometryDefinitions,
        });
        luminaireIndex ??= LuminaireDocumentIndex.BuildDefinitionLookup(designerDoc.LuminaireDefinitions);
        InTransaction(doc, "Import Visual Lighting design", throwOnFailure: true, action: () =>
        {
            var storage = DocumentStorage.GetOrCreateVisualDataStorage(doc);
            ExtensibleStorage.StoreWarpDesignerDocument(designerDoc, storage);
            BumpVisualDataVersion(doc);

            PlaceVisualLuminaires(doc, designerDoc, luminaireIndex);
            MarkReplacedLuminaires(doc, luminaireReplacementScope);

            var definitionFilters = CreateLuminaireDefinitionsFilters(doc, designerDoc, false);
            var revitFilter = CreateOrAdoptFilter(doc, RevitLuminaireFilterName, false);
            var analysisViewScope = new AnalysisViewScope
            {
                designerDoc = designerDoc,
                doc = doc,
                mainView = activeView as View3D ?? Views<View3D>(doc).FirstOrDefault(),
                generatedViews = new List<(Guid SceneId, View View)>(),
                importPhaseElementId = DocumentStorage.RetrieveLightingDesignPhaseIdFromDataStorage(doc),
                visualLuminaireFilters = definitionFilters,
                revitLuminaireFilter = revitFilter,
                ceilingPlanViews = Views<ViewPlan>(doc).Where(v => v.ViewType == ViewType.CeilingPlan && IsLightingSourcePlan(v)).Cast<View>().ToList(),
                floorPlanViews = Views<ViewPlan>(doc).Where(v => v.ViewType == ViewType.FloorPlan && IsLightingSourcePlan(v)).Cast<View>().ToList(),
            };
            if (analysisViewScope.mainView is null)
            {
                _logger?.LogWarning("Import: the project has no 3D view to base the analysis views on.");
                return;
            }
            var scenes = designerDoc.SceneDefinitions.Where(analysisViewScope.IsSceneIncluded).ToList();
            analysisViewScope.hasMultipleScenes = scenes.Count > 1;
            // A single scene goes into the analysis view of the last import, when it is still there;
            // the other analysis views of earlier imports are replaced by this import's.
            analysisViewScope.existingView3D = !analysisViewScope.hasMultipleScenes &&
                doc.GetElement(RevitIdHelper.FromLong(DocumentStorage.RetrieveAnalysisViewId(doc))) is View3D { IsTemplate: false } previous &&
                VisualLightingViewHelper.ClassifyView(previous) == VisualLightingViewKind.AnalysisResultView ? previous : null;
            DeleteAnalysisViews(doc, analysisViewScope.mainView.Id, analysisViewScope.existingView3D?.Id);

            var view3DType = VisualViewType(doc, ViewFamily.ThreeDimensional);
            var ceilingType = VisualViewType(doc, ViewFamily.CeilingPlan);
            var floorType = VisualViewType(doc, ViewFamily.FloorPlan);
            foreach (var scene in scenes)
            {
                var sceneScope = new SceneScope { scene = scene, viewScope = analysisViewScope };
                new SceneViewScope
                {
                    sceneScope = sceneScope,
                    visualExportView3DType = view3DType,
                    visualExportViewCeilingPlanType = ceilingType ?? view3DType,
                    visualExportViewFloorPlanType = floorType ?? view3DType,
                }.CreateSceneViews();
            }

            // Each view keeps the scene it shows (analysis results are not saved with the
            // project; LoadCalcGrids draws them again from these settings).
            foreach (var (sceneId, view) in analysisViewScope.generatedViews)
            {
                var scene = designerDoc.SceneDefinitions.FirstOrDefault(s => s.Id == sceneId);
                var isRevitScene = scene is not null && LuminaireDefinitionRules.IsRevitScene(scene);
                DocumentStorage.StoreViewSceneSettings(view, new ViewSceneSettings { SceneIds = new[] { sceneId }, IncludeRevit = isRevitScene, CalculationMode = string.Empty });
                SceneViewStateCache.SetState(doc, view.Id.GetRevitIdValue(), new ViewSceneState(designerDoc, scene, new[] { sceneId }, isRevitScene));
            }
            if (analysisViewScope.generatedViews.FirstOrDefault().View is { } firstView)
                DocumentStorage.StoreAnalysisViewId(storage, firstView.Id.GetRevitIdValue());
        });
        InvalidateReplacedFixtures(doc);
        importAction?.Invoke("Imported");
    }

    private static IEnumerable<T> Views<T>(Document doc) where T : View =>
        new FilteredElementCollector(doc).OfClass(typeof(T)).Cast<T>().Where(v => !v.IsTemplate);

    /// <summary>Lighting plans the user keeps (not templates, not our own analysis copies).</summary>
    private static bool IsLightingSourcePlan(ViewPlan view) =>
        !view.IsTemplate && VisualLightingViewHelper.ClassifyView(view) == VisualLightingViewKind.RevitSource &&
        new FilteredElementCollector(view.Document, view.Id).OfCategory(BuiltInCategory.OST_LightingFixtures)
            .WhereElementIsNotElementType().Any();

    /// <summary>
    /// Places the design's Visual luminaires, in place of those an earlier import placed, on their
    /// definitions' types; each keeps its Warp instance, so the export hands it back as the design's.
    /// </summary>
    private static void PlaceVisualLuminaires(Document doc, WarpDesignerDocument designerDoc, IReadOnlyDictionary<Guid, WarpLuminaireDefinition> luminaireIndex)
    {
        var earlier = doc.GetLightingFixtureInstances().Where(light => ExtensibleStorage.RetrieveWarpLuminaireInstance(light) is not null)
            .Select(light => light.Id).Where(id => DocumentValidation.CanDeleteElement(doc, id)).ToList();
        if (earlier.Count > 0) doc.Delete(earlier);
        foreach (var luminaire in designerDoc.LuminaireInstances)
        {
            if (!luminaireIndex.TryGetValue(luminaire.LuminaireDefinitionGuid, out var definition) || !LuminaireDefinitionRules.IsVisualLuminaire(definition) ||
                doc.GetElement(RevitIdHelper.FromLong(definition.ID)) is not FamilySymbol symbol) continue;
            if (!symbol.IsActive) symbol.Activate();
            var origin = luminaire.Transform.Origin.ToXYZ();
            var instance = doc.Create.NewFamilyInstance(origin, symbol, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
            var angle = Math.Atan2(luminaire.Transform.BasisX.Y, luminaire.Transform.BasisX.X);
            if (angle != 0) ElementTransformUtils.RotateElement(doc, instance.Id, Line.CreateUnbound(origin, XYZ.BasisZ), angle);
            ExtensibleStorage.StoreWarpLuminaireInstance(luminaire, instance);
        }
    }

    /// <summary>Demolishes (in the lighting design phase) the exported Revit luminaires the design replaces.</summary>
    private static void MarkReplacedLuminaires(Document doc, RevitLuminaireReplacementScope scope)
    {
        var phaseId = DocumentStorage.RetrieveLightingDesignPhaseIdFromDataStorage(doc) is { } id ? RevitIdHelper.FromLong(id) : null;
        if (phaseId is null) return;
        var luminaires = doc.GetLightingFixtureInstances()
            .Where(light => scope == RevitLuminaireReplacementScope.AllInstancesOfExportedTypes
                ? LuminaireStorage.RetrieveExportedStatus(doc.GetElement(light.GetTypeId()))
                : LuminaireStorage.RetrieveExportedStatusForLightingFixtureFamily(light))
            .ToList();
        new DemolishScope { toDemolish = luminaires, phaseId = phaseId }.MarkDemolished();
    }

    private static void DeleteAnalysisViews(Document doc, ElementId keep, ElementId keepAlso = null)
    {
        var ids = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.Id != keep && v.Id != keepAlso && !v.IsTemplate && VisualLightingViewHelper.ClassifyView(v) == VisualLightingViewKind.AnalysisResultView)
            .Select(v => v.Id).Where(id => DocumentValidation.CanDeleteElement(doc, id)).ToList();
        if (ids.Count > 0) doc.Delete(ids);
    }

    /// <summary>The view type our analysis views take, made once from the family's first type.</summary>
    private static ViewFamilyType VisualViewType(Document doc, ViewFamily family)
    {
        var types = new FilteredElementCollector(doc).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>().ToList();
        var scope = new ViewTypeScope { viewFamilyType = family, viewTypeName = AnalysisViewTypeName };
        scope.visualViewType = types.FirstOrDefault(scope.MatchesViewFamilyAndName);
        if (scope.visualViewType is not null) return scope.visualViewType;
        scope.anyViewType = types.FirstOrDefault(scope.MatchesViewFamily);
        return scope.anyViewType is null ? null : scope.DuplicateViewType();
    }

    /// <summary>On opening a document: its views' calculation displays are drawn again from the stored design.</summary>
    public static void LoadCalcGrids(Document doc)
    {
        var designerDoc = doc is null ? null : DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
        if (designerDoc?.CalcGrids is not { Count: > 0 }) return;
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => VisualLightingViewHelper.ClassifyView(v) == VisualLightingViewKind.AnalysisResultView).ToList();
        if (views.Count == 0) return;
        InTransaction(doc, "Load Visual Calculation Grids", () =>
        {
            foreach (var view in views)
            {
                var settings = DocumentStorage.RetrieveViewSceneSettings(view);
                var scene = settings?.SceneIds.Length > 0
                    ? designerDoc.SceneDefinitions.FirstOrDefault(s => s.Id == settings.SceneIds[0])
                    : ResolveDefaultScene(designerDoc);
                ViewImportCalcGridsInternal(view, designerDoc, scene, settings?.SceneIds, null, false);
            }
        });
    }

    public static void InvalidateReplacedFixtures(Document doc)
    {
        if (doc is not null) ReplacedFixtureCache.Remove(doc.GetHashCode());
    }

    public static void ClearDisplayElementCache(Document doc) => AnalysisDisplayElementCache.Clear(doc);

    /// <summary>
    /// Takes the Visual Lighting data out of the project: markers on the exported luminaires, the
    /// analysis views, the luminaire filters and the stored design.
    /// </summary>
    public static void ResetVisualLightingData(View activeView)
    {
        var doc = activeView?.Document ?? RevitContext.ActiveDocument;
        if (doc is null) return;
        var designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
        InTransaction(doc, "Reset Visual Lighting data", () =>
        {
            new RestoreMarkersScope { doc = doc, activeView = activeView }.RestoreMarkers();
            DeleteAnalysisViews(doc, activeView?.Id ?? ElementId.InvalidElementId);
            if (designerDoc is not null)
            {
                var deletable = GetExistingLuminaireFilters(doc, designerDoc).Values
                    .Select(f => (f.Name, f.Id)).Where(pair => DocumentValidation.CanDeleteElement(doc, pair.Id)).ToList();
                if (deletable.Count > 0)
                    new FilterDeletionScope { deletableFilters = deletable, filterScope = new DefinitionFilterScope { doc = doc } }.DeleteFilters();
            }
            DocumentStorage.ClearVisualDataStorage(doc);
            BumpVisualDataVersion(doc);
        });
        AnalysisDisplayElementCache.Clear(doc);
    }

    /// <summary>Keeps the id of the view the design was made from in the Visual data storage.</summary>
    public static void UpdateReferenceViewIdInWaSettings(Document doc, long viewId) =>
        InTransaction(doc, "Update Visual reference view", () =>
            DocumentStorage.StoreAnalysisViewId(DocumentStorage.GetOrCreateVisualDataStorage(doc), viewId));

    #endregion

    #region Scenes

    /// <summary>The scene views show first: the design's active scene, else its default, else its first.</summary>
    public static WarpSceneDefinition ResolveDefaultScene(WarpDesignerDocument designerDoc)
    {
        var scenes = designerDoc?.SceneDefinitions;
        if (scenes is null || scenes.Count == 0) return null;
        return scenes.FirstOrDefault(s => s.Id == designerDoc.ActiveScene) ?? scenes.FirstOrDefault(s => s.IsDefault) ?? scenes[0];
    }

    public static bool CanApplyLuminaireFilters(View view) => SceneVisibilityHelper.CanApplyLuminaireFilters(view);

    /// <summary>The definitions whose luminaires show when these scenes are on.</summary>
    public static HashSet<Guid> ComputeVisibleLuminaireDefIds(WarpDesignerDocument designerDoc, HashSet<Guid> sceneIds, bool includeRevit)
    {
        var scope = new VisibleLuminaireScope { designerDoc = designerDoc, visibleLuminaireDefIds = new HashSet<Guid>(), includeRevit = includeRevit };
        foreach (var scene in designerDoc?.SceneDefinitions.Where(s => sceneIds?.Contains(s.Id) == true) ?? Enumerable.Empty<WarpSceneDefinition>())
            foreach (var definition in designerDoc.LuminaireDefinitions)
                if (scene.InScene(definition.Guid) && (scope.includeRevit || !IsRevitGeometryDefinition(definition)))
                    scope.visibleLuminaireDefIds.Add(definition.Guid);
        return scope.visibleLuminaireDefIds;
    }

    public static bool IsRevitGeometryDefinition(WarpLuminaireDefinition definition) =>
        definition is not null && LuminaireDefinitionRules.IsRevitGeometry(definition);

    /// <summary>The scenes a view shows now: those whose every luminaire filter is applied and visible.</summary>
    public static (Guid[] SceneIds, bool IncludeRevit) DetectScenes(View view, WarpDesignerDocument designerDoc)
    {
        if (view is null || designerDoc is null) return (Array.Empty<Guid>(), true);
        var scope = SceneFilters(view, designerDoc);
        var ids = designerDoc.SceneDefinitions
            .Select(s => (s.Id, designerDoc.LuminaireDefinitions.Where(d => s.InScene(d.Guid) && !IsRevitGeometryDefinition(d)).Select(d => d.Guid).ToList()))
            .Where(scope.IsSceneFullyVisible).Select(s => s.Id).ToArray();
        var revitFilter = FindFilter(view.Document, RevitLuminaireFilterName);
        var revit = revitFilter is null || !view.GetFilters().Contains(revitFilter.Id) || view.GetFilterVisibility(revitFilter.Id);
        return (ids, revit);
    }

    /// <summary>Whether any luminaire definition of the design shows through its filter in the view.</summary>
    public static bool ShowsVisualScenes(View view, WarpDesignerDocument designerDoc)
    {
        if (view is null || designerDoc is null) return false;
        var scope = SceneFilters(view, designerDoc);
        return designerDoc.LuminaireDefinitions.Any(d => scope.IsDefinitionVisible(d.Guid));
    }

    private static SceneFilterScope SceneFilters(View view, WarpDesignerDocument designerDoc) => new()
    {
        filters = GetExistingLuminaireFilters(view.Document, designerDoc),
        applied = view.GetFilters().ToHashSet(),
        view = view,
    };

    /// <summary>Shows the chosen scenes in the view (by the active document's design).</summary>
    public static SceneApplyResult ApplySceneSelection(View view, Document doc, HashSet<Guid> sceneIds, bool includeRevit,
        bool useRevitScene, bool refreshUi = true, string previewAnalysisMode = null) =>
        ApplyResolvedSceneSelection(view, doc, DocumentStorage.RetrieveDesignerDocFromDataStorage(doc ?? view.Document),
            sceneIds, includeRevit, useRevitScene, true, previewAnalysisMode);

    /// <summary>
    /// Switches the view's luminaire filters to the scenes, remembers the view's scene state and
    /// draws (or clears) the calculation results in the given mode. With a Revit scene among the
    /// selection (and useRevitScene), Revit-geometry luminaires count as part of it.
    /// </summary>
    public static SceneApplyResult ApplyResolvedSceneSelection(View view, Document doc, WarpDesignerDocument designerDoc,
        HashSet<Guid> sceneIds, bool includeRevit, bool useRevitScene, bool changeModel, string calculationMode,
        bool approveView = false, ViewSceneSettings persist = null)
    {
        doc ??= view?.Document;
        if (designerDoc is null) return SceneApplyResult.NoSelection;
        if (!CanApplyLuminaireFilters(view)) return SceneApplyResult.NotApplicable;
        sceneIds ??= new HashSet<Guid>();
        var visible = VisibleDefinitions(designerDoc, sceneIds, useRevitScene);
        InTransaction(doc, "Apply Visual Lighting scenes", () =>
        {
            var filters = changeModel ? CreateLuminaireDefinitionsFilters(doc, designerDoc, false) : GetExistingLuminaireFilters(doc, designerDoc);
            if (filters.Count > 0)
            {
                ViewSetIndividualFilterCore(view, filters, visible.Contains, designerDoc);
                ViewRemoveLegacyVisualLuminaireFilter(doc, view);
            }
            if ((changeModel ? CreateOrAdoptFilter(doc, RevitLuminaireFilterName, false) : FindFilter(doc, RevitLuminaireFilterName)) is { } revitFilter)
                ViewSetRevitFilterCore(view, revitFilter, includeRevit);
            var sceneDef = sceneIds.Count == 1 ? designerDoc.SceneDefinitions.FirstOrDefault(s => sceneIds.Contains(s.Id)) : null;
            SceneViewStateCache.SetState(doc, view.Id.GetRevitIdValue(), new ViewSceneState(designerDoc, sceneDef, sceneIds.ToList(), includeRevit));
            if (persist is not null) DocumentStorage.StoreViewSceneSettings(view, persist);
            if (approveView) WriteApproval(view);
            EnsureCalculationDisplay(view, doc, designerDoc, SceneViewStateCache.GetState(doc, view.Id.GetRevitIdValue()), calculationMode);
        });
        return SceneApplyResult.Applied;
    }

    private static HashSet<Guid> VisibleDefinitions(WarpDesignerDocument designerDoc, HashSet<Guid> sceneIds, bool useRevitScene)
    {
        var revitScene = useRevitScene && designerDoc.SceneDefinitions.Any(s => sceneIds.Contains(s.Id) && LuminaireDefinitionRules.IsRevitScene(s));
        var visible = ComputeVisibleLuminaireDefIds(designerDoc, sceneIds, true);
        if (revitScene) visible.UnionWith(designerDoc.LuminaireDefinitions.Where(IsRevitGeometryDefinition).Select(d => d.Guid));
        return visible;
    }

    /// <summary>What applying these scenes would change in the view, without changing it.</summary>
    public static SceneSelectionChange PreviewSceneSelection(View view, Document doc, WarpDesignerDocument designerDoc,
        HashSet<Guid> sceneIds, bool includeRevit, bool useRevitScene, string calculationMode)
    {
        if (designerDoc is null || !CanApplyLuminaireFilters(view)) return SceneSelectionChange.None;
        doc ??= view.Document;
        sceneIds ??= new HashSet<Guid>();
        var visible = VisibleDefinitions(designerDoc, sceneIds, useRevitScene);
        var scope = SceneFilters(view, designerDoc);
        var changes = designerDoc.LuminaireDefinitions.Count(d => scope.filters.ContainsKey(d.Guid) && scope.IsDefinitionVisible(d.Guid) != visible.Contains(d.Guid));
        if (DetectScenes(view, designerDoc).IncludeRevit != includeRevit) changes++;
        var plan = CalculationDisplayPlan.Create(view, doc, null, sceneIds.ToList(), calculationMode, false);
        var signature = $"{string.Join(",", sceneIds.OrderBy(id => id))}|{includeRevit}|{calculationMode}";
        return changes == 0 && plan.IsCurrent ? SceneSelectionChange.None : new SceneSelectionChange(changes, !plan.IsCurrent, signature);
    }

    /// <summary>Hides every Visual luminaire of the design in the view and shows the Revit ones.</summary>
    public static SceneApplyResult HideVisualLuminaires(View view, WarpDesignerDocument designerDoc, bool onlyNewLuminaires)
    {
        if (designerDoc is null) return SceneApplyResult.NoSelection;
        if (!CanApplyLuminaireFilters(view)) return SceneApplyResult.NotApplicable;
        var doc = view.Document;
        InTransaction(doc, "Show Revit lighting", () =>
        {
            var filters = onlyNewLuminaires ? GetExistingLuminaireFilters(doc, designerDoc) : CreateLuminaireDefinitionsFilters(doc, designerDoc, false);
            ViewSetIndividualFilterCore(view, filters, _ => false, designerDoc);
            if (CreateOrAdoptFilter(doc, RevitLuminaireFilterName, false) is { } revitFilter)
                ViewSetRevitFilterCore(view, revitFilter, true);
            ClearAnalysisResultsInternal(view);
            SceneViewStateCache.SetState(doc, view.Id.GetRevitIdValue(), new ViewSceneState(designerDoc, null, Array.Empty<Guid>(), true));
        });
        return SceneApplyResult.Applied;
    }

    /// <summary>Records the scenes a view shows as approved by the modeller.</summary>
    public static void RecordApproval(View view, WarpDesignerDocument designerDoc, ViewSceneSettings settings) =>
        InTransaction(view.Document, "Remember Visual View Settings", () =>
        {
            DocumentStorage.StoreViewSceneSettings(view, settings);
            WriteApproval(view);
        });

    private static void WriteApproval(View view) =>
        ViewScenePresentationStorage.WriteRestoreState(view, JsonSerializer.Serialize(new { ExplicitApproval = true }));

    /// <summary>Draws the mode in every view that shows the design's results; the active view always.</summary>
    public static void ApplyDisplayModeToRenderedViews(Document doc, WarpDesignerDocument designerDoc, string mode, View activeView, bool includeShared)
    {
        var docKey = ProjectDocumentIdentity.GetKey(doc);
        var targets = SceneViewStateCache.GetViewsWithAppliedCalculationDisplay(docKey)
            .Select(id => doc.GetElement(RevitIdHelper.FromLong(id)) as View)
            .Where(v => v is not null && (includeShared || !SheetPlacement.IsOnSheet(v)))
            .ToList();
        if (activeView is not null && targets.All(v => v.Id != activeView.Id)) targets.Add(activeView);
        InTransaction(doc, "Apply Visual analysis display", () =>
        {
            foreach (var view in targets)
                EnsureCalculationDisplay(view, doc, designerDoc, SceneViewStateCache.GetState(doc, view.Id.GetRevitIdValue()), mode);
        });
    }

    #endregion

    #region Calculation display

    /// <summary>
    /// Brings the view's calculation results to the scenes of its state (or the design's default
    /// scene) in the given mode; nothing is redrawn while the same display is already there.
    /// </summary>
    public static void EnsureCalculationDisplay(View view, Document doc, WarpDesignerDocument designerDoc, ViewSceneState state, string mode)
    {
        doc ??= view.Document;
        designerDoc ??= state?.DesignerDoc ?? DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
        var sceneIds = state?.SelectedSceneIds?.ToList()
            ?? (ResolveDefaultScene(designerDoc) is { } scene ? new List<Guid> { scene.Id } : null);
        var plan = CalculationDisplayPlan.Create(view, doc, state?.SceneDef, sceneIds, mode, false);
        if (plan.IsCurrent) return;
        InTransaction(doc, "Show Visual calculation results", () => plan.Render(designerDoc));
        var docKey = ProjectDocumentIdentity.GetKey(doc);
        if (plan.Key is null) SceneViewStateCache.ClearAppliedCalculationDisplay(docKey, view.Id.GetRevitIdValue());
        else SceneViewStateCache.MarkCalculationDisplayApplied(docKey, view.Id.GetRevitIdValue(), plan.Key);
    }

    /// <summary>Views made by an import show the scene they were made for, drawn at import.</summary>
    internal static bool PreservesNativeCalculationDisplay(View view) =>
        VisualLightingViewHelper.ClassifyView(view) == VisualLightingViewKind.AnalysisResultView;

    internal static CalculationDisplayKey BuildCalculationDisplayKey(View view, Document doc, HashSet<Guid> sceneIds,
        string displayMode, bool filterToViewBounds)
    {
        string bounds = null;
        if (filterToViewBounds && view is View3D { IsSectionBoxActive: true } view3D)
        {
            var box = view3D.GetSectionBox();
            bounds = $"{box.Min.X:F3},{box.Min.Y:F3},{box.Min.Z:F3};{box.Max.X:F3},{box.Max.Y:F3},{box.Max.Z:F3}";
        }
        long version;
        lock (VisualDataVersions) VisualDataVersions.TryGetValue(ProjectDocumentIdentity.GetKey(doc), out version);
        return CalculationDisplayKey.Create(sceneIds, displayMode, filterToViewBounds, bounds, version);
    }

    private static void BumpVisualDataVersion(Document doc)
    {
        var key = ProjectDocumentIdentity.GetKey(doc);
        lock (VisualDataVersions) VisualDataVersions[key] = VisualDataVersions.TryGetValue(key, out var v) ? v + 1 : 1;
    }

    public static void ClearAnalysisResults(View view)
    {
        if (view is null) return;
        InTransaction(view.Document, "Clear Analysis Results", () => ClearAnalysisResultsInternal(view));
        SceneViewStateCache.ClearAppliedCalculationDisplay(ProjectDocumentIdentity.GetKey(view.Document), view.Id.GetRevitIdValue());
    }

    public static void ClearAllAnalysisResults(Document doc)
    {
        if (doc is null) return;
        var views = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>().Where(v => !v.IsTemplate).ToList();
        InTransaction(doc, "Clear Analysis Results", () => views.ForEach(ClearAnalysisResultsInternal));
        SceneViewStateCache.ClearAppliedCalculationDisplaysForDocument(doc);
    }

    internal static void ClearAnalysisResultsInternal(View view) => new ClearResultsScope { view = view }.ClearResults();

    /// <summary>
    /// Draws the design's calculation grids in the view for one scene, or for the first scene of
    /// sourceSceneIds that has a value at each point.
    /// </summary>
    internal static void ViewImportCalcGridsInternal(View view, WarpDesignerDocument designerDoc, WarpSceneDefinition sceneDef,
        IReadOnlyList<Guid> sourceSceneIds, bool? heatMapOverride, bool filterToViewBounds)
    {
        var viewScene = sceneDef
            ?? designerDoc.SceneDefinitions.FirstOrDefault(s => sourceSceneIds?.Contains(s.Id) == true)
            ?? ResolveDefaultScene(designerDoc)
            ?? new WarpSceneDefinition { IncludedCalcAreas = designerDoc.CalcGrids.Select(g => g.Guid).ToList() };
        Func<XYZ, bool> viewBoundsFilter = null;
        if (filterToViewBounds && view is View3D { IsSectionBoxActive: true } view3D)
        {
            var box = view3D.GetSectionBox();
            viewBoundsFilter = p => p.X >= box.Min.X && p.Y >= box.Min.Y && p.Z >= box.Min.Z && p.X <= box.Max.X && p.Y <= box.Max.Y && p.Z <= box.Max.Z;
        }
        new ImportDisplayScope
        {
            view = view,
            doc = view.Document,
            designerDoc = designerDoc,
            viewScene = viewScene,
            sourceSceneIds = sourceSceneIds,
            heatMapOverride = heatMapOverride,
            viewBoundsFilter = viewBoundsFilter,
            displayUnit = IlluminanceUnits.DisplaySpec(designerDoc),
            valueDescriptions = new List<WarpGridPointValueDescription>
            {
                WarpGridPointValueDescriptionExtensions.TotalIlluminance(),
                WarpGridPointValueDescriptionExtensions.DirectIlluminance(),
                WarpGridPointValueDescriptionExtensions.IndirectIlluminance(),
            },
        }.ShowAnalysisResults();
    }

    private sealed partial class ImportDisplayScope
    {
        public View view;
        public Document doc;
        public WarpDesignerDocument designerDoc;
        public WarpSceneDefinition viewScene;
        public IReadOnlyList<Guid> sourceSceneIds;
        public bool? heatMapOverride;
        public Func<XYZ, bool> viewBoundsFilter;
        public IlluminanceDisplaySpec displayUnit;
        public List<WarpGridPointValueDescription> valueDescriptions;
    }

    public static void ViewSaveVisualAnalysisFlag(View view, bool visualAnalysis) =>
        DocumentStorage.StoreVisualAnalysisFlag(visualAnalysis, view);

    /// <summary>Display precision (decimal places) as the rounding step: 1 gives 0.1.</summary>
    private static double PrecisionToRounding(int precision) => Math.Pow(10, -Math.Max(0, precision));

    /// <summary>
    /// The outline the heat map is drawn on: the grid's own outline, or, when points were dropped
    /// by the view bounds, the rectangle around the points left (in the grid's plane).
    /// </summary>
    private static bool TryGetDisplayHeatMapVertices(WarpCalcGrid calcGrid, List<WarpXYZ> points, bool vertexFilteringApplied, out List<WarpXYZ> vertices)
    {
        vertices = new List<WarpXYZ>();
        if (!vertexFilteringApplied && calcGrid.Verts is { Length: >= 3 })
        {
            vertices = calcGrid.Verts.ToList();
            return true;
        }
        if (points.Count < 3) return false;
        double minX = points.Min(p => p.X), maxX = points.Max(p => p.X), minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        if (maxX - minX < 1e-6 || maxY - minY < 1e-6) return false;
        var z = points.Average(p => p.Z);
        vertices = new List<WarpXYZ> { new() { X = minX, Y = minY, Z = z }, new() { X = maxX, Y = minY, Z = z }, new() { X = maxX, Y = maxY, Z = z }, new() { X = minX, Y = maxY, Z = z } };
        return true;
    }

    /// <summary>The text type for a grid's values: one per size and colour, made from the first text type.</summary>
    internal static TextNoteType VisualAnalysisTextNoteType(Document doc, double textSize, Color color)
    {
        var scope = new TextNoteTypeNameScope { name = $"Visual Analysis {textSize:0.###} ({color.Red},{color.Green},{color.Blue})" };
        var types = new FilteredElementCollector(doc).OfClass(typeof(TextNoteType)).Cast<TextNoteType>().ToList();
        if (types.FirstOrDefault(scope.NameMatches) is { } existing) return existing;
        var type = (TextNoteType)types.First().Duplicate(scope.name);
        type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(textSize / 12d);
        type.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(color.Red | color.Green << 8 | color.Blue << 16);
        return type;
    }

    /// <summary>The heat-map display style, one per document, reused while its settings stand.</summary>
    internal static AnalysisDisplayStyle GetAnalysisDisplayStyle(Document doc, AnalysisDisplayColoredSurfaceSettings surface,
        AnalysisDisplayColorSettings colors, AnalysisDisplayLegendSettings legend) =>
        DisplayStyle(doc, "Visual Lighting Heat Map",
            name => AnalysisDisplayStyle.CreateAnalysisDisplayStyle(doc, name, surface, colors, legend),
            style => { style.SetColoredSurfaceSettings(surface); style.SetColorSettings(colors); style.SetLegendSettings(legend); });

    /// <summary>The point-marker display style, one per marker colour, size and text type.</summary>
    internal static AnalysisDisplayStyle GetAnalysisDisplayStyle(Document doc, AnalysisDisplayMarkersAndTextSettings markers,
        AnalysisDisplayColorSettings colors, AnalysisDisplayLegendSettings legend) =>
        DisplayStyle(doc, $"Visual Lighting Points ({colors.MinColor.Red},{colors.MinColor.Green},{colors.MinColor.Blue}) {markers.MarkerSize:0.#####} {markers.Rounding:0.#####} {markers.TextTypeId}",
            name => AnalysisDisplayStyle.CreateAnalysisDisplayStyle(doc, name, markers, colors, legend),
            style => { style.SetMarkersAndTextSettings(markers); style.SetColorSettings(colors); style.SetLegendSettings(legend); });

    private static AnalysisDisplayStyle DisplayStyle(Document doc, string name, Func<string, AnalysisDisplayStyle> create, Action<AnalysisDisplayStyle> update)
    {
        var key = "AnalysisDisplayStyle:" + name;
        var style = AnalysisDisplayElementCache.Recall<AnalysisDisplayStyle>(doc, key, s => s.Name == name)
                    ?? new FilteredElementCollector(doc).OfClass(typeof(AnalysisDisplayStyle)).Cast<AnalysisDisplayStyle>().FirstOrDefault(s => s.Name == name);
        if (style is null) return AnalysisDisplayElementCache.Remember(doc, key, create(name));
        update(style);
        return AnalysisDisplayElementCache.Remember(doc, key, style);
    }

    #endregion

    #region Luminaire filters

    private static string ParameterFilterCacheKey(string filterName) => "ParameterFilter:" + filterName;

    private static ParameterFilterElement FindFilter(Document doc, string name) =>
        new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
            .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The filter of each definition of the design that exists in the active document; none is made.</summary>
    public static Dictionary<Guid, ParameterFilterElement> GetExistingLuminaireFilters(WarpDesignerDocument designerDoc) =>
        GetExistingLuminaireFilters(RevitContext.ActiveDocument, designerDoc);

    private static Dictionary<Guid, ParameterFilterElement> GetExistingLuminaireFilters(Document doc, WarpDesignerDocument designerDoc)
    {
        var result = new Dictionary<Guid, ParameterFilterElement>();
        if (doc is null || designerDoc?.LuminaireDefinitions is null) return result;
        var byName = new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
            .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var definition in designerDoc.LuminaireDefinitions)
            if (definition is not null && byName.TryGetValue(definition.Label ?? string.Empty, out var filter) &&
                FilterMatchesDefinitionKind(filter, IsRevitGeometryDefinition(definition)))
                result[definition.Guid] = filter;
        return result;
    }

    /// <summary>One view filter per luminaire definition (by label), made where missing, in the active document.</summary>
    public static Dictionary<Guid, ParameterFilterElement> CreateLuminaireDefinitionsFilters(WarpDesignerDocument designerDoc, bool forceRecreate = false) =>
        CreateLuminaireDefinitionsFilters(RevitContext.ActiveDocument, designerDoc, forceRecreate);

    private static Dictionary<Guid, ParameterFilterElement> CreateLuminaireDefinitionsFilters(Document doc, WarpDesignerDocument designerDoc, bool forceRecreate)
    {
        var scope = new DefinitionFilterScope
        {
            doc = doc,
            result = new Dictionary<Guid, ParameterFilterElement>(),
            typeParameterId = new ElementId(BuiltInParameter.ELEM_TYPE_PARAM),
            categoriesToFilter = new List<ElementId> { new(BuiltInCategory.OST_LightingFixtures) },
            definitionsNeedingFilters = designerDoc.LuminaireDefinitions.Where(d => d is not null).ToList(),
        };
        if (forceRecreate)
        {
            var stale = GetExistingLuminaireFilters(doc, designerDoc).Values.Select(f => (f.Name, f.Id))
                .Where(pair => DocumentValidation.CanDeleteElement(doc, pair.Id)).ToList();
            if (stale.Count > 0)
                InTransaction(doc, "Delete Visual Luminaire Filters", () =>
                    new FilterDeletionScope { deletableFilters = stale, filterScope = scope }.DeleteFilters());
        }
        InTransaction(doc, "Create Visual Luminaire Filters", scope.CreateDefinitionFilters);
        return scope.result;
    }

    private sealed partial class DefinitionFilterScope
    {
        public Document doc;
        public Dictionary<Guid, ParameterFilterElement> result;
        public ElementId typeParameterId;
        public List<ElementId> categoriesToFilter;
        public List<WarpLuminaireDefinition> definitionsNeedingFilters;
        private Dictionary<string, ParameterFilterElement> filtersByName;
        private Dictionary<string, SharedParameterElement> sharedParameters;

        /// <summary>The document's filters by name.</summary>
        internal Dictionary<string, ParameterFilterElement> GetFiltersByName() => filtersByName ??=
            new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        /// <summary>The shared parameters a Visual luminaire filter tests.</summary>
        internal Dictionary<string, SharedParameterElement> GetSharedParametersByName() => sharedParameters ??= SharedParametersByName(doc);

        /// <summary>The shared parameters, also for Revit-geometry filters (which test the type).</summary>
        internal Dictionary<string, SharedParameterElement> GetRevitGeometrySharedParameters() => GetSharedParametersByName();
    }

    private static Dictionary<string, SharedParameterElement> SharedParametersByName(Document doc) =>
        new FilteredElementCollector(doc).OfClass(typeof(SharedParameterElement)).Cast<SharedParameterElement>()
            .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());

    /// <summary>A Revit-geometry filter tests the luminaire's type; a Visual one its shared flag.</summary>
    private static bool FilterMatchesDefinitionKind(ParameterFilterElement filter, bool isRevitGeometry)
    {
        var typeParameter = new ElementId(BuiltInParameter.ELEM_TYPE_PARAM);
        var testsType = (filter.GetElementFilter() as ElementParameterFilter)?.GetRules().Any(r => r.GetRuleParameter() == typeParameter) == true;
        return testsType == isRevitGeometry;
    }

    /// <summary>Fixtures of the Revit type the definition was exported from.</summary>
    private static ParameterFilterElement CreateRevitGeometryLuminaireFilterInTransaction(Document doc, string name, long definitionId,
        ElementId typeParameterId, List<ElementId> categories, Dictionary<string, SharedParameterElement> sharedParameters)
    {
        if (definitionId < 0) return null;
        var rule = ParameterFilterRuleFactory.CreateEqualsRule(typeParameterId, RevitIdHelper.FromLong(definitionId));
        return ParameterFilterElement.Create(doc, name, categories, new ElementParameterFilter(new List<FilterRule> { rule }));
    }

    /// <summary>Fixtures flagged "Visual Luminaire {label}" = 1 (the flag the import gives a definition's types).</summary>
    private static ParameterFilterElement CreateVisualLuminaireFilterInTransaction(Document doc, string name,
        Dictionary<string, SharedParameterElement> sharedParameters, List<ElementId> categories)
    {
        if (!sharedParameters.TryGetValue(VisualLuminaireParameterName + " " + name, out var flag)) return null;
        var rule = ParameterFilterRuleFactory.CreateEqualsRule(flag.Id, 1);
        return ParameterFilterElement.Create(doc, name, categories, new ElementParameterFilter(new List<FilterRule> { rule }));
    }

    /// <summary>The filter of the Revit luminaires (every fixture not flagged "Visual Luminaire"), in the active document.</summary>
    public static ParameterFilterElement CreateRevitLuminaireFilter(bool forceRecreate = false) =>
        CreateOrAdoptFilter(RevitContext.ActiveDocument, RevitLuminaireFilterName, forceRecreate);

    private static ParameterFilterElement CreateOrAdoptFilter(Document doc, string filterName, bool forceRecreate)
    {
        var scope = new FilterBuilderScope
        {
            doc = doc,
            forceRecreate = forceRecreate,
            categoriesToFilter = new List<ElementId> { new(BuiltInCategory.OST_LightingFixtures) },
            typeParameterId = new ElementId(BuiltInParameter.ELEM_TYPE_PARAM),
        };
        ParameterFilterElement filter = null;
        InTransaction(doc, "Create Revit Luminaire Filter", () =>
        {
            if (forceRecreate && scope.GetExistingFiltersByName().ContainsKey(filterName) &&
                scope.CanDeleteFilter(scope.GetFilterIdByName(filterName)))
                doc.Delete(scope.GetFilterIdByName(filterName).Item2);
            filter = scope.CreateOrAdoptFilter(filterName);
        });
        return filter;
    }

    private sealed partial class FilterBuilderScope
    {
        internal Dictionary<string, ParameterFilterElement> GetParameterFiltersByName() =>
            new FilteredElementCollector(doc).OfClass(typeof(ParameterFilterElement)).Cast<ParameterFilterElement>()
                .GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First());

        internal Dictionary<string, SharedParameterElement> GetSharedParametersByName() => SharedParametersByName(doc);
    }

    private sealed class FilterRequestScope
    {
        public FilterBuilderScope owner;
        public string filterName;

        /// <summary>A cached filter stays valid while it keeps its name.</summary>
        internal bool IsCachedFilterValid(ParameterFilterElement filter) => filter.Name == filterName;

        /// <summary>
        /// The named filter as it stands in the document, else a new one: "Revit Lighting Fixtures"
        /// holds every fixture whose "Visual Luminaire" flag is not 1, "Visual Lighting Fixtures" those
        /// where it is. Null where the flag parameter is missing.
        /// </summary>
        internal ParameterFilterElement CreateFilter()
        {
            if (!owner.forceRecreate && owner.GetExistingFiltersByName().TryGetValue(filterName, out var existing))
                return existing;
            if (!owner.GetCachedSharedParametersByName().TryGetValue(VisualLuminaireParameterName, out var flag))
                return null;
            var rule = filterName == RevitLuminaireFilterName
                ? ParameterFilterRuleFactory.CreateNotEqualsRule(flag.Id, 1)
                : ParameterFilterRuleFactory.CreateEqualsRule(flag.Id, 1);
            var filter = ParameterFilterElement.Create(owner.doc, filterName, owner.categoriesToFilter, new ElementParameterFilter(new List<FilterRule> { rule }));
            owner.GetExistingFiltersByName()[filterName] = filter;
            return filter;
        }
    }

    /// <summary>Applies one filter with the given visibility (3D views and lighting plans only).</summary>
    internal static void ViewSetRevitFilterCore(View view, ParameterFilterElement filter, bool visibility)
    {
        if (filter is null || !SceneVisibilityHelper.CanApplyLuminaireFilters(view)) return;
        try
        {
            if (!view.GetFilters().Contains(filter.Id)) view.AddFilter(filter.Id);
            view.SetFilterVisibility(filter.Id, visibility);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Filter {Filter} not applied to view {ViewId}", filter.Name, view.Id.GetRevitIdValue());
        }
    }

    /// <summary>Each definition's filter is on in the view where isVisible says so, off otherwise.</summary>
    internal static void ViewSetIndividualFilterCore(View view, Dictionary<Guid, ParameterFilterElement> filters,
        Func<Guid, bool> isVisible, WarpDesignerDocument designerDoc)
    {
        foreach (var definition in designerDoc.LuminaireDefinitions)
            if (definition is not null && filters.TryGetValue(definition.Guid, out var filter))
                ViewSetRevitFilterCore(view, filter, isVisible(definition.Guid));
    }

    /// <summary>Takes the older combined "Visual Lighting Fixtures" filter off the view.</summary>
    internal static void ViewRemoveLegacyVisualLuminaireFilter(Document doc, View view)
    {
        if (FindFilter(doc, LegacyVisualLuminaireFilterName) is { } legacy && view.GetFilters().Contains(legacy.Id))
            view.RemoveFilter(legacy.Id);
    }

    #endregion

    #region View names

    /// <summary>The name, with " (2)" style suffixes until no view of this type has it.</summary>
    public static string GetUniqueViewName(Document doc, string name, ViewType viewType)
    {
        var taken = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.ViewType == viewType).Select(v => v.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!taken.Contains(name)) return name;
        var suffix = 2;
        while (taken.Contains($"{name} ({suffix})")) suffix++;
        return $"{name} ({suffix})";
    }

    /// <summary>A duplicated view's name without the host's " Copy n" suffix.</summary>
    public static string GetBaseViewName(string name) =>
        string.IsNullOrEmpty(name) ? name : Regex.Replace(name, @"\s+Copy(\s+\d+)?$", string.Empty);

    /// <summary>An analysis floor plan sees from its level up to the ceiling lights: cut plane and top raised to 10 ft.</summary>
    public static void SetViewRange(View view)
    {
        if (view is not ViewPlan plan) return;
        var range = plan.GetViewRange();
        if (range.GetOffset(PlanViewPlane.TopClipPlane) < 10) range.SetOffset(PlanViewPlane.TopClipPlane, 10);
        range.SetOffset(PlanViewPlane.CutPlane, Math.Min(10, range.GetOffset(PlanViewPlane.TopClipPlane)));
        plan.SetViewRange(range);
    }

    public static string CleanRevitName(string name) =>
        string.IsNullOrEmpty(name) ? name : Regex.Replace(name, @"[\\:{}\[\]|;<>?`~]", "_");

    #endregion
}
