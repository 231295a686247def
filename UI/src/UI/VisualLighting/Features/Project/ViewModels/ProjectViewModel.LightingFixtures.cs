/*
 * Keeps the project page's levels/rooms selection baseline and can revert to it, holds back tree
 * changes until the working view is confirmed, and resets bounds. It also handles the tree
 * context-menu isolate, the lighting-fixture list state and the scene filter menus. Section-box
 * classification runs through RevitTaskRunner inside a temporary transaction that is always rolled
 * back. It counts fixtures per type and per visual luminaire definition, then passes the result to
 * _bounds. PublishLightingFixtureViewBounds stores those counts in _outOfViewBoundsData and
 * _visualOutOfViewBoundsData, then refilters. FilterLightingFixtures, FixtureEmptyStateText and
 * HideOutsideViewBounds all read those fields, and RebuildLightingFixtureGroups holds group
 * updates in _pendingLightingFixtureGroups while IsLoadingFixtures is true.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Analysis;
using Autodesk.Revit.UI.Events;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Revit.Utilities.Warp.Storage;
using Turbolift.WarpClasses;
using ProjectLightingFixtureFilter = UI.VisualLighting.Features.Project.Application.LightingFixtureFilter;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Features.Project.Views;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;
using WarpClasses = Turbolift.WarpClasses;
using System.Text.Json;
using Microsoft.Win32;
using UI.VisualLighting;
using UI.VisualLighting.Services;
using VisualRevitAddin.Core;
using VisualRevitAddin.Core.Warp;
using Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>
    /// View model of the project page: level and room selection, bounds and lighting fixtures.
    /// </summary>
    public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
    {
        // Snapshot the current tree state of the LevelsRooms section.
        private (HashSet<long> RoomIds, HashSet<long> LevelIds) SnapshotCurrentLevelsRoomsSelection()
        {
            // Collects the raw id value of every selected room on every level, so the snapshot
            // compares as plain numbers.
            var roomIds = _allLevels
                .SelectMany(l => l.Rooms)
                .Where(r => r.IsSelected)
                .Select(r => r.RoomId.GetRevitIdValue())
                .ToHashSet();

            // A level is recorded only when it has no rooms and is directly selected; a level that
            // has rooms is represented solely by its rooms' ids.
            var levelIds = _allLevels
                .Where(l => l.Rooms.Count == 0 && l.IsDirectlySelected)
                .Select(l => l.LevelId.GetRevitIdValue())
                .ToHashSet();

            // Both sets are new instances, so the caller may keep them without later tree edits
            // changing them.
            return (roomIds, levelIds);
        }

        // Capture the currently–displayed tree state as the guarded baseline.
        private void CaptureCommittedLevelsRoomsSelection()
        {
            // Overwrites the baseline with what the tree shows now;
            // RevertLevelsRoomsToCommittedSelection later restores exactly these two sets.
            var (roomIds, levelIds) = SnapshotCurrentLevelsRoomsSelection();
            _committedLevelsRoomsRoomIds = roomIds;
            _committedLevelsRoomsLevelIds = levelIds;
        }

        /// <summary>
        /// Returns true when the caller must not apply a levels/rooms change because the active
        /// view is not the working view; returns false, with nothing queued, when the gate is not
        /// active.
        /// </summary>
        private bool DeferLevelsRoomsSelectionUntilWorkingViewConfirmed()
        {
            if (!_workingViewGate.IsActiveViewNotWorkingView)
                return false;

            // While the queued flag is set, further calls still return true but queue no second
            // prompt.
            if (!_workingViewSwitchPromptQueued)
            {
                _workingViewSwitchPromptQueued = true;
                // The prompt is posted at Background priority so it runs after the current UI
                // work; any exception from it is routed to the logger by FireAndForget.
                UIThread.GetDispatcher().InvokeAsync(() =>
                        RunWorkingViewSwitchPromptAsync()
                                .FireAndForget(_logger, nameof(RunWorkingViewSwitchPromptAsync)),
                    DispatcherPriority.Background);
            }
            return true;
        }

        private async Task RunWorkingViewSwitchPromptAsync()
        {
            // Awaits the injected prompt delegate; this method exists so FireAndForget has a named
            // task to log against.
            await _ensureWorkingViewSwitchPrompt();
        }

        // Revert the currently–displayed tree state to the guarded baseline.
        private void RevertLevelsRoomsToCommittedSelection()
        {
            // The suppression scope toggles the field through the getter/setter pair, so clearing
            // and reapplying the tree does not push a bounds update for every node change.
            using (SuppressScope.Begin(
                       () => _suppressBoundsUpdateDuringTreeRebuild,
                       v => _suppressBoundsUpdateDuringTreeRebuild = v))
            {
                ClearAllTreeSelections();
                // The baseline sets from CaptureCommittedLevelsRoomsSelection are applied after
                // everything is cleared, so nothing selected since the capture survives.
                ApplyLevelsRoomsSelection(_committedLevelsRoomsRoomIds, _committedLevelsRoomsLevelIds);
            }

            // Runs after the scope ends, so elevation options and the dependent flags are
            // refreshed once, from the final tree state.
            RebuildElevOptions();
            OnPropertyChanged(nameof(HasAnySelection));
            OnPropertyChanged(nameof(ShowFooterFloorCeiling));
            OnPropertyChanged(nameof(ShowResetButton));
            OnPropertyChanged(nameof(HasActiveFilter));
        }

        /// <summary>
        /// Clears the selection-derived state of this page ahead of its activation on a
        /// newly–activated source view.
        /// </summary>
        public void ResetSelectionsForSourceViewSwitch()
        {
            // Drops the user's floor and ceiling choices and the live-synced heights, so the next
            // source view does not inherit Z values from the previous one.
            _userCeilingChoiceIsAuto = false;
            _userCeilingChoiceValue = null;
            _userFloorChoiceIsAuto = false;
            _userFloorChoiceValue = null;
            _liveSyncedCeilingZ = null;
            _liveSyncedFloorZ = null;
            _lastAppliedRoomBoundsForExport = null;
            ClearAppliedDesignArea();
            // Removes the saved LevelsRooms filter state so it cannot be reapplied on the new
            // view.
            _sectionState.RemovePageFilterState(ProjectSection.LevelsRooms);
            ClearAnalysisSelectionForLevelsRoomsSelection();

            // Clears the tree through the variant that preserves bounds, unlike the
            // clear-and-apply used by the revert.
            ClearLevelsRoomsTreeSelectionsPreservingBounds();

            // Dollhouse state is reset without raising notifications for the hidden-id array; only
            // IsDollhouseEnabled is announced.
            _dollhouseHiddenIds = Array.Empty<ElementId>();
            _isDollhouseEnabled = false;
            OnPropertyChanged(nameof(IsDollhouseEnabled));
        }

        #region Reset Bounds

        /// <summary>
        /// The dialog opens with the scope and scene saved last time; if it is cancelled, nothing
        /// is changed or saved.
        /// </summary>
        [RelayCommand]
        private async Task ResetBoundsAsync()
        {
            var s = _displayPreferences;
            var dialog = new ResetBoundsDialog(_appShell.RootWindow, s.ResetBoundsScope, s.ResetBoundsScene);
            if (dialog.ShowDialog() != true) return;

            // The choices are stored in preferences before the reset runs, so they persist even if
            // the reset later throws.
            s.ResetBoundsScope = dialog.SelectedScope;
            s.ResetBoundsScene = dialog.SelectedScene;

            // The flag is held for the whole section switch and reset, and the finally block
            // clears it even on failure.
            _suppressScopeChangedScenePreference = true;
            try
            {
                // Exact string checks: scope "All scenes" gives resetAllScenes = true and
                // resetAdditional = true whatever the scene; any other scope resets Additional
                // only when the scene is "Additional".
                bool resetAllScenes = dialog.SelectedScope == "All scenes";
                bool resetAdditional = resetAllScenes || dialog.SelectedScene == "Additional";

                // Tree selections are cleared before the section switch, so LevelsRooms opens with
                // no selection.
                ClearLevelsRoomsTreeSelectionsPreservingBounds();

                SetActiveSection(ProjectSection.LevelsRooms);

                // Drops the additional rectangle, its Z range, its label and the file-bounds
                // project name, so nothing from the old additional bounds carries into the reset.
                _currentAdditionalRectangle = null;
                _currentAdditionalMinZ = null;
                _currentAdditionalMaxZ = null;
                _currentAdditionalLabel = null;
                _fileBoundsProjectName = null;

                _resetReferenceLevel.SetActive(false);
                NotifyGuidedObstacleSummaryChanged();

                // Copied to a local so the callback uses the coordinator present when the reset
                // started.
                var levelCoordinator = _levelCoordinator;
                // The callback re-anchors the ceiling walls with an empty point list, 0 and
                // forceReAnchor, and does nothing when no coordinator exists.
                await _bounds.ResetBaseBoundsAsync(resetAllScenes, resetAdditional, async () =>
                {
                    if (levelCoordinator != null)
                        await levelCoordinator.SetCeilingWallsFromSelectionAsync(
                            new List<System.Windows.Media.Media3D.Point3D>(), 0, forceReAnchor: true);
                });

                // Reference-level state and the filter button are updated only after the base
                // bounds reset has finished.
                ClearSelectedReferenceLevelState();

                SyncFilterButtonVisibility();

                _logger.LogInformation(
                    "NL-GA Bounds reset to {Scope}: Additional={Additional}",
                    dialog.SelectedScope, resetAdditional);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so the command completes and the finally
                // block still clears the flag.
                _logger.LogError(ex, "Failed to reset bounds");
            }
            finally
            {
                _suppressScopeChangedScenePreference = false;
            }
        }

        #endregion

        /// <summary>
        /// Stores the right-clicked tree item; IsolateTreeItem reads it later, and it stays set
        /// after use.
        /// </summary>
        public void SetContextMenuTarget(object item)
        {
            _contextMenuItem = item;
        }

        [RelayCommand]
        private void IsolateTreeItem()
        {
            // Does nothing when no context-menu target has been stored.
            if (_contextMenuItem == null) return;

            // Isolating clears every selection first, so only the target ends up selected.
            ClearAllTreeSelections();

            if (_contextMenuItem is ComposerLevelNode level)
            {
                // A level is selected through CheckState; other kinds of target leave the tree
                // cleared.
                level.CheckState = true;
            }
            else if (_contextMenuItem is ComposerRoomNode room)
            {
                // A room is selected directly, then its parent level, found by reference, raises
                // its check-state change so the level's tri-state reflects the room; if no level
                // contains the room, nothing is raised.
                room.IsSelected = true;
                var parent = _allLevels.FirstOrDefault(l => l.Rooms.Contains(room));
                parent?.RaiseCheckStateChanged();
            }
        }

        /// <summary>
        /// Backing field for IsLoadingFixtures; ShowFixtureEmptyState reads it directly.
        /// </summary>
        private bool _isLoadingFixtures;

        /// <summary>
        /// Whether fixtures are being loaded; the empty-state and page-loading
        /// notifications are raised on the same change.
        /// </summary>
        public bool IsLoadingFixtures
        {
            get => _isLoadingFixtures;
            private set
            {
                // SetProperty returns true only when the value changes, so the dependent
                // notifications fire only on a real transition.
                if (SetProperty(ref _isLoadingFixtures, value))
                {
                    OnPropertyChanged(nameof(ShowFixtureEmptyState));
                    OnPropertyChanged(nameof(IsProjectPageLoading));
                }
            }
        }

        /// <summary>
        /// The visible, filtered fixture items; assigning a new list also refreshes the empty-state
        /// text and flags.
        /// </summary>
        public IReadOnlyList<LightingFixtureItem> LightingFixtureItems
        {
            get => _lightingFixtureItems;
            private set
            {
                if (SetProperty(ref _lightingFixtureItems, value))
                {
                    OnPropertyChanged(nameof(HasLightingFixtureItems));
                    OnPropertyChanged(nameof(FixtureEmptyStateText));
                    OnPropertyChanged(nameof(ShowFixtureEmptyState));
                }
            }
        }

        /// <summary>
        /// The grouped fixture rows shown in the list; an empty list, once loading has finished,
        /// makes ShowFixtureEmptyState true.
        /// </summary>
        public IReadOnlyList<LightingFixtureGroup> LightingFixtureGroups
        {
            get => _lightingFixtureGroups;
            private set
            {
                if (SetProperty(ref _lightingFixtureGroups, value))
                {
                    OnPropertyChanged(nameof(HasLightingFixtureGroups));
                    OnPropertyChanged(nameof(ShowFixtureEmptyState));
                }
            }
        }

        /// <summary>
        /// Groups are always built from the rows, but while fixtures load they are only parked in
        /// _pendingLightingFixtureGroups and not published to the bound property.
        /// </summary>
        private void RebuildLightingFixtureGroups(IReadOnlyList<ProjectLightingFixtureFilter.Result> rows)
        {
            var groups = ProjectLightingFixtureFilter.BuildGroups(rows);

            // Do not publish group updates while fixtures are still loading.
            if (IsLoadingFixtures)
            {
                _pendingLightingFixtureGroups = groups;
                return;
            }

            LightingFixtureGroups = groups;
        }

        /// <summary>
        /// Both flags read the backing lists, so they depend on those lists never being null; the
        /// reset below assigns empty arrays.
        /// </summary>
        public bool HasLightingFixtureItems => _lightingFixtureItems.Count > 0;
        public bool HasLightingFixtureGroups => _lightingFixtureGroups.Count > 0;

        /// <summary>
        /// The empty state shows only after loading ends; for example, loading with zero groups
        /// gives false, and loaded with zero groups gives true.
        /// </summary>
        public bool ShowFixtureEmptyState => !_isLoadingFixtures && !HasLightingFixtureGroups;

        // True only when the shared scene pool contains ≥1 non-Revit scene.
        public bool HasVisualLightScenes => _sceneItems.Any(s => !s.IsRevitScene);

        /// <summary>
        /// Clears every piece of fixture load state so a later load starts from nothing.
        /// </summary>
        private void ResetLightingFixtureLoadState()
        {
            _fixtureLoadCoordinator.Reset();
            _fixtureChangeTracker.Clear();
            _suppressFixtureLoadWarnings = false;
            // Handlers are removed from every old item before the array is replaced, so dropped
            // items no longer call back into this view model.
            foreach (var i in _allLightingFixtureItems)
            {
                i.PropertyChanged -= OnFixtureItemVisibilityChanged;
                i.DemolishToggleRequested -= OnFixtureDemolishToggleRequested;
            }
            _allLightingFixtureItems = Array.Empty<LightingFixtureItem>();
            _fixtureFilterCounts = ProjectLightingFixtureFilter.FilterCounts.Empty;
            LightingFixtureItems = Array.Empty<LightingFixtureItem>();
            LightingFixtureGroups = Array.Empty<LightingFixtureGroup>();
            _pendingLightingFixtureGroups = null;
            _outOfViewBoundsData = null;
            // Set last, so the empty-state notification it raises sees the already-emptied lists.
            IsLoadingFixtures = false;
            HasActiveFixtureFilters = false;
        }

        /// <summary>
        /// Gated by the change flag first, then true only for an item that is hidden, not
        /// demolished and, when a scene filter is active, in a selected scene.
        /// </summary>
        private bool HasFixtureVisibilityChanges
        {
            get
            {
                if (!_hasFixtureVisibilityChanges)
                {
                    return false;
                }

                // Example: a hidden item in scene "A" while only "B" is selected is ignored, and a
                // hidden demolished item is always ignored.
                var selectedScenes = GetSelectedFixtureSceneNames(false);
                var hasSceneFilter = HasFixtureSceneFilter(false);
                return _allLightingFixtureItems.Any(item =>
                    !item.IsDemolished &&
                    !item.IsVisible &&
                    (!hasSceneFilter || item.SceneNames.Any(selectedScenes.Contains)));
            }
        }

        /// <summary>
        /// The checks run in priority order: the view-bounds message, then the photometry message,
        /// then the general message.
        /// </summary>
        public string FixtureEmptyStateText
        {
            get
            {
                // Example: with the bounds filter on, classification data present, TotalMatching 5
                // and InBoundsMatching 0, the bounds message is returned even if photometry would
                // also exclude everything.
                if (_hideOutsideViewBounds && _outOfViewBoundsData != null
                    && _fixtureFilterCounts.TotalMatching > 0 && _fixtureFilterCounts.InBoundsMatching == 0)
                {
                    return "No lighting fixtures found within the current view bounds.\nAdjust the section box or disable 'Hide lights outside view bounds' in the filter settings.";
                }

                if (HideGenericPhotometry && _fixtureFilterCounts.TotalMatching > 0 && _fixtureFilterCounts.PhotometricMatching == 0)
                {
                    return _sceneItems.Count > 0
                        ? "No lighting fixtures with photometric data found in the selected scenes.\nDisable 'Hide lights without IES' in the filter settings to show all fixtures."
                        : "No lighting fixtures with photometric data found in this project.\nDisable 'Hide lights without IES' in the filter settings to show all fixtures.";
                }

                // The general message changes only on whether any scenes exist at all, not on how
                // many are selected.
                return _sceneItems.Count > 0
                    ? "No lighting fixtures found in the selected scenes.\nSelect one or more scenes from the Scenes menu."
                    : "No lighting fixtures found in this project.";
            }
        }

        /// <summary>
        /// Returns early on no change; if no classification has been computed yet, it is computed
        /// asynchronously, and its publish step refilters; otherwise the cached data is refiltered
        /// at once.
        /// </summary>
        public bool HideOutsideViewBounds
        {
            get => _hideOutsideViewBounds;
            set
            {
                if (_hideOutsideViewBounds == value) return;
                _hideOutsideViewBounds = value;
                OnPropertyChanged(nameof(HideOutsideViewBounds));
                OnPropertyChanged(nameof(HasActiveFixtureFilters));
                OnPropertyChanged(nameof(HasActiveFilter));
                OnPropertyChanged(nameof(FixtureEmptyStateText));
                if (_outOfViewBoundsData == null && _visualOutOfViewBoundsData == null)
                {
                    RecomputeOutOfViewBoundsAsync().FireAndForget(_logger, nameof(RecomputeOutOfViewBoundsAsync));
                }
                else
                {
                    FilterLightingFixtures();
                }
            }
        }

        /// <summary>
        /// The stopwatch covers the whole classification, including the wait for the Revit task,
        /// and loadVersion is used only for the log.
        /// </summary>
        private async Task RecomputeOutOfViewBoundsAsync(int? loadVersion = null)
        {
            var totalStopwatch = Stopwatch.StartNew();
            var (outOfViewBoundsData, visualOutOfViewBoundsData, _, definitionCount) =
                await ComputeLightingFixtureViewBoundsAsync();
            PublishLightingFixtureViewBounds(outOfViewBoundsData, visualOutOfViewBoundsData);
            _logger.LogInformation(
                "[Fixtures.Performance] Bounds classification completed in {ElapsedMs} ms: loadVersion={LoadVersion}, typeGroups={TypeGroupCount}, visualDefinitions={VisualDefinitionCount}, externalEvents={ExternalEventCount}",
                totalStopwatch.ElapsedMilliseconds, loadVersion,
                outOfViewBoundsData.Count, visualOutOfViewBoundsData.Count, definitionCount);
        }

        /// <summary>
        /// Stores both count dictionaries in the fields the filters and empty-state text read, then
        /// refreshes the text, the guided calc-zone state, the filter and the guided summary in
        /// that order.
        /// </summary>
        private void PublishLightingFixtureViewBounds(
            Dictionary<long, LightingFixtureViewBoundsCount> inBoundsData,
            Dictionary<Guid, LightingFixtureViewBoundsCount> visualInBoundsData)
        {
            _outOfViewBoundsData = inBoundsData;
            _visualOutOfViewBoundsData = visualInBoundsData;
            OnPropertyChanged(nameof(FixtureEmptyStateText));
            RecomputeGuidedCalcZoneBoundsState();
            FilterLightingFixtures();
            NotifyGuidedBoundsSensitiveSummaryChanged();
        }

        /// <summary>
        /// Builds the luminaire identity/bounds context used by the import preview.
        /// </summary>
        public async Task<ImportPreviewLuminaireStatusContext> BuildImportPreviewLuminaireStatusContextAsync(
            WarpDesignerDocument designerDoc,
            WarpRevitDocument originalExportDoc)
        {
            // Replacement identities come from the designer document alone; the classification
            // then receives both documents, so identity mappings are resolved for the preview.
            var replacements = ProjectLightingFixtureFilter.BuildReplacedRevitLuminaireIdentity(designerDoc);
            var (outOfViewBoundsData, visualOutOfViewBoundsData, identityMappings, _) =
                await ComputeLightingFixtureViewBoundsAsync(originalExportDoc, designerDoc);
            return new ImportPreviewLuminaireStatusContext(
                replacements,
                outOfViewBoundsData,
                visualOutOfViewBoundsData,
                identityMappings);
        }

        /// <summary>
        /// Classifies every live fixture against the current section box, per type and
        /// per visual luminaire definition.
        /// </summary>
        private async Task<(
            Dictionary<long, LightingFixtureViewBoundsCount> typeResults,
            Dictionary<Guid, LightingFixtureViewBoundsCount> definitionResults,
            Dictionary<Guid, Guid> identityMappings,
            int definitionCount)> ComputeLightingFixtureViewBoundsAsync(
                WarpRevitDocument originalExportDoc = null,
                WarpDesignerDocument returnedDesignerDoc = null)
        {
            // Missing providers throw InvalidOperationException before anything is posted, so no
            // Revit work starts without a document.
            var providers = _app.BuildInfoProviders();
            var uiApp = providers.UiApplication ?? throw new InvalidOperationException("UIApplication is unavailable.");
            var uiDoc = providers.UiDocument ?? throw new InvalidOperationException("UIDocument is unavailable.");
            var doc = providers.Document ?? throw new InvalidOperationException("Document is unavailable.");
            var activeView = doc.ActiveView;
            // The context is built from the active view read here, before posting, and is passed
            // to the runner with the work.
            var context = RevitDocumentContext.FromActiveUiDocument(uiDoc, activeView);

            // The section box and stamp context are read inside the posted work, so classification
            // uses the box as it is when the work runs.
            return await RevitTaskRunner.Post(async _ =>
            {
                // The section box is sampled at classification time.
                var (sectionBox, stampCtx) = _bounds.BoundsSnapshot();
                System.ValueTuple<Dictionary<long, LightingFixtureViewBoundsCount>, Dictionary<Guid, LightingFixtureViewBoundsCount>, Dictionary<Guid, Guid>, int> result;
                // The suppression lease and the temporary transaction are both disposed at the end
                // of this block; the lease may be null, hence the conditional call.
                using (var processingSuppressionLease = RevitProcessingSuppression.Begin(
                    uiApp,
                    RevitProcessingSuppressionScope.ImportBoundsRefresh))
                using (var transaction = new TemporaryTransactionScope(doc, "TalneMex_Bounds_Classify"))
                {
                    processingSuppressionLease?.SuppressElementIds(
                        TemporaryViewPreviewCoordinator.PreviewElementIds);
                    // Fixtures are collected inside the transaction, so any temporary changes made
                    // during classification are discarded by the rollback.
                    var fixtures = BuildLightingFixtures(doc);
                    // The inner function is invoked immediately, so result is assigned inside the
                    // using block before the rollback.
                    result = new Func<System.ValueTuple<Dictionary<long, LightingFixtureViewBoundsCount>, Dictionary<Guid, LightingFixtureViewBoundsCount>, Dictionary<Guid, Guid>, int>>(() =>
                    {
                        var currentRevit = ProjectLightingFixtureFilter.BuildRevitIdentitySnapshot(
                            fixtures,
                            (long id) => doc.GetElement(new ElementId(id)) as ElementType);
                        // Identity matching runs only when both documents are supplied, as for the
                        // import preview; otherwise the mappings are an empty dictionary.
                        var matches = originalExportDoc != null && returnedDesignerDoc != null
                            ? ProjectLightingFixtureFilter.ResolveVariantIdentityMatches(
                                currentRevit,
                                ProjectLightingFixtureFilter.BuildOriginalLuminaireIdentitySnapshot(originalExportDoc),
                                ProjectLightingFixtureFilter.BuildDesignerLuminaireIdentity(returnedDesignerDoc))
                            : null;
                        var identityMappings = matches != null
                            ? ProjectLightingFixtureFilter.ResolveSceneBoundSwaps(currentRevit, matches)
                            : new Dictionary<Guid, Guid>();

                        var (typeResults, definitionResults) = ComputeLightingFixtureViewBounds(
                            fixtures,
                            sectionBox);

                        // Cached wall statuses are refreshed against the same stamp context, and a
                        // log line is written only when something was added, updated or removed.
                        var cachedStatusResult = _wallCached.RefreshLiveStatuses(doc, stampCtx);
                        if (cachedStatusResult.Added > 0 || cachedStatusResult.Updated > 0 || cachedStatusResult.Removed > 0)
                        {
                            _logger.LogInformation(
                                "[Fixtures.BoundsCheck] cached wall statuses refreshed: added={Added}, updated={Updated}, removed={Removed}, total={Total}",
                                cachedStatusResult.Added,
                                cachedStatusResult.Updated,
                                cachedStatusResult.Removed,
                                cachedStatusResult.Total);
                        }

                        int definitionCount;
                        var externalEvent = _app.GetProjectBoundsExternalEvent();
                        // The lookup is replaced by a copy under the lock, so readers holding the
                        // same lock always see one complete dictionary; the external event is
                        // raised only after the lock is released.
                        lock (_projectBoundsLookupGate)
                        {
                            _projectBoundsLookup = new Dictionary<Guid, LightingFixtureViewBoundsCount>(definitionResults);
                            definitionCount = _projectBoundsLookup.Count;
                        }
                        externalEvent.Raise();

                        return (typeResults, definitionResults, identityMappings, definitionCount);
                    })();

                    // Rolling back discards every change made in the temporary transaction.
                    transaction.RollBack();
                }
                // Publish the grid from the captured tuple.
                _bounds.UpdateViewBoundsFilter(result.Item1, result.Item2, stampCtx);
                // The tuple is also handed to _bounds before it is returned, so the view-bounds
                // filter and the caller get the same counts.
                return result;
            }, context: context).ConfigureAwait(false);
        }

        /// <summary>
        /// Counts, per fixture type and per visual luminaire definition, how many fixtures
        /// lie inside the section box and how many were classified in total.
        /// </summary>
        private static (Dictionary<long, LightingFixtureViewBoundsCount> TypeResults, Dictionary<Guid, LightingFixtureViewBoundsCount> DefinitionResults) ComputeLightingFixtureViewBounds(
            IEnumerable<FamilyInstance> fixtures,
            BoundingBoxXYZ sectionBox)
        {
            // Per-type tallies, keyed by the type id value.
            var inBoundsDict = new Dictionary<long, (int Inside, int Total)>();
            // Per-definition tallies are kept only for visual luminaire definitions, keyed by the
            // definition Guid.
            var definitionDict = new Dictionary<Guid, (int Inside, int Total)>();
            // Caches the definition per type id, so the stored symbol is read once per type and
            // not once per fixture; a null result is cached too.
            var definitionCache = new Dictionary<long, WarpLuminaireDefinition>();

            foreach (var fixture in fixtures)
            {
                var typeId = fixture.GetTypeId();
                // Fixtures without a valid type id are skipped and appear in no count.
                if (typeId == null || typeId == ElementId.InvalidElementId) continue;

                // Fixtures the classifier cannot decide are skipped entirely, so Total counts only
                // fixtures that were classified.
                if (!LuminaireBoundsClassifier.TryIsInside(fixture, sectionBox, out var isInside))
                    continue;

                var typeIdValue = typeId.GetRevitIdValue();
                // A missing key yields (0, 0); the tuple is a value type, so it must be written
                // back after incrementing. Example: two fixtures of type 100, one inside the box,
                // give (Inside 1, Total 2).
                inBoundsDict.TryGetValue(typeIdValue, out var typeCount);
                typeCount.Total++;
                if (isInside)
                    typeCount.Inside++;
                inBoundsDict[typeIdValue] = typeCount;

                WarpLuminaireDefinition definition = null;
                if (!definitionCache.TryGetValue(typeIdValue, out definition))
                {
                    definition = fixture.Symbol == null
                        ? null
                        : LuminaireStorage.RetrieveWarpLuminaireSymbol(fixture.Symbol)?.Item1;
                    definitionCache[typeIdValue] = definition;
                }

                var definitionGuid = definition?.Guid;
                // Definitions with a null or empty Guid, or that are not visual luminaires, add
                // only to the per-type tally.
                if (definitionGuid != null && definitionGuid != Guid.Empty
                    && LuminaireDefinitionRules.IsVisualLuminaire(definition))
                {
                    definitionDict.TryGetValue(definitionGuid.Value, out var definitionCount);
                    definitionCount.Total++;
                    if (isInside)
                        definitionCount.Inside++;
                    definitionDict[definitionGuid.Value] = definitionCount;
                }
            }

            // The working tuples are converted to LightingFixtureViewBoundsCount values for the
            // callers.
            return (
                inBoundsDict.ToDictionary(p => p.Key, p => new LightingFixtureViewBoundsCount(p.Value.Inside, p.Value.Total)),
                definitionDict.ToDictionary(p => p.Key, p => new LightingFixtureViewBoundsCount(p.Value.Inside, p.Value.Total)));
        }

        #region Filter Button

        /// <summary>
        /// Starts with the all-scenes label; the setter also refreshes the shared filter label, the
        /// icon and the active-filter flag.
        /// </summary>
        private string _fixtureFilterLabel = GeneratedLabels.ButtonAllScenes;

        /// <summary>Display text for the LightingFixtureCheck filter-menu button. Set imperatively.</summary>
        public string FixtureFilterLabel
        {
            get => _fixtureFilterLabel;
            private set
            {
                if (SetProperty(ref _fixtureFilterLabel, value))
                {
                    OnPropertyChanged(nameof(FilterLabel));
                    OnPropertyChanged(nameof(FilterIconSymbol));
                    OnPropertyChanged(nameof(HasActiveFilter));
                }
            }
        }

        public IEnumerable<string> FixtureAvailableScenes =>
            _sceneItems.Select(s => s.Name);

        /// <summary>
        /// "All Scenes" is always the first entry; a separator and the scene items follow only when
        /// scenes exist.
        /// </summary>
        public IEnumerable<object> FixtureFilterMenuItems
        {
            get
            {
                yield return new ProjectMenuEntry
                {
                    Header = "All Scenes",
                    IconSymbol = SymbolRegular.Layer24,
                    Command = SelectAllFixtureFilterCommand
                };

                if (_sceneItems.Count > 0)
                {
                    yield return new ProjectMenuEntry { IsSeparator = true };
                    foreach (var item in _sceneItems)
                        yield return item;
                }
            }
        }

        public IEnumerable<object> AnalysisFilterMenuItems
        {
            get
            {
                yield return new ProjectMenuEntry
                {
                    Header = "All Scenes",
                    IconSymbol = SymbolRegular.Layer24,
                    Command = SelectAllFixtureFilterCommand
                };

                // Revit scenes appear in the analysis menu only when the UseRevitScene preference
                // is on; the "All Scenes" entry uses the same command as the fixture menu.
                var visualScenes = _appearanceService.Preferences.UseRevitScene
                    ? _sceneItems.ToList()
                    : _sceneItems.Where(s => !s.IsRevitScene).ToList();

                if (visualScenes.Count > 0)
                {
                    yield return new ProjectMenuEntry { IsSeparator = true };
                    foreach (var item in visualScenes)
                        yield return item;
                }
            }
        }

        /// <summary>Selects all scenes.</summary>
        [RelayCommand]
        private void SelectAllFixtureFilter()
        {
            // Scenes are switched before the label and the filter are refreshed, so both read the
            // new selection.
            SwitchGlobalSceneToAll();
            UpdateFixtureFilterLabel();
            FilterLightingFixtures();
            TriggerAnalysisRebuildIfDirty();
        }

        /// <summary>
        /// Resets lighting-fixture visibility: clears per-item hidden flags so hidden
        /// fixtures reappear, without changing the scene or filter checkboxes.
        /// </summary>
        [RelayCommand]
        private async Task ResetLightingFixtureVisibility()
        {
            // Without an active section box the user is told why and nothing is unhidden.
            if (!_sectionBoxController.IsSectionBoxActive)
            {
                DialogService.ShowMessage(
                    "Hide lights outside view bounds applies to the section box — create " +
                    "one from the viewport's Section Box first, then use this to reset " +
                    "fixture visibility.",
                    "No Section Box");
                return;
            }

            // Returns without touching grid colours or the filter when no fixture is hidden.
            var anyHidden = _allLightingFixtureItems.Any(item => !item.IsVisible);

            if (!anyHidden)
            {
                return;
            }

            // Only hidden items are unhidden; scene and filter checkboxes stay as they are.
            foreach (var item in _allLightingFixtureItems.Where(item => !item.IsVisible))
            {
                item.Unhide();
            }

            // Grid colours are re-enabled before refiltering, so the refreshed list and the grid
            // match.
            await _projectExportDomain.ReenableAllGridColoursAsync();

            FilterLightingFixtures();
            UpdateFixtureFilterLabel();
            TriggerAnalysisRebuildIfDirty();
        }

        /// <summary>Selects only the named scene.</summary>
        [RelayCommand]
        private void SelectOnlyFixtureSceneFilter(string sceneName)
        {
            var changed = false;
            foreach (var s in _sceneItems)
            {
                // Case-insensitive match: with A and B selected, choosing "b" deselects A, keeps B
                // and sets changed.
                var match = string.Equals(s.Name, sceneName, StringComparison.OrdinalIgnoreCase);
                if (s.IsSelected != match)
                {
                    // Menu-only selection changes are immediate UI updates; keep PageFilterState guaranteed-only.
                    s.SetSelectedSilently(match);
                    changed = true;
                }
            }

            if (changed)
            {
                UpdateSceneDisplayText();
            }

            // The label, the fixture refresh and the analysis rebuild run even when no selection
            // changed.
            UpdateFixtureFilterLabel();
            RefreshLightingFixturesForSceneSelection();
            TriggerAnalysisRebuildIfDirty();

            // The export-side scene and filter update runs only after a real change, as
            // fire-and-forget.
            if (changed)
            {
                ApplySceneSelectionAndLightingFixtureFiltersAsync()
                    .FireAndForget(_logger, nameof(ApplySceneSelectionAndLightingFixtureFiltersAsync));
            }
        }

        /// <summary>
        /// Refiltering happens only in lighting-fixture mode; in other modes the list is left as it
        /// is.
        /// </summary>
        private void RefreshLightingFixturesForSceneSelection()
        {
            if (IsLightingFixtureMode)
                FilterLightingFixtures();
        }

        private Task ApplySceneSelectionAndLightingFixtureFiltersAsync()
            => _projectExportDomain.ApplySceneSelectionAndLightingFixtureFiltersAsync();

        /// <summary>
        /// Selects every unselected scene silently; if all were already selected, the display text,
        /// guided summary and scene apply are skipped.
        /// </summary>
        private void SwitchGlobalSceneToAll()
        {
            var changed = false;
            foreach (var s in _sceneItems)
            {
                if (!s.IsSelected)
                {
                    // Menu/All actions are immediate UI updates; keep PageFilterState guaranteed-only.
                    s.SetSelectedSilently(true);
                    changed = true;
                }
            }

            if (!changed) return;
            UpdateSceneDisplayText();
            NotifyGuidedSceneSelectionSummaryChanged();
            ApplySceneSelectionAsync().FireAndForget(_logger, nameof(ApplySceneSelectionAsync));
        }

        #endregion
    }
}
