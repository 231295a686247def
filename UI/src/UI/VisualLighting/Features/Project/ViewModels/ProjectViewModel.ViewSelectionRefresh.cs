/*
 * Handles the project page's response to Revit view selection, result progress, bounds-binding
 * completion and fixture demolish or visibility toggles. A view switch increments a request
 * version and clears per-view state. It hides link instances in the source view and provisions a
 * working view. It then starts a load only if no newer switch has taken the active version.
 * Binding results feed room candidates and fixture items into the view model before the bounds
 * coordinator completes its apply, and queued bounds changes are replayed onto the bound
 * collections. Revit API work runs through RunRevitAsync, while UI updates are posted to the UI
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Warp.Storage;
using Revit.Utilities.Visual.ViewComposition;
using System.Windows.Controls;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Services;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Models;
using UI.VisualLighting.Services.Analysis;
using UI.VisualLighting.Services.Interfaces;
using IO = System.IO;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IRequiresExternalEventInit, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        #region Callbacks & Handlers

        /// <summary>
        /// Progress is forwarded only while a load token exists and is not cancelled, and only when
        /// the sender is the current result manager. Events from a replaced manager or a cancelled
        /// load are dropped. The UI update is queued with BeginInvoke because the event can be
        /// raised away from the UI thread.
        /// </summary>
        private void OnResultsProgressChanged(object?  sender, ResultProgressEventArgs args)
        {
            if (this._loadCts != null && !this._loadCts.IsCancellationRequested && this._resultManager == sender)
            {
                UIThread.GetDispatcher().BeginInvoke((Action)(() => UpdateResultsProgressUi(args)));
            }
        }

        /// <summary>
        /// A non-empty candidate list replaces the cached rooms and nulls _lastBoundsKey, so the
        /// next bounds comparison cannot match a stale key; that case always counts as dirty.
        /// </summary>
        internal void OnBindingComplete(BindingCompleteResult bc)
        {
            List<Room> cachedRooms = bc.CachedRoomCandidates;
            bool valueDirty;
            if (cachedRooms != null && cachedRooms.Count > 0)
            {
                _cachedRoomCandidates.Clear();
                _cachedRoomCandidates.AddRange(cachedRooms);
                _lastBoundsKey = null;
                valueDirty = true;
            }
            else
            {
                // Without new candidates, the state is dirty only if some dropdown axis bit is
                // set; for example, a mask of 0 means no dropdown changed and nothing is marked
                // dirty.
                valueDirty = _boundsCoordinator.ChangedDropdownAxes != 0;
            }
            List<LightingFixtureItem> fixtureItems = bc.FixtureItems;
            // A null fixture list leaves the current fixtures untouched, while an empty list still
            // goes through the update.
            if (fixtureItems != null)
            {
                UpdateLightingFixturesSafe(fixtureItems);
            }
            // The callback refreshes SetReferenceLevelsCommand's can-execute state once the
            // coordinator finishes the apply.
            _boundsCoordinator.CompleteApply(valueDirty,
                () => SetReferenceLevelsCommand.NotifyCanExecuteChanged());
        }
        /// <summary>
        /// Replays the changes the composer queued for the axes in _changedDropdownAxes onto the UI
        /// collections. The mask is zeroed immediately afterwards so the same axes are not applied
        /// a second time.
        /// </summary>
        private void ApplyPendingChangesToUi()
        {
            List<PendingBoundsChange> changes =
                this._boundsComposer.ApplyPending(this._changedDropdownAxes);
            this._changedDropdownAxes = 0;
            // With nothing to apply, only the command state is refreshed, and the referenced level
            // height display is left as it is.
            if (changes.Count == 0)
            {
                this.SetReferenceLevelsCommand.NotifyCanExecuteChanged();
                return;
            }
            foreach (PendingBoundsChange change in changes)
            {
                switch (change.Kind)
                {
                    // Each swap case expects exactly two ObservableCollection<double> items and
                    // exchanges their contents. Any other item count is skipped without error.
                    case BoundsChangeKind.SwapMinZ:
                        if (
                            change.Items.Count ==
                            2) { SwapObservableCollectionContents<double>(
(ObservableCollection<double>)change.Items[0], (ObservableCollection<double>)change.Items[1]); }
                        break;
                    case BoundsChangeKind.SwapMaxZ:
                        if (
                            change.Items.Count ==
                            2) { SwapObservableCollectionContents<double>(
(ObservableCollection<double>)change.Items[0], (ObservableCollection<double>)change.Items[1]); }
                        break;
                    // Refreshing rooms also raises CeilingLevelNames so bindings on that property
                    // re-read it after the room update.
                    case BoundsChangeKind.RefreshBoundsRooms:
                        UpdateBoundsRooms();
                        this.OnPropertyChanged(nameof(CeilingLevelNames));
                        break;
                    case BoundsChangeKind.RefreshBoundsLevels:
                        UpdateBoundsLevels();
                        break;
                }
            }
            // Runs once, after every queued change has been applied, so the displayed height
            // reflects the final state rather than an intermediate one.
            this.DisplayReferencedLevelHeight();
            this.SetReferenceLevelsCommand.NotifyCanExecuteChanged();
        }

        #endregion
        #region Tasks

        private async Task LoadAsync(
            string? mode = "POINT",
            AnalysisDisplayMode? analysisDisplayMode = null,
            bool validated = true,
            bool saveStateOnCompletion = true,
            bool refreshScene = true,
            bool uiPrimed = false,
            OverlayVisualTypeEnum? overlayType = null)
        {
            // Preset indices are read from the current selection at call time, before any await.
            int customPointPreset = GetSelectedPointPresetIndex();
            int customHeatmapPreset = GetSelectedHeatmapPresetIndex();
            var req = new LoadRequest(
                Mode: mode,
                AnalysisDisplayMode: analysisDisplayMode,
                OverlayType: overlayType,
                Validated: validated,
                SaveState: saveStateOnCompletion,
                RefreshScene: refreshScene,
                UiPrimed: uiPrimed,
                DefaultFloorsCts: this._environmentSession.DefaultFloorsCts,
                DefaultFloorsHandler: OnDefaultFloorsResult,
                CustomPointPreset: customPointPreset,
                CustomHeatmapPreset: customHeatmapPreset);
            // Awaits the parameterless LoadAsync overload.
            await LoadAsync();
            // Chain a deferred load if one arrived while we were running
            if (this._loadCoordinator.DeferredLoadPending)
            {
                // The pending flag is cleared before the chained load starts. This method checks
                // the flag only once, so it chains at most one deferred load per call.
                this._loadCoordinator.DeferredLoadPending = false;
                await LoadAsync().ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Acts only on a LightingFixtureItem. The list is re-filtered, and excluded fixtures are
        /// hidden in the active view, only when the demolish call returns true.
        /// </summary>
        private async Task SetFixtureFamilyDemolishedAsync(object? parameter)
        {
            if (parameter is LightingFixtureItem item && await SetFixtureFamilyDemolishedAsync(item))
            {
                FilterLightingFixtures();
                await HideExcludedLightingFixturesInActiveViewAsync();
            }
        }

        private async Task SetFixtureFamilyUndemolishedAsync(object? parameter)
        {
            if (parameter is LightingFixtureItem item && await SetFixtureFamilyUndemolishedAsync(item))
            {
                // The suppress flag is set around the IsVisible assignment so
                // OnFixtureItemPropertyChangedAsync does not start its own toggle. The toggle then
                // runs once, explicitly, before the list is re-filtered.
                this._suppressFixtureVisibilityToggle = true;
                item.IsVisible = true;
                this._suppressFixtureVisibilityToggle = false;
                await ToggleFixtureVisibilityAsync(item, visible: true);
                FilterLightingFixtures();
            }
        }

        /// <summary>
        /// Exceptions from either marking call are logged with the family name and not rethrown, so
        /// the caller continues.
        /// </summary>
        private async Task ToggleCategorySolidAsync(LightingFixtureItem item, bool shouldDemolish)
        {
            try
            {
                if (shouldDemolish)
                    await MarkFixtureDemolished(item);
                else
                    await MarkFixtureUndemolished(item);
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex,
                    "[Fixtures] Demolish toggle failed for '{Family}'", item.FamilyName);
            }
        }

        private async Task OnFixtureItemPropertyChangedAsync(object? sender, PropertyChangedEventArgs e)
        {
            // Only IsVisible changes on a LightingFixtureItem are handled, and only while the
            // suppress flag is off. Failures are logged instead of propagated because this runs
            // from a property-changed event.
            if (!this._suppressFixtureVisibilityToggle && e.PropertyName != "DemolishedInstanceCount" && e.PropertyName != "IsDemolished" && e.PropertyName == "IsVisible" && sender is LightingFixtureItem item)
            {
                try
                {
                    await ToggleFixtureVisibilityAsync(item, item.IsVisible);
                }
                catch (Exception ex)
                {
                    this._logger.LogError(ex,
                        "[Fixtures] Visibility toggle failed for '{Family}'", item.FamilyName);
                }
            }
        }
        public async Task RefreshForViewSelectionAsync(View view)
        {
            // The incremented version identifies this request. Later switches overwrite
            // _activeViewSelectionRequestVersion, and the check after the awaited Revit work drops
            // this request if it is no longer the newest.
            int version = Interlocked.Increment(ref _viewSelectionRequestVersion);
            // The fast path is disarmed and the current load is invalidated before any await, so
            // an in-flight load cannot apply its results after the switch begins.
            _loadCoordinator.DisarmFastPath();
            _loadCoordinator.Invalidate(); // Invalidate any in-flight load
            // Per-view elevations, fixture flags and the source view id are reset so values from
            // the previous view do not carry over.
            _viewFloorElevs   = Array.Empty<double>();
            _viewCeilingElevs = Array.Empty<double>();
            _hasLightingFixturesInView = false;
            _sourceViewId             = null;
            ClearAllTreeSelections();
            _activeViewSelectionRequestVersion = version;

            // Any view switch replaces design areas, so drop stale deferred scene state here.
            this._deferredViewSwitchRoomIds           = null;
            this._deferredViewSwitchLevelIds          = null;
            this._hasDeferredViewSwitchCeilingChoice  = false;
            this._hasDeferredViewSwitchFloorChoice    = false;

            // Any pending bounds apply is abandoned before the room cache and axis mask are
            // cleared, and the coordinator then marks the view switch as superseding earlier work.
            this._boundsCoordinator.SupersedeAndAbandonPendingApply();
            _cachedRoomCandidates.Clear();
            _hasLightingFixturesInBounds = false;
            _hasLightingFixturesInView   = false;
            _changedDropdownAxes         = 0;
            this._boundsCoordinator.SupersedeViewSwitch();
            _isSectionBoxModified        = false;
            _pendingReset                = false;
            _suppressSectionBoxUpdate    = false;
            // Zone isolation, live-synced Z values, dollhouse state and the analysis selection are
            // all reset so the new view starts with nothing selected or hidden.
            _analysisSelection.IsZoneIsolated     = false;
            _liveSyncedCeilingZ                   = null;
            _liveSyncedFloorZ                     = null;
            _isDollhouseEnabled                   = false;
            _dollhouseHiddenIds                   = Array.Empty<ElementId>();
            _analysisSelection.SelectedRoom       = null;
            _analysisSelection.SelectedLevelId    = null;
            _selectedAnalysisComboItem            = null;
            ClearAppliedDesignArea();
            // Reset the analysis display mode to "Hide Results" when switching / (re)loading
            // a view, so the analysis results don't appear automatically.
            if (_isHideCalculationResults || _isHeatMap.HasValue)
            {
                _isHideCalculationResults = false;
                _isHeatMap = null;
                OnPropertyChanged(nameof(AnalysisDisplayMode));
                OnPropertyChanged(nameof(AnalysisIsPoints));
                OnPropertyChanged(nameof(AnalysisIsHeatMap));
                OnPropertyChanged(nameof(AnalysisIsHideResult));
            }
            // Only the numeric id is captured, and the Revit delegate resolves the view again from
            // the active document.
            long sourceId = view.Id.Value;
            long vlViewId = -1;
            bool useSelectedViewDirectly = false;

            // Inside the Revit context, the link category is hidden in the source view within its
            // own transaction. If there is no document, or the view no longer exists, this step is
            // skipped.
            await RunRevitAsync(delegate(UIApplication app)
            {
                Document doc = RevitUiContext.DocumentFrom(app);
                View existingSourceView = null;
                if (doc != null)
                {
                    existingSourceView = doc.GetElement(RevitIdHelper.FromLong(sourceId)) as View;
                }
                if (existingSourceView != null)
                {
                    using (Transaction t = new Transaction(doc, "Hide Revit Links"))
                    {
                        t.Start();
                        existingSourceView.SetCategoryHidden(new ElementId(BuiltInCategory.OST_RvtLinks), true);
                        t.Commit();
                    }
                }
            });
            if (!useSelectedViewDirectly)
            {
                // The working view is provisioned from the source view id, and its id decides
                // which view the load targets.
                WorkingViewProvisioningResult workingView =
                    await this._workingViewProvisioningService.ProvisionAsync(sourceId, -1L, this._logger);
                vlViewId = workingView.WorkingViewId;
                bool value = workingView.ActivationSucceeded;
            }
            if (useSelectedViewDirectly)
            {
                await this._lifecycleService.ActivateVisualWorkingViewAsync(sourceId, this._logger);
            }
            // A newer view switch owns the active version; this one stops here.
            if (version != _activeViewSelectionRequestVersion)
            {
                return;
            }
            // A non-negative working view id means provisioning produced a view, so that view is
            // loaded and the source id is kept. Otherwise the source view itself becomes the
            // pending view.
            if (vlViewId >= 0)
            {
                this._pendingViewId = vlViewId;
                this._sourceViewId = RevitIdHelper.FromLong(sourceId);
            }
            else
            {
                this._pendingViewId = sourceId;
            }
            await LoadAsync();
        }

        /// <summary>
        /// Opens the session's working 3D view in Revit, passing dark mode whenever the theme is
        /// not Light. It returns early when the stored id is negative. A tooltip is anchored to the
        /// sender control when it is a FrameworkElement.
        /// </summary>
        private async Task RevitView3DAsync(object? senderObj)
        {
            long viewId = this._viewService.SessionWorkingViewId;
            if (viewId < 0)
            {
                return;
            }
            bool isDarkMode = _appearanceService.CurrentTheme != ThemeOption.Light;
            System.Windows.FrameworkElement? anchorButton = senderObj as System.Windows.FrameworkElement;
            ProjectViewModel? vm = null;
            IntPtr revitHandle = IntPtr.Zero;
            await this.RunRevitAsync(delegate(UIApplication app)
            {
                Document doc = RevitUiContext.DocumentFrom(app);
                var view3D = RevitUiContext.ViewFromIds(app, RevitIdHelper.FromLong(viewId)) as View3D;
                // Template views and non-3D views are skipped; in that case vm stays null and no
                // flag is set afterwards.
                if (view3D != null && !view3D.IsTemplate)
                {
                    var openResult = ViewSprawlManagementService.RevitView(doc, view3D, isDarkMode);
                    vm = this;
                    revitHandle = openResult.ViewWindowHandle;
                    ShowTooltipAnchoredTo(revitHandle, anchorButton, openResult.Visible);
                }
            });
            if (vm != null)
            {
                // The restoring flag is set on the UI dispatcher, and only after the Revit call
                // has actually opened the view.
                UIThread.GetDispatcher().BeginInvoke((Action)(() => vm._isRestoringReviewWindowOnOpen = true));
            }
        }

        /// <summary>
        /// Lists are replaced with new empty ones rather than nulled, so later code such as
        /// PersistAppliedDesignAreaAsync can enumerate them safely.
        /// </summary>
        public void ClearAppliedDesignArea()
        {
            AppliedAreaType = null;
            AppliedLevelId = null;
            _appliedLevelIds = new List<ElementId>();
            _appliedRoomIds = new List<ElementId>();
            _appliedDesignAreaMode = null;
        }

        /// <summary>
        /// Does nothing for a negative view id or when no design area is applied. Ids are turned
        /// into long values before the Revit hop, and a missing mode becomes an empty string.
        /// </summary>
        private async Task PersistAppliedDesignAreaAsync(long viewId)
        {
            if (viewId < 0 || !HasAppliedDesignArea) return;
            List<long> roomIds = _appliedRoomIds.Select((ElementId id) => RevitIdHelper.GetRevitIdValue(id)).ToList();
            List<long> levelIds = _appliedLevelIds.Select((ElementId id) => RevitIdHelper.GetRevitIdValue(id)).ToList();
            string mode = _appliedDesignAreaMode?.ToString() ?? string.Empty;
            await RunRevitAsync(delegate(UIApplication app)
            {
                Document document = RevitUiContext.DocumentFrom(app);
                View3D view = RevitUiContext.ViewFromIds(app, RevitIdHelper.FromLong(viewId)) as View3D;
                if (view != null && !view.IsTemplate)
                {
                    // Stores the room and level ids, the mode and the user's floor and ceiling
                    // choices on the view through a conditional transaction; missing or template
                    // views are skipped.
                    RevitTransaction.RunConditional(document, "Save Design Area Selection", () => DocumentStorage.StoreWorkingViewSceneStateOnView(view, -1L, roomIds, levelIds, mode, null, null, _userFloorChoiceIsAuto, _userFloorChoiceValue, _userCeilingChoiceIsAuto, _userCeilingChoiceValue), _logger, false);
                }
            });
        }

        /// <summary>
        /// Captures the original section box only once per view. If a box is already stored, the
        /// view is left alone, so the first captured state is kept. It does nothing when the id is
        /// negative or the service has no original bounds.
        /// </summary>
        private async Task PersistAndUpdateOriginalSectionBoxInViewAsync(long viewId)
        {
            OriginalSectionBoxState? original = _viewService.OriginalSectionBox;
            if (viewId < 0 || original?.Bounds == null) return;
            // The bounds are cloned before the Revit hop, and the clone is what gets stored, along
            // with the original WasActive flag.
            BoundingBoxXYZ clonedBounds = ViewBoundsComposer.CloneBoundingBox(original.Bounds);
            await RunRevitAsync(delegate(UIApplication app)
            {
                Document document = RevitUiContext.DocumentFrom(app);
                View3D view = RevitUiContext.ViewFromIds(app, RevitIdHelper.FromLong(viewId)) as View3D;
                if (view != null && !view.IsTemplate && !DocumentStorage.RetrieveOriginalSectionBoxFromView(view).HasValue)
                {
                    RevitTransaction.RunConditional(document, "Capture Original Section Box", () => DocumentStorage.StoreOriginalSectionBoxOnView(view, clonedBounds, original.WasActive), _logger, false);
                }
            });
        }
        #endregion
    }
}
