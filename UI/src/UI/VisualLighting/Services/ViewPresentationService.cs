#nullable enable

using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using Turbolift.WarpClasses;
using Warp.Import;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Services
{
    /// <summary>
    /// The presentation service: what shows in a view is resolved here, exactly once, and every path reads that one resolution.
    /// Everything that renders in a view resolves first: the global scene or, on a sheet, what its render views hold in common.
    /// </summary>
    public sealed class ViewPresentationService : ISceneSelectorVisibilityService
    {
        ActiveSceneTracker _sceneTracker;
        UI.VisualLighting.Services.Interfaces.IAppearanceService _appearanceService;
        IDocumentSessionService _documentSessionService;
        private const bool Shared = true;
        ILogger<ViewPresentationService> _logger;

        #region Constructor

        public ViewPresentationService(ActiveSceneTracker sceneTracker,
            UI.VisualLighting.Services.Interfaces.IAppearanceService appearanceService,
            IDocumentSessionService documentSessionService, ILogger<ViewPresentationService> logger)
        {
            _sceneTracker = sceneTracker;
            _appearanceService = appearanceService;
            _documentSessionService = documentSessionService;
            _logger = logger;
        }

        #endregion

        #region Properties

        /// <summary>
        /// Falls back to "Points" when the session holds no mode, or only whitespace.
        /// </summary>
        string GlobalMode => !string.IsNullOrWhiteSpace(_documentSessionService.GlobalAnalysisDisplayMode) ? _documentSessionService.GlobalAnalysisDisplayMode : "Points";

        /// <summary>What a template-locked view keeps showing: its Revit lights only, left as they are — never forced to a calculation.</summary>
        static ViewSceneSettings RevitOnlySettings => new ViewSceneSettings { IncludeRevit = true, CalculationMode = "Hide Result" };

        #endregion

        #region Events

        public event EventHandler<SceneSelectionAppliedEventArgs>? SceneSelectionApplied;

        public event EventHandler<AnalysisDisplayAppliedEventArgs>? DisplayModeApplied;

        public void NotifyDisplayModeApplied(long viewId, string mode)
        {
            // A blank mode raises no event.
            if (!string.IsNullOrWhiteSpace(mode))
                DisplayModeApplied?.Invoke(this, new AnalysisDisplayAppliedEventArgs(viewId, mode));
        }

        #endregion

        #region Scene selection

        public ViewSceneRole RoleOf(View view) => ViewSyncPolicy.Resolve(view, true);

        public bool ShowsDesign(View view) => ViewSyncPolicy.ShowsDesign(view, true);

        public ViewSceneSettings GetViewSettings(View view, WarpDesignerDocument? designerDoc) => Resolve(view, designerDoc).Settings;

        /// <summary>
        /// What this project says a view's render shows. A sheet's answer is what its scene-showing viewports hold in common; a schedule's
        /// comes from its own parameters; every other view reads the settings of its role.
        /// </summary>
        public ViewPresentation Resolve(View view, WarpDesignerDocument? designerDoc)
        {
            if (view is ViewSheet sheet)
            {
                var each = SheetPlacement.SceneViews(sheet).Select(target => Resolve(target, designerDoc)).ToList();
                var seen = each.Where(item => item.Role != ViewSceneRole.RevitOnly).ToList();
                // A sheet with no scene-showing viewports, including an empty one, presents as
                // Revit-only and counts as not stored.
                if (seen.Count == 0)
                    return new ViewPresentation(ViewSceneRole.RevitOnly, RevitOnlySettings, Stored: false, Absent: false);

                // The views on a sheet render the same geometry: each gains the light they all share, and none the light another withholds
                var first = seen[0].Settings;
                // Only scenes every scene-showing viewport holds survive. For example, {A,B} and
                // {B,C} give {B}, and IncludeRevit holds only if all include it. Absent is then
                // true because the sets differ, or because some viewport is Revit-only.
                var common = first.SceneIds.ToHashSet();
                foreach (var item in seen.Skip(1)) common.IntersectWith(item.Settings.SceneIds);
                // CalculationMode comes from the first viewport alone. A mismatch elsewhere shows
                // only through Absent.
                return new ViewPresentation(ViewSceneRole.OwnScenes,
                    new ViewSceneSettings { SceneIds = [.. common], IncludeRevit = seen.All(item => item.Settings.IncludeRevit), CalculationMode = first.CalculationMode },
                    Stored: seen.All(item => item.Stored), Absent: each.Count != seen.Count || seen.Any(item => item.Settings.IncludeRevit != first.IncludeRevit || item.Settings.CalculationMode != first.CalculationMode || !common.SetEquals(item.Settings.SceneIds)));
            }

            if (view is ViewSchedule schedule)
            {
                // A schedule's settings live in its own parameters — read through ScheduleScenes and nowhere else. A schedule with none
                // renders no geometry, and never falls back to the document's selection.
                var scheduled = ScheduleScenes.Read(schedule);
                // A schedule without its own settings resolves as Revit-only.
                return scheduled == null ? new ViewPresentation(ViewSceneRole.RevitOnly, RevitOnlySettings, Stored: false, Absent: false)
                                         : new ViewPresentation(ViewSceneRole.OwnScenes, scheduled, Stored: true, Absent: false);
            }

            var role = RoleOf(view);
            return new ViewPresentation(role, Settings(view, role, designerDoc, out var stored), stored, Absent: false);
        }

        /// <summary>
        /// What a view's render shows: its own settings when it has some, the document's selection for every view that renders the global
        /// scene, and the default scene when the document has no selection yet — one what-to-show answer per role, so every path
        /// that reads it agrees.
        /// </summary>
        ViewSceneSettings Settings(View view, ViewSceneRole role, WarpDesignerDocument? designerDoc, out bool stored)
        {
            stored = false;

            if (role == ViewSceneRole.RevitOnly)
                return RevitOnlySettings;

            // A renderer keeps its own settings, and the document's never reach past them.
            if (role == ViewSceneRole.OwnScenes)
            {
                // Stored settings on the view take precedence over every other source.
                if (DocumentStorage.RetrieveViewSceneSettings(view) is { } own) { stored = true; return own; }

                // A view off a sheet that shows no visual scenes follows the document; one that shows them, or sits on a sheet,
                // keeps the scenes it is found showing.
                if (!SheetPlacement.IsOnSheet(view) && !Importer.ShowsVisualScenes(view, designerDoc))
                    return DocumentSettings(designerDoc, out bool _);

                return Detected(view, designerDoc);
            }

            // Views whose kind keeps its own scene state read it from the cache
            if (VisualViewKindPolicy.OwnsSceneSettings(VisualLightingViewHelper.ClassifyView(view)))
            {
                // Cached state supplies scenes and Revit visibility only. The calculation mode
                // always follows the document-wide mode.
                var viewState = SceneViewStateCache.GetState(view.Document, view.Id.GetRevitIdValue());
                stored = viewState != null;
                return viewState is null ? Detected(view, designerDoc)
                                         : new ViewSceneSettings { SceneIds = [.. viewState.SelectedSceneIds], IncludeRevit = viewState.IsRevitVisible, CalculationMode = GlobalMode };
            }

            // The views that follow the document show the document's selection, and where there is none yet the default scene
            return DocumentSettings(designerDoc, out stored);
        }

        /// <summary>The settings every document-following view shows: its selection, or the default scene where it has none yet.</summary>
        ViewSceneSettings DocumentSettings(WarpDesignerDocument? designerDoc, out bool stored)
        {
            // stored is true only when the tracker already holds a selection.
            stored = _sceneTracker.TryGetSelection(out var ids, out bool revit);
            if (stored)
                return new ViewSceneSettings { SceneIds = [.. ids], IncludeRevit = revit, CalculationMode = GlobalMode };

            // Before any selection: the default scene, with Revit lighting left on
            var global = Importer.ResolveDefaultScene(designerDoc);
            // With no default scene the list is empty, but Revit lighting stays on, so the view is
            // not left dark.
            return new ViewSceneSettings { SceneIds = global is null ? [] : [global.Id], IncludeRevit = true, CalculationMode = GlobalMode };
        }

        ViewSceneSettings Detected(View view, WarpDesignerDocument? designerDoc)
        {
            var (ids, revit) = Importer.DetectScenes(view, designerDoc);
            return new ViewSceneSettings { SceneIds = ids, IncludeRevit = revit, CalculationMode = GlobalMode };
        }

        /// <summary>
        /// When the designer document or its grids are missing, the lifted comparison yields false.
        /// </summary>
        public bool HasAnalysisData(View view, Document document) => DocumentStorage.RetrieveDesignerDocFromDataStorage(document ?? view.Document)?.CalcGrids?.Count > 0;

        public SceneApplyResult ApplySceneSelectionToView(View view, Document document, HashSet<Guid> sceneIds, bool includeRevit, string? renderMode = null)
        {
            var role = RoleOf(view);
            if (role == ViewSceneRole.RevitOnly)
                return SceneApplyResult.NotApplicable;

            var doc = document ?? view.Document;
            var designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
            // An OwnScenes view ignores the passed scenes and re-applies its own settings. Other
            // roles take the passed scenes, with renderMode overriding the document mode.
            ViewSceneSettings settings = role != ViewSceneRole.OwnScenes
                ? new ViewSceneSettings { SceneIds = [.. sceneIds], IncludeRevit = includeRevit, CalculationMode = renderMode ?? GlobalMode }
                : Settings(view, role, designerDoc, out _);
            return ApplySettings(view, designerDoc, settings, false, false);
        }

        /// <summary>Chooses what the document's views show, on sheets as elsewhere; asking for Revit lighting alone hides the visual luminaires of Revit-only views.</summary>
        public void ApplySceneSelection(View view, Document document, HashSet<Guid> sceneIds, bool includeRevit)
        {
            var designerDoc = DocumentStorage.RetrieveDesignerDocFromDataStorage(document ?? view.Document);

            ForEachTarget(view, "scene selection", target =>
            {
                // Only an empty selection with Revit on hides the luminaires of a Revit-only
                // target. Any other request goes through Choose.
                if (sceneIds.Count == 0 && includeRevit && RoleOf(target) == ViewSceneRole.RevitOnly)
                    return ShowRevitOnly(target, designerDoc, false);
                return Choose(target, designerDoc, settings => settings.With(sceneIds, includeRevit));
            });

            // The event is raised even when every target was NotApplicable. It is not raised when
            // ForEachTarget throws.
            SceneSelectionApplied?.Invoke(this, new SceneSelectionAppliedEventArgs(view.Id.GetRevitIdValue(), [.. sceneIds], includeRevit));
        }

        /// <summary>
        /// Sets the calculation display mode — per view where a view keeps its own settings or is a sheet, and for the whole
        /// document otherwise. Points is never applied to a perspective 3d view.
        /// </summary>
        public bool ApplyDisplayMode(View view, Document document, string mode)
        {
            var doc = document ?? view.Document;
            // Enclosed is a local function, so it can be called here before its declaration.
            // Points on a perspective 3d view is rejected, as are a blank mode, views not showing
            // the design, and documents without calculation grids.
            if (string.IsNullOrWhiteSpace(mode) || !ShowsDesign(view) || !HasAnalysisData(view, doc) || Enclosed(view)) return false;

            bool Enclosed(View target) => mode == "Points" && target is View3D enclosed && enclosed.IsPerspective;

            if (view is ViewSheet || RoleOf(view) == ViewSceneRole.OwnScenes)
            {
                var designer = DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
                // On a sheet, only OwnScenes viewports that are not perspective views in Points
                // change. When none shows anything, false is returned and no event is raised.
                if (!Shown(ForEachTarget(view, "display selection", target =>
                    RoleOf(target) == ViewSceneRole.OwnScenes && !Enclosed(target) ? Choose(target, designer, settings => settings.With(null, null, mode)) : SceneApplyResult.NotApplicable)))
                    return false;
            }
            else
            {
                // Document-followers change all together
                DocumentStorage.PersistGlobalAnalysisDisplayMode(doc, mode);
                _documentSessionService.SetGlobalAnalysisDisplayMode(mode);

                var designer = DocumentStorage.RetrieveDesignerDocFromDataStorage(doc);
                // A view kind that keeps its own scene state gets the mode on that view alone.
                // ApplyDisplayModeToView further restricts this to DocumentScenes views.
                if (VisualViewKindPolicy.OwnsSceneSettings(VisualLightingViewHelper.ClassifyView(view))) ApplyDisplayModeToView(view, doc, designer, mode);
                else Importer.ApplyDisplayModeToRenderedViews(doc, designer, mode, view, Shared);
            }

            // Listeners hear of the mode only after a successful apply.
            NotifyDisplayModeApplied(view.Id.GetRevitIdValue(), mode);
            return true;
        }

        /// <summary>Whether an apply put up anything.</summary>
        static bool Shown(SceneApplyResult result) => result is SceneApplyResult.Applied or SceneApplyResult.Rebuilt;

        #endregion

        #region Shared presentation actions

        SceneApplyResult ApplySettings(View view, WarpDesignerDocument? designerDoc, ViewSceneSettings settings, bool approveView, bool persist)
        {
            // The settings are passed for storage only when persist is set; otherwise null is
            // passed.
            return Importer.ApplyResolvedSceneSelection(view, view.Document, designerDoc, settings.SceneIds.ToHashSet(),
                settings.IncludeRevit, _appearanceService.Preferences.UseRevitScene, changeModel: true, settings.CalculationMode, approveView, persist ? settings : null);
        }

        static SceneApplyResult ShowRevitOnly(View view, WarpDesignerDocument? designerDoc, bool onlyNewLuminaires) =>
            Importer.HideVisualLuminaires(view, designerDoc, onlyNewLuminaires);

        void ApplyDisplayModeToView(View view, Document document, WarpDesignerDocument? designerDoc, string mode)
        {
            if (RoleOf(view) != ViewSceneRole.DocumentScenes) return;
            // Failures are logged and not rethrown, so a display-mode change never aborts the
            // caller.
            try { Importer.EnsureCalculationDisplay(view, document, designerDoc, SceneViewStateCache.GetState(document, view.Id.GetRevitIdValue()), mode); }
            catch (Exception ex) { _logger.LogError(ex, "Error applying analysis display mode '{Mode}'", mode); }
        }

        #region Automatic presentation

        /// <summary>
        /// Brings an open view's presentation up to date with its role; on a sheet, every view placed on it. Templates, read-only
        /// and family documents, and views borrowed by another user are left alone.
        /// </summary>
        public SceneApplyResult EnsureCurrent(View? view, Document? document, WarpDesignerDocument? designerDoc)
        {
            var doc = document ?? view?.Document;
            // Template views, family and read-only documents, and invalid or missing views are
            // never presented automatically.
            if (view == null || !view.IsValidObject || view.IsTemplate || doc == null || doc.IsFamilyDocument || doc.IsReadOnly)
                return SceneApplyResult.NotApplicable;

            // Each placed view goes back through every guard here, including the borrowed-view
            // check.
            if (view is ViewSheet)
                return ForEachTarget(view, "refresh", placed => EnsureCurrent(placed, doc, designerDoc));

            if (doc.IsWorkshared && WorksharingUtils.GetCheckoutStatus(doc, view.Id) == CheckoutStatus.OwnedByOtherUser)
            {
                _logger.LogDebug("[ViewSync] Skipped automatic presentation of borrowed view {ViewId}", view.Id.GetRevitIdValue());
                return SceneApplyResult.NotApplicable;
            }

            var role = RoleOf(view);
            // onSheet is computed only for roles where it changes the outcome. Document-scene
            // views always log false.
            bool onSheet = role != ViewSceneRole.DocumentScenes && SheetPlacement.IsOnSheet(view);
            var result = role switch
            {
                ViewSceneRole.DocumentScenes => ShowDocumentScenes(view, doc, designerDoc),
                ViewSceneRole.RevitOnly when !onSheet || !KeepsLegacyScenes(view, designerDoc) => ShowRevitOnly(view, designerDoc, false),
                _ => ShowOwnScenes(view, designerDoc, onSheet),
            };
            _logger.LogInformation("[ViewSync] View {ViewId} ({ViewType}) {Role}, onSheet={OnSheet}: {Result}", view.Id.GetRevitIdValue(), view.ViewType, role, onSheet, result);
            return result;
        }

        /// <summary>
        /// A view keeping its own settings, presented from them — unless, on a sheet, that means changing what it shows:
        /// then the update waits to be approved.
        /// </summary>
        SceneApplyResult ShowOwnScenes(View view, WarpDesignerDocument? designerDoc, bool onSheet)
        {
            var settings = Settings(view, ViewSceneRole.OwnScenes, designerDoc, out bool stored);
            // On a sheet, a visible change is not applied and nothing is written. The caller gets
            // UpdatePending until Approve or KeepAsIs.
            if (onSheet && Preview(view, designerDoc, settings).ChangesView)
                return SceneApplyResult.UpdatePending;
            // Settings that were only detected or taken from the document are written on this
            // first apply. Later reads then find them stored, and PendingUpdate can compare
            // against them.
            return ApplySettings(view, designerDoc, settings, false, persist: !stored);
        }

        /// <summary>Accepts the settings a view keeps.</summary>
        public SceneApplyResult Approve(View view, WarpDesignerDocument? designerDoc)
            => Choose(view, designerDoc, settings => settings.With());

        /// <summary>The change opening this view's own settings would make, or None when those settings are already the ones the view shows.</summary>
        public SceneSelectionChange PendingUpdate(View view, WarpDesignerDocument? designerDoc)
        {
            // Only OwnScenes views placed on a sheet can have a pending update, and only when a
            // designer document is given.
            if (view == null || designerDoc == null || RoleOf(view) != ViewSceneRole.OwnScenes || !SheetPlacement.IsOnSheet(view))
                return SceneSelectionChange.None;

            var settings = Settings(view, ViewSceneRole.OwnScenes, designerDoc, out _);
            var change = Preview(view, designerDoc, settings);
            // The answer is already in place when the change it would make is the one the view was left keeping
            return change.ChangesView && change.Signature != settings.KeptUpdate ? change : SceneSelectionChange.None;
        }

        /// <summary>Every view on the sheet that holds a pending visual change.</summary>
        public IReadOnlyList<View> PendingUpdatesOn(ViewSheet sheet, WarpDesignerDocument? designerDoc)
            => SheetPlacement.SceneViews(sheet).Where(view => PendingUpdate(view, designerDoc).ChangesView).ToList();

        /// <summary>
        /// Says no to the update on this view: the change is remembered with its settings so the question stops coming back, and the model is
        /// never touched.
        /// </summary>
        public void KeepAsIs(View view, WarpDesignerDocument? designerDoc)
        {
            var settings = Settings(view, ViewSceneRole.OwnScenes, designerDoc, out _);
            var change = Preview(view, designerDoc, settings);
            // Nothing is written when the view would not change.
            if (!change.ChangesView) return;

            // KeepAsIs writes through a separate settings object carrying the change's signature.
            // PendingUpdate then returns None while the preview still yields that same signature.
            var kept = settings.With();
            kept.KeptUpdate = change.Signature;

            RevitTransaction.Run(view.Document, "Remember Visual View Settings", () => DocumentStorage.StoreViewSceneSettings(view, kept), _logger, false);
        }

        /// <summary>The change writing these settings would make to what the view shows.</summary>
        SceneSelectionChange Preview(View view, WarpDesignerDocument? designerDoc, ViewSceneSettings settings)
            => Importer.PreviewSceneSelection(view, view.Document, designerDoc, settings.SceneIds.ToHashSet(),
                settings.IncludeRevit, _appearanceService.Preferences.UseRevitScene, settings.CalculationMode);

        SceneApplyResult ShowDocumentScenes(View view, Document doc, WarpDesignerDocument? designerDoc)
        {
            var settings = Settings(view, ViewSceneRole.DocumentScenes, designerDoc, out bool storedSelection);
            // A view kind that keeps its own scene state, but has none cached yet, gets only the
            // display mode. It is not given the document's scenes.
            if (VisualViewKindPolicy.OwnsSceneSettings(VisualLightingViewHelper.ClassifyView(view)) && !storedSelection)
            {
                if (designerDoc != null) ApplyDisplayModeToView(view, doc, designerDoc, GlobalMode);
                return SceneApplyResult.NoSelection;
            }
            var result = ApplySettings(view, designerDoc, settings, false, false);
            // What was shown becomes the document's selection
            if (!storedSelection && Shown(result) && designerDoc != null)
                _sceneTracker.SetSelection(settings.SceneIds, settings.IncludeRevit);
            return result;
        }

        /// <summary>
        /// A view on a sheet that was never asked and already shows visual scenes keeps them: the scenes it shows are recorded
        /// as approved.
        /// </summary>
        bool KeepsLegacyScenes(View view, WarpDesignerDocument? designerDoc)
        {
            // Only views never asked about, and already showing visual scenes, qualify. When
            // recording fails, false is returned, so the caller hides the visual luminaires
            // instead.
            if (ViewScenePresentationStorage.GetConsent(view) != ViewSceneConsent.Unspecified || !Importer.ShowsVisualScenes(view, designerDoc))
                return false;

            var legacy = Detected(view, designerDoc);
            try { Importer.RecordApproval(view, designerDoc, legacy); }
            catch (Exception exception) { _logger.LogWarning(exception, "[ViewSync] Could not record the scenes viewId={ViewId} shows", view.Id.GetRevitIdValue()); return false; }

            _logger.LogInformation("[ViewSync] View {ViewId} on a sheet already showed {Count} Visual scene(s); kept as shown", view.Id.GetRevitIdValue(), legacy.SceneIds.Length);
            return true;
        }

        #endregion

        /// <summary>
        /// Applies what the user chose, already approved. A Revit-only view whose template controls its filters keeps what the template shows.
        /// </summary>
        SceneApplyResult Choose(View view, WarpDesignerDocument? designerDoc, Func<ViewSceneSettings, ViewSceneSettings> change)
        {
            var role = RoleOf(view);
            // A Revit-only view whose template controls its filters is left untouched, even for an
            // explicit choice.
            if (role == ViewSceneRole.RevitOnly && Revit.Utilities.Visual.ViewSyncPolicy.TemplateControlsFilters(view))
            {
                _logger.LogInformation("[ViewSync] viewId={ViewId} skipped, its template controls filters", view.Id.GetRevitIdValue());
                return SceneApplyResult.NotApplicable;
            }

            // A Revit-only view is placed where the policy would put it once approved; a view with a role of its own keeps it.
            var managed = role != ViewSceneRole.RevitOnly
                ? role
                : Revit.Utilities.Visual.ViewSyncPolicy.Resolve(Revit.Utilities.Visual.VisualLightingViewHelper.ClassifyView(view), true,
                    Revit.Utilities.Visual.ViewSceneConsent.Approved, Revit.Utilities.Visual.SheetPlacement.IsOnSheet(view));

            // A Revit-only view starts from the document's selection, not from the settings of the
            // role it would be given once approved.
            var settings = change((role == ViewSceneRole.RevitOnly ? DocumentSettings(designerDoc, out _) : Settings(view, managed, designerDoc, out _)));
            // Only views that end up OwnScenes store their settings on the view. Document-scene
            // choices are saved below as the document's selection.
            var result = ApplySettings(view, designerDoc, settings, approveView: true, persist: managed == ViewSceneRole.OwnScenes);

            // The document's selection is recorded only when the apply actually showed something.
            // This keeps the saved selection matching what was rendered.
            if (managed == ViewSceneRole.DocumentScenes && Shown(result))
            {
                // The document's saved settings are the choice, so the view needs no settings of its own
                DocumentStorage.PersistActiveSceneSelection(view.Document, settings.SceneIds, settings.IncludeRevit);
                _sceneTracker.SetSelection(settings.SceneIds, settings.IncludeRevit);
            }

            return result;
        }

        /// <summary>Runs on the one view or, on a sheet, on every view placed on it; failures are logged and raised together once all have run.</summary>
        SceneApplyResult ForEachTarget(View view, string action, Func<View, SceneApplyResult> apply)
        {
            // A single view is not wrapped, so its exceptions propagate unchanged.
            if (view is not ViewSheet sheet) return apply(view);

            // A sheet with no scene views returns NotApplicable.
            var result = SceneApplyResult.NotApplicable;
            var failures = new List<Exception>();
            foreach (var target in SheetPlacement.SceneViews(sheet))
            {
                SceneApplyResult each;
                try { each = apply(target); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _logger.LogError(ex, "[ViewSync] Sheet {SheetId}: {Action} failed for view {ViewId}", sheet.Id.GetRevitIdValue(), action, target.Id.GetRevitIdValue());
                    failures.Add(ex);
                    continue;
                }

                // Showing anywhere on the sheet is what the user is asking about, whatever else its viewports show
                if (each == SceneApplyResult.Rebuilt || !Shown(result)) result = each;
            }

            // The aggregate is thrown after all views have run. Changes made on the other views
            // stay in place, but their combined result is not returned.
            if (failures.Count > 0)
                throw new AggregateException($"Some views on the sheet could not apply the {action}. Check view ownership and retry.", failures);

            return result;
        }

        #endregion
    }
}
