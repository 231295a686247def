/*
 * Changes lighting-fixture visibility and demolition state in the active Revit view on behalf of
 * the project view model. Each scope class holds the inputs of one operation and a reference back
 * to the owning view model. Its entry method (ResetVisibility, ApplyToggle, Demolish or
 * Undemolish) takes a UIApplication, collects the lighting-fixture instances of the active
 * document and filters them, usually by family type id. It then fills a matching state object and
 * passes that object's method to RevitTransaction.Run, so the Revit edits happen inside one named
 * transaction. Type ids are compared as long values from RevitIdHelper, and an instance with a
 * null type id is looked up as -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using Wpf.Ui.Abstractions.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels;

public sealed partial class ProjectViewModel : ObservableObject, IProjectImportNavigation, IPageHeaderAware, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IExportProjectContext, IProjectBoundsStateSync
{
    /// <summary>
    /// Holds a document, its active view and that view's phase id, so that fixtures can be tested
    /// against that view and phase.
    /// </summary>
    private sealed class PhaseViewScope
    {
        public Autodesk.Revit.DB.Document doc;

        public Autodesk.Revit.DB.View activeView;

        /// <summary>
        /// Must have a value before IsCurrentViewPhase or IsDemolishedInCurrentPhase is called,
        /// because both read .Value, which throws InvalidOperationException when it is empty.
        /// </summary>
        public long? currentViewPhaseId;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> hiddenInViewPredicate;

        public Func<Autodesk.Revit.DB.ElementId, bool> currentPhasePredicate;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> demolishedInPhasePredicate;

        internal WarpDesignerDocument RetrieveDesignerDocument()
        {
            // Reads the designer document kept in the data storage of doc.
            return DocumentStorage.RetrieveDesignerDocFromDataStorage(this.doc);
        }

        internal bool IsHiddenInActiveView(Autodesk.Revit.DB.FamilyInstance fi)
        {
            return fi.IsHidden(this.activeView);
        }

        internal bool IsCurrentViewPhase(Autodesk.Revit.DB.ElementId id)
        {
            // A null id or InvalidElementId never matches the phase.
            if (id != (Autodesk.Revit.DB.ElementId)null && !(id == Autodesk.Revit.DB.ElementId.InvalidElementId))
            {
                long? revitIdValueOrNull = RevitIdHelper.GetRevitIdValueOrNull(id);
                long value = this.currentViewPhaseId.Value;

                // The non-short-circuit & together with HasValue makes a failed conversion (null)
                // return false instead of matching 0; for example, an id of value 42 with
                // currentViewPhaseId 42 returns true.
                return revitIdValueOrNull.GetValueOrDefault() == value & revitIdValueOrNull.HasValue;
            }

            return false;
        }

        internal bool IsDemolishedInCurrentPhase(Autodesk.Revit.DB.FamilyInstance fi)
        {
            // Only fixtures already marked deleted according to
            // LuminaireEligibility.IsMarkedDeletedByVisual can count as demolished here; the Revit
            // phase parameter alone is not enough.
            if (!LuminaireEligibility.IsMarkedDeletedByVisual(fi))
                return false;

            Autodesk.Revit.DB.Parameter parameter = fi.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.PHASE_DEMOLISHED);

            Autodesk.Revit.DB.ElementId demolishedPhaseId = parameter?.AsElementId();

            // A missing parameter or element id leaves demolishedPhase null, and comparing a null
            // long? with a long gives false, so such a fixture is not demolished in this phase.
            long? demolishedPhase = demolishedPhaseId is null ? null : RevitIdHelper.GetRevitIdValueOrNull(demolishedPhaseId);

            long currentPhase = this.currentViewPhaseId.Value;

            return demolishedPhase == currentPhase;
        }
    }

    /// <summary>
    /// Inputs and results of one visibility reset: the scene filter, the type ids to show or hide,
    /// and counters that ResetVisibility fills in for the caller to read afterwards.
    /// </summary>
    private sealed class FixtureVisibilityResetScope
    {
        public bool hasSceneFilter;

        public HashSet<string> selectedScenes;

        public ProjectViewModel owner;

        /// <summary>
        /// Set by ResetVisibility to the number of lighting-fixture instances found; unhideCount
        /// and hideCount below hold the sizes of the two id lists from the same run.
        /// </summary>
        public int fixtureCount;

        public HashSet<long> visibleTypeIds;

        public int unhideCount;

        public HashSet<long> hiddenTypeIds;

        public int hideCount;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> visibleTypePredicate;

        internal bool MatchesSceneFilter(LightingFixtureItem item)
        {
            // With no scene filter every item passes; otherwise at least one of the item's scene
            // names must be in selectedScenes, so an item with no scenes fails.
            return !this.hasSceneFilter || item.SceneNames.Any(delegate (string scene)
            {
                return this.selectedScenes.Contains(scene);
            });
        }

        internal bool ShouldBeVisible(LightingFixtureItem item)
        {
            // Items without a family type id are never shown. With HideGenericPhotometry on, an
            // item lacking IES photometry is left out here and matched by ShouldBeHidden instead.
            return item.FamilyTypeId.HasValue && !item.IsDemolished && item.IsVisible && this.MatchesSceneFilter(item) && (!this.owner.HideGenericPhotometry || item.HasIesPhotometry);
        }

        internal bool ShouldBeHidden(LightingFixtureItem item)
        {
            // Demolition is not tested here; with phasing off, demolished instances are hidden
            // through FixtureVisibilityResetState.ShouldHide.
            return item.FamilyTypeId.HasValue && this.MatchesSceneFilter(item) && (!item.IsVisible || this.owner.HideGenericPhotometry && !item.HasIesPhotometry);
        }

        /// <summary>
        /// Works out which instances to unhide and which to hide in the active view and stores the
        /// counts on this scope. It applies them in one transaction only when something would
        /// change.
        /// </summary>
        internal void ResetVisibility(UIApplication application)
        {
            FixtureVisibilityResetState state = new FixtureVisibilityResetState();
            state.resetScope = this;
            Autodesk.Revit.UI.UIDocument uIDocument = application.ActiveUIDocument;

            Autodesk.Revit.DB.Document document = uIDocument?.Document;

            state.view = uIDocument?.ActiveView;

            // With no document, no view or a template view, nothing is changed and the counters
            // keep their earlier values.
            if ((document == null || state.view == null) || state.view.IsTemplate)
                return;
            state.catId = RevitIdHelper.FromBuiltInCategory(BuiltInCategory.OST_LightingFixtures);

            List<Autodesk.Revit.DB.FamilyInstance> lightingFixtureInstances = ElementCollectors.GetLightingFixtureInstances(document).ToList();

            this.fixtureCount = lightingFixtureInstances.Count;

            // One cache is passed to every IsFixtureDemolished call of this run, across both
            // filter passes.
            state.visualOwnedTypeCache = new Dictionary<long, bool>();

            // Unhide list: instances whose type is in visibleTypeIds, that are not excluded as
            // demolished (this check passes everything when phasing is on) and that are currently
            // hidden in the view, so instances that are already visible cause no edit.
            state.idsToUnhide = lightingFixtureInstances.Where(this.IsVisibleType).Where(state.IsNotExcluded).Where(state.IsHiddenInView).Select((Autodesk.Revit.DB.FamilyInstance fi) => fi.Id).ToList();

            this.unhideCount = state.idsToUnhide.Count;

            // Hide list: instances of a hidden type or, with phasing off, demolished ones, kept
            // only while still shown. Unhide needs an instance to be hidden and hide needs it to
            // be shown, so no instance is in both lists.
            state.idsToHide = lightingFixtureInstances.Where(state.ShouldHide).Where(state.IsShownInView).Select((Autodesk.Revit.DB.FamilyInstance fi) => fi.Id).ToList();

            this.hideCount = state.idsToHide.Count;

            state.categoryHidden = state.view.GetCategoryHidden(state.catId);
            // Nothing to do when the category is visible and both lists are empty.
            if (!state.categoryHidden && state.idsToUnhide.Count == 0 && state.idsToHide.Count == 0)
                return;
            // With the category hidden, no type to show and nothing to hide, the run stops. For
            // example, categoryHidden true, visibleTypeIds empty and idsToHide empty returns here
            // without a transaction.
            if (state.categoryHidden && this.visibleTypeIds.Count == 0 && state.idsToHide.Count == 0)
                return;
            // ApplyVisibility runs inside the transaction and uses the lists and the
            // categoryHidden value captured above.
            RevitTransaction.Run(document, "Reset Lighting Fixture Visibility", new System.Action(state.ApplyVisibility), this.owner._logger);

            uIDocument?.RefreshActiveView();
        }

        internal bool IsVisibleType(Autodesk.Revit.DB.FamilyInstance fi)
        {
            Autodesk.Revit.DB.ElementId typeId = fi.GetTypeId();

            // A null type id is looked up as -1, like any other key.
            return this.visibleTypeIds.Contains(typeId is null ? -1L : RevitIdHelper.GetRevitIdValue(typeId));
        }
    }

    /// <summary>
    /// Data for one ResetVisibility run; it is filled before the transaction and read by
    /// ApplyVisibility inside it.
    /// </summary>
    private sealed class FixtureVisibilityResetState
    {
        public Dictionary<long, bool> visualOwnedTypeCache;

        public Autodesk.Revit.DB.View view;

        public bool categoryHidden;

        public Autodesk.Revit.DB.ElementId catId;

        public List<Autodesk.Revit.DB.ElementId> idsToUnhide;

        public List<Autodesk.Revit.DB.ElementId> idsToHide;

        public FixtureVisibilityResetScope resetScope;

        internal bool IsNotExcluded(Autodesk.Revit.DB.FamilyInstance fi)
        {
            // With phasing on every instance passes; otherwise demolished fixtures are kept out of
            // the unhide list.
            return this.resetScope.owner.UsePhasing || !ProjectViewModel.IsFixtureDemolished(fi, this.visualOwnedTypeCache);
        }

        internal bool IsHiddenInView(Autodesk.Revit.DB.FamilyInstance fi)
        {
            return fi.IsHidden(this.view);
        }

        internal bool ShouldHide(Autodesk.Revit.DB.FamilyInstance fi)
        {
            Autodesk.Revit.DB.ElementId typeId = fi.GetTypeId();

            // True for an instance of a type in hiddenTypeIds or, with phasing off, for a
            // demolished instance of any type.
            return this.resetScope.hiddenTypeIds.Contains(typeId is null ? -1L : RevitIdHelper.GetRevitIdValue(typeId)) || !this.resetScope.owner.UsePhasing && ProjectViewModel.IsFixtureDemolished(fi, this.visualOwnedTypeCache);
        }

        internal bool IsShownInView(Autodesk.Revit.DB.FamilyInstance fi)
        {
            return !fi.IsHidden(this.view);
        }

        internal void ApplyVisibility()
        {

            // The category is turned back on only when some type should be visible, and this
            // happens before the per-element unhide and hide calls.
            if (this.categoryHidden && this.resetScope.visibleTypeIds.Count > 0)
                this.view.SetCategoryHidden(this.catId, false);

            if (this.idsToUnhide.Count > 0)
                this.view.UnhideElements(this.idsToUnhide);

            if (this.idsToHide.Count > 0)
                this.view.HideElements(this.idsToHide);
        }
    }

    /// <summary>
    /// State for toggling one fixture item: the item, the requested visibility target, and cached
    /// delegates that read and write the owner's suppress flag.
    /// </summary>
    private sealed class FixtureToggleScope
    {
        public LightingFixtureItem item;

        public ProjectViewModel owner;

        public bool target;

        public Func<bool> suppressGetter;

        public Action<bool> suppressSetter;

        internal bool IsOtherHiddenFixture(LightingFixtureItem i)
        {
            // Matches a different item (compared by reference through the object cast) that has a
            // type id and is either not visible or, with phasing off, demolished.
            if ((object)i != this.item && i.FamilyTypeId.HasValue)
                return !i.IsVisible || !this.owner.UsePhasing && i.IsDemolished;

            return false;
        }

        internal void RevertToggle()
        {

            // Both delegates are created on first use and cached in their fields. IsVisible is set
            // back to the opposite of target while SuppressScope.Begin manages the owner's
            // _suppressFixtureVisibilityToggle flag through them.
            using (SuppressScope.Begin(this.suppressGetter ?? (this.suppressGetter = new Func<bool>(this.GetSuppressToggle)), this.suppressSetter ?? (this.suppressSetter = new Action<bool>(this.SetSuppressToggle))))
            {
                this.item.IsVisible = !this.target;
            }
        }

        internal bool GetSuppressToggle()
        {
            return this.owner._suppressFixtureVisibilityToggle;
        }

        internal void SetSuppressToggle(bool v)
        {
            this.owner._suppressFixtureVisibilityToggle = v;
        }
    }

    /// <summary>
    /// Shows or hides every instance of one family type in the active 3D view. hiddenTypeIds lists
    /// the types that must be hidden again if the whole category has to be turned back on.
    /// </summary>
    private sealed class FixtureTypeToggleScope
    {
        public long typeId;

        public List<long> hiddenTypeIds;

        public FixtureToggleScope toggleScope;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> typeMatchPredicate;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> hiddenTypePredicate;

        /// <summary>
        /// Collects all fixtures and the instances of typeId, then runs ApplyVisibility in a
        /// transaction named after the target and the family.
        /// </summary>
        internal void ApplyToggle(UIApplication application)
        {
            FixtureTypeToggleState state = new FixtureTypeToggleState();
            state.typeScope = this;
            Autodesk.Revit.UI.UIDocument uIDocument = application.ActiveUIDocument;

            // Only a View3D is handled; any other active view, or no active document, ends the
            // call with no change.
            state.view = uIDocument?.ActiveView as Autodesk.Revit.DB.View3D;

            if (state.view == null)
                return;
            Autodesk.Revit.DB.Document document = uIDocument.Document;

            state.catId = RevitIdHelper.FromBuiltInCategory(Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures);

            state.categoryIsHidden = state.view.GetCategoryHidden(state.catId);

            state.fixtureInstances = ElementCollectors.GetLightingFixtureInstances(document).ToList();

            state.instanceIds = state.fixtureInstances.Where(this.IsMatchingType).Select((Autodesk.Revit.DB.FamilyInstance fi) => fi.Id).ToList();

            // No matching instances with a visible category means there is nothing to do; with the
            // category hidden, the transaction still runs.
            if (state.instanceIds.Count == 0 && !state.categoryIsHidden)
                return;
            // For example, target true and FamilyName "Downlight" give the name "Show Downlight".
            string transactionName = (this.toggleScope.target ? "Show" : "Hide") + " " + this.toggleScope.item.FamilyName;

            RevitTransaction.Run(document, transactionName, new System.Action(state.ApplyVisibility), this.toggleScope.owner._logger);
        }

        internal bool IsMatchingType(Autodesk.Revit.DB.FamilyInstance fi)
        {
            Autodesk.Revit.DB.ElementId typeId = fi.GetTypeId();

            // Instances without a type id never match.
            if (typeId is null)
                return false;
            return RevitIdHelper.GetRevitIdValue(typeId) == this.typeId;
        }
    }

    /// <summary>
    /// Data for one type toggle, captured before the transaction and applied by ApplyVisibility
    /// inside it.
    /// </summary>
    private sealed class FixtureTypeToggleState
    {
        public bool categoryIsHidden;

        public Autodesk.Revit.DB.View3D view;

        public Autodesk.Revit.DB.ElementId catId;

        public List<Autodesk.Revit.DB.FamilyInstance> fixtureInstances;

        public List<Autodesk.Revit.DB.ElementId> instanceIds;

        public FixtureTypeToggleScope typeScope;

        internal void ApplyVisibility()
        {

            // Showing a type while the whole category is hidden means turning the category on,
            // which affects every type. Instances of the types in hiddenTypeIds are therefore
            // hidden element by element right after.
            if (this.typeScope.toggleScope.target & this.categoryIsHidden)
            {
                this.view.SetCategoryHidden(this.catId, false);

                if (this.typeScope.hiddenTypeIds.Count > 0)
                {
                    List<Autodesk.Revit.DB.FamilyInstance> fixtureInstances = this.fixtureInstances;

                    Func<Autodesk.Revit.DB.FamilyInstance, bool> predicate;

                    // The predicate is built on first use and cached on the scope, so later runs
                    // reuse it.
                    if ((predicate = this.typeScope.hiddenTypePredicate) == null)
                        predicate = this.typeScope.hiddenTypePredicate = (Autodesk.Revit.DB.FamilyInstance fi) =>
                        {
                            Autodesk.Revit.DB.ElementId typeId = fi.GetTypeId();

                            return this.typeScope.hiddenTypeIds.Contains(typeId is null ? -1L : RevitIdHelper.GetRevitIdValue(typeId));
                        };

                    List<Autodesk.Revit.DB.ElementId> list = fixtureInstances.Where(predicate).Select((Autodesk.Revit.DB.FamilyInstance fi) => fi.Id).ToList();

                    if (list.Count > 0)
                        this.view.HideElements(list);
                }
            }

            // Then the toggled type's own instances are unhidden or hidden according to target;
            // with no instances this step is skipped.
            if (this.instanceIds.Count <= 0)
                return;
            if (this.typeScope.toggleScope.target)
            {
                this.view.UnhideElements(this.instanceIds);

                return;
            }
            this.view.HideElements(this.instanceIds);
        }
    }

    /// <summary>
    /// Demolishes every instance of one family type. With phasing on and a resolved phase it writes
    /// PHASE_DEMOLISHED; otherwise it only marks the instances through LuminaireStorage. phaseName
    /// and verified are set for the caller.
    /// </summary>
    private sealed class DemolishScope
    {
        public ProjectViewModel owner;

        public long typeId;

        public LightingFixtureItem item;

        public string phaseName;

        public bool verified;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> typeMatchPredicate;

        internal void Demolish(UIApplication application)
        {
            DemolishState state = new DemolishState();
            state.demolishScope = this;
            Autodesk.Revit.UI.UIDocument uIDocument = application.ActiveUIDocument;

            Autodesk.Revit.DB.Document document = uIDocument?.Document;

            if (document == null)
                return;
            // Resolves the workflow phase for the document and the active view, which may be null.
            state.resolvedPhase = this.owner.TryResolveWorkflowPhaseForLighting(document, uIDocument?.ActiveView);

            // Revit demolition needs both UsePhasing and a resolved phase; otherwise the
            // storage-only path is used, even when phasing is on.
            state.useRevitDemolition = this.owner.UsePhasing && state.resolvedPhase.HasValue;

            state.fixtures = ElementCollectors.GetLightingFixtureInstances(document).Where(this.IsMatchingType).ToList();

            if (state.fixtures.Count == 0)
            {
                this.owner._logger.LogWarning("[Fixtures] Demolish: no Revit instances found for typeId={TypeId} '{Family}'", this.typeId, this.item.FamilyName);
                return;
            }
            // The reported phase name is the resolved phase's name, or the fixed text "Visual
            // Lighting" on the storage path.
            this.phaseName = (state.useRevitDemolition ? state.resolvedPhase.Value.Item2 : "Visual Lighting");
            // On the storage path InvalidElementId is stored, but WriteDemolition sets the
            // parameter only when useRevitDemolition is true.
            state.phaseElementIdForWrite = (state.useRevitDemolition ? RevitIdHelper.FromLong(state.resolvedPhase.Value.Item1) : Autodesk.Revit.DB.ElementId.InvalidElementId);

            // The counters start at zero and WriteDemolition increments them inside the
            // transaction; they are read after it for logging.
            state.phaseWriteCount = 0;

            state.phaseSkippedReadOnly = 0;

            state.phaseSkippedMissingParam = 0;

            RevitTransaction.Run(document, "Demolish " + this.item.FamilyName, new System.Action(state.WriteDemolition), this.owner._logger, true);

            // With phasing off, a second transaction hides every demolished fixture still shown in
            // the active view, of any type and not only this one. A failure there is logged, and
            // the logging and verification below still run.
            if (!this.owner.UsePhasing)
            {
                state.activeView = uIDocument?.ActiveView;
                if (state.activeView != null && !state.activeView.IsTemplate)
                {
                    try
                    {
                        HideExcludedState hideState = new HideExcludedState();
                        hideState.demolishState = state;
                        hideState.visualOwnedTypeCache = new Dictionary<long, bool>();
                        hideState.demolishedIds = ElementCollectors.GetLightingFixtureInstances(document).Where((Autodesk.Revit.DB.FamilyInstance fi) => ProjectViewModel.IsFixtureDemolished(fi, hideState.visualOwnedTypeCache)).Where(state.IsShownInActiveView).Select((Autodesk.Revit.DB.FamilyInstance fi) => fi.Id).ToList();

                        if (hideState.demolishedIds.Count > 0)
                            RevitTransaction.Run(document, "Hide Excluded Lighting Fixtures", new System.Action(hideState.HideDemolished), this.owner._logger);
                    }
                    catch (System.Exception ex)
                    {
                        this.owner._logger.LogError(ex, "[Fixtures] Failed to hide excluded lighting fixtures in the active view");
                    }
                }
            }
            if (state.useRevitDemolition)
            {
                // Logging only: a warning when no instance received the phase, or a debug line
                // when some were skipped. For example, 5 fixtures with 2 read-only give "wrote
                // 3/5".
                if (state.phaseWriteCount == 0)
                    this.owner._logger.LogWarning("[Fixtures] Demolish PHASE_DEMOLISHED: wrote 0/{Count} instances for '{Family}' (missingParam={Miss}, readOnly={Ro}); transaction used failure swallower like import DemolishLuminaires", state.fixtures.Count, this.item.FamilyName, state.phaseSkippedMissingParam, state.phaseSkippedReadOnly);
                else if (state.phaseSkippedReadOnly > 0 || state.phaseSkippedMissingParam > 0)
                    this.owner._logger.LogDebug("[Fixtures] Demolish PHASE_DEMOLISHED: wrote {Ok}/{Total} for '{Family}' (missingParam={Miss}, readOnly={Ro})", state.phaseWriteCount, state.fixtures.Count, this.item.FamilyName, state.phaseSkippedMissingParam, state.phaseSkippedReadOnly);
            }
            uIDocument?.RefreshActiveView();

            // verified is true when every matched instance reads back the resolved phase id or, on
            // the storage path, when every one is marked deleted; one miss makes it false.
            this.verified = (state.useRevitDemolition ? state.fixtures.Select((Autodesk.Revit.DB.FamilyInstance fi) => fi.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.PHASE_DEMOLISHED)?.AsElementId()).All(state.IsResolvedPhase) : state.fixtures.All(LuminaireEligibility.IsMarkedDeletedByVisual));
        }

        internal bool IsMatchingType(Autodesk.Revit.DB.FamilyInstance fi)
        {
            Autodesk.Revit.DB.ElementId typeId = fi.GetTypeId();

            if (typeId is null)
                return false;
            return RevitIdHelper.GetRevitIdValue(typeId) == this.typeId;
        }
    }

    /// <summary>
    /// Carries the matched fixtures, the chosen path, the phase id to write and the per-outcome
    /// counters between Demolish and WriteDemolition.
    /// </summary>
    private sealed class DemolishState
    {
        public List<Autodesk.Revit.DB.FamilyInstance> fixtures;

        public bool useRevitDemolition;

        public int phaseSkippedMissingParam;

        public int phaseSkippedReadOnly;

        public Autodesk.Revit.DB.ElementId phaseElementIdForWrite;

        public int phaseWriteCount;

        public Autodesk.Revit.DB.View activeView;

        public (long Id, string Name)? resolvedPhase;

        public DemolishScope demolishScope;

        /// <summary>
        /// Runs inside the demolish transaction and changes every matched instance.
        /// </summary>
        internal void WriteDemolition()
        {
            foreach (Autodesk.Revit.DB.FamilyInstance fi in this.fixtures)
            {
                // Every instance is marked exported, and it is marked export-excluded only on the
                // storage path, where useRevitDemolition is false.
                LuminaireStorage.StoreExportedStatusForLightingFixtureFamily(fi, true);
                LuminaireStorage.StoreRevitLuminaireExportExcludedForLightingFixtureFamily(fi, !this.useRevitDemolition);
                // A blank or whitespace label leaves the stored label unchanged.
                if (!string.IsNullOrWhiteSpace(this.demolishScope.item.VlLabel))
                    LuminaireStorage.StoreRevitLuminaireLabelForLightingFixtureFamily(fi, this.demolishScope.item.VlLabel);
                if (this.useRevitDemolition)
                {
                    Autodesk.Revit.DB.Parameter parameter = fi.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.PHASE_DEMOLISHED);
                    // Each instance adds to exactly one of three counters: missing parameter,
                    // read-only, or written. For example, 4 fixtures with one read-only give
                    // phaseWriteCount 3 and phaseSkippedReadOnly 1.
                    if (parameter is null)
                    {
                        this.phaseSkippedMissingParam++;
                    }
                    else if (parameter.IsReadOnly)
                    {
                        this.phaseSkippedReadOnly++;
                    }
                    else
                    {
                        parameter.Set(phaseElementIdForWrite);

                        this.phaseWriteCount++;
                    }
                }
            }
        }

        internal bool IsShownInActiveView(Autodesk.Revit.DB.FamilyInstance fi)
        {
            return !fi.IsHidden(this.activeView);
        }

        internal bool IsResolvedPhase(Autodesk.Revit.DB.ElementId id)
        {
            // Same null, InvalidElementId and conversion checks as IsCurrentViewPhase, compared
            // against the resolved phase id. resolvedPhase must have a value, which holds on the
            // Revit demolition path, the only place this is used.
            if (id != (Autodesk.Revit.DB.ElementId)null && !(id == Autodesk.Revit.DB.ElementId.InvalidElementId))
            {
                long? revitIdValueOrNull = RevitIdHelper.GetRevitIdValueOrNull(id);
                long value = this.resolvedPhase.Value.Item1;

                return revitIdValueOrNull.GetValueOrDefault() == value & revitIdValueOrNull.HasValue;
            }

            return false;
        }
    }

    /// <summary>
    /// Ids of demolished fixtures still shown after a storage-path demolish, hidden in the active
    /// view captured on the DemolishState.
    /// </summary>
    private sealed class HideExcludedState
    {
        public Dictionary<long, bool> visualOwnedTypeCache;

        public List<Autodesk.Revit.DB.ElementId> demolishedIds;

        public DemolishState demolishState;

        internal bool IsDemolished(Autodesk.Revit.DB.FamilyInstance fi)
        {
            return ProjectViewModel.IsFixtureDemolished(fi, this.visualOwnedTypeCache);
        }

        /// <summary>
        /// Called only when demolishedIds is non-empty, inside its own transaction.
        /// </summary>
        internal void HideDemolished()
        {
            this.demolishState.activeView.HideElements(this.demolishedIds);
        }
    }

    /// <summary>
    /// Reverses a demolish for every instance of one family type; changed is set to true once
    /// instances are found, before the transaction runs.
    /// </summary>
    private sealed class UndemolishScope
    {
        public long typeId;

        public ProjectViewModel owner;

        public LightingFixtureItem item;

        public bool changed;

        public Func<Autodesk.Revit.DB.FamilyInstance, bool> typeMatchPredicate;

        internal void Undemolish(UIApplication application)
        {
            UndemolishState state = new UndemolishState();
            state.undemolishScope = this;
            Autodesk.Revit.UI.UIDocument uIDocument = application.ActiveUIDocument;

            state.doc = uIDocument?.Document;

            state.view = uIDocument?.ActiveView;

            if (state.doc == null)
                return;
            // Instances without a type id, or of another type, are left out; an empty result logs
            // a warning and changes nothing.
            state.fixtures = ElementCollectors.GetLightingFixtureInstances(state.doc).Where(this.IsMatchingType).ToList();

            if (state.fixtures.Count == 0)
            {
                this.owner._logger.LogWarning("[Fixtures] Undemolish: no Revit instances found for typeId={TypeId} '{Family}'", this.typeId, this.item.FamilyName);
                return;
            }
            this.changed = true;
            // The transaction body is the state's mhs method, and the same trailing true argument
            // as in Demolish is passed.
            RevitTransaction.Run(state.doc, "Undemolish " + this.item.FamilyName, new System.Action(state.mhs), this.owner._logger, true);

            uIDocument?.RefreshActiveView();
        }

        internal bool IsMatchingType(Autodesk.Revit.DB.FamilyInstance fi)
        {
            Autodesk.Revit.DB.ElementId typeId = fi.GetTypeId();

            if (typeId is null)
                return false;
            return RevitIdHelper.GetRevitIdValue(typeId) == this.typeId;
        }
    }

    private sealed partial class UndemolishState
    {
        /// <summary>
        /// Fixtures matched by Undemolish, filled before the transaction; view and doc are the
        /// active view and document captured at the same time.
        /// </summary>
        public List<Autodesk.Revit.DB.FamilyInstance> fixtures;

        public Autodesk.Revit.DB.View view;

        public Autodesk.Revit.DB.Document doc;

        public UndemolishScope undemolishScope;

        public Func<Autodesk.Revit.DB.ElementId, bool> elementIdPredicate;
    }
}
