/*
 * Refreshes the active Revit view's section bounds after the selection changes, and builds the
 * entries of the scene filter menu. RefreshSelectionUIAsync asks BoundsUpdatePlanner for an update
 * kind and then takes one of three paths: an isolated elevation update, a reset to baseline bounds
 * when no rooms apply, or a full atomic bounds update. Revit work runs inside _revit.RunAsync
 * callbacks, and captured local flags carry the results back for post-processing on the calling
 * context. Version checks against _boundsCoordinator stop stale work, and the finally block
 * reports completion and starts deferred candidate loading on every exit path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using UI.VisualLighting.Shell;

namespace UI.VisualLighting.Features.Project.ViewModels
{
	public sealed partial class ProjectViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, INavigationAwarePage, IProjectSectionContext, IProjectBoundsStateSync
	{
		/// <summary>
		/// The version is passed both to the coordinator's IsCurrent checks and to
		/// TryCompletePendingApply in the finally block, so every exit, including early returns,
		/// reports against the same version.
		/// </summary>
		private async Task RefreshSelectionUIAsync(long version = -1L)
		{
			// Paired with EndBoundsUpdateLoading in the finally block, so the loading state ends
			// even when a branch returns early or throws.
			this.BeginBoundsUpdateLoading();
			var applySucceeded = false;
			// Stays null unless candidate fetching is deferred; the finally block then loads these
			// rooms in the background once the loading state has ended.
			List<ComposerRoomNode> roomsNeedingCandidates = null;
			try
			{
				// The scope covers every await in the block, so it is disposed only after the
				// whole update, including the Revit callbacks, has finished.
				using (this._syncService.SuppressSyncBack())
				{
					this.InvalidateRoomCandidatesIfNeeded();
					var elevTargetRooms = this.GetRoomsNeedingCandidates(this.GetRoomsForElevationOptions());
					if (elevTargetRooms.Count > 0)
					{
						// When the bounds need elevation candidates, they are fetched and awaited
						// before any bounds are computed. Otherwise fetching is deferred to the
						// finally block so this update is not held up.
						if (this.BoundsNeedElevationCandidates)
						{
							// The delegate lets the fetch re-check whether this version is still
							// current while it runs.
							var hadCandidates = await this.FetchCandidatesForRoomsAsync(elevTargetRooms, () => this._boundsCoordinator.IsCurrent(version)).ConfigureAwait(continueOnCapturedContext: true);
							if (!hadCandidates)
							{
								// applySucceeded is still false here, so the finally block reports
								// a failed apply for this version.
								return;
							}
							this.RebuildElevOptions();
						}
						else
						{
							roomsNeedingCandidates = elevTargetRooms;
						}
					}
					var elements = this.BuildSelectionEntries();
					var sessionSnapshotForBounds = this._viewService.SessionWorkingViewId;
					// A negative session id yields null. Later this value is only tested for null,
					// to decide whether IsSectionBoxModified is cleared.
					var sessionElementIdForBounds = sessionSnapshotForBounds >= 0L ? Revit.Utilities.Revit.RevitIdHelper.FromLong(sessionSnapshotForBounds) : null;
					// Fallback order: last exported room bounds, then current room bounds, then
					// the current section box. Only whether any of them exists is passed to the
					// planner.
					var lastAppliedBounds = this._lastAppliedRoomBoundsForExport ?? this._currentRoomBounds ?? this.CurrentSectionBoxBounds;
					var updateKind = BoundsUpdatePlanner.DetermineUpdateKind(
						elements.Count,
						this._analysisSelection.IsZoneIsolated,
						this._pendingReset,
						this._changedDropdownAxes,
						lastAppliedBounds is not null);
					if (updateKind == BoundsUpdatePlanner.UpdateKind.IsolatedElevation)
					{
						await this.UpdateIsolatedBoundsElevationAsync(version, lastAppliedBounds).ConfigureAwait(continueOnCapturedContext: true);
						// Set once the awaited update returns, whatever it did inside.
						applySucceeded = true;
					}
					else if (updateKind == BoundsUpdatePlanner.UpdateKind.BaselineRestore)
					{
						// A stale version skips the whole reset, leaving cached bounds untouched
						// and applySucceeded false.
						if (this._boundsCoordinator.IsCurrent(version))
						{
							this._logger.LogDebug(
								"[BOUNDS] no-rooms path: resetting to baseline. version={V} updateVersion={UV}",
								version,
								this._boundsCoordinator.CurrentVersion);
							// Cached bounds and design area state are cleared before the Revit
							// call, so they stay cleared even if the callback finds no valid view.
							this._currentRoomBounds = null;
							this._currentBoundsResult = null;
							this._lastAppliedRoomBoundsForExport = null;
							this.ClearAppliedDesignArea();
							this._hasLightingFixturesInBounds = false;

							var original = this._viewService.OriginalSectionBox;
							var dollhouseIds = this._dollhouseHiddenIds;
							var keepDollhouse = this._isDollhouseEnabled;
							IReadOnlyList<ElementId> newDollhouseIds = null;
							var restoreRan = false;
							// Set inside the callback when a design area is wanted but no healthy
							// bounds could be resolved. The dollhouse state is then cleared
							// afterwards on the calling context.
							var clearDollhouseVmForNonCreatedVisual = false;

							await this._revit.RunAsync(uiapp =>
							{
								var activeView = uiapp.ActiveUIDocument?.ActiveView;
								if (activeView is null || !activeView.IsValidObject)
								{
									return;
								}

								// Marks that a valid view was found. All post-processing after the
								// callback depends on this flag.
								restoreRan = true;

								// Healthy bounds come only from the user-defined section bounds
								// here. If none resolve, the view's existing section box is
								// cloned, normalized against the view origin and applied again.
								var appliedBounds = Revit.Utilities.Visual.ViewComposition.ViewBoundsComposer.ResolveHealthyWorkingBounds(
									null,
									this._userDefinedSectionBounds);
								if (appliedBounds is not null)
								{
									Revit.Utilities.Visual.ViewComposition.ViewBoundsComposer.ApplyBoundsToView(activeView, appliedBounds);
								}
								else
								{
									var sectionBox = activeView.GetSectionBox();
									if (sectionBox is not null)
									{
										var requestedBox = Revit.Utilities.Visual.ViewComposition.ViewBoundsComposer.NormalizeSectionBox(
											Revit.Utilities.Visual.ViewComposition.ViewBoundsComposer.CloneBoundingBox(sectionBox),
											activeView.Origin);
										Revit.Utilities.Visual.ViewComposition.ViewBoundsComposer.ApplyBoundsToView(activeView, requestedBox);
									}
								}

								if (activeView.IsValidObject)
								{
									this._viewService.ApplyNamedVmBoundToView(activeView, this._visualScopeService.DetermineVmBoundName(null));
									// The clip box parameter is set to 1 or 0 to match the
									// dollhouse state captured before the callback.
									activeView.get_Parameter(BuiltInParameter.VIEWER_MODEL_CLIP_BOX_ACTIVE)?.Set(keepDollhouse ? 1 : 0);
								}

								if (appliedBounds is not null)
								{
									// The lighting bound is saved only when healthy bounds were
									// resolved, together with the user's floor and ceiling choices
									// and their auto flags.
									this._viewService.TrySaveLightingBoundWithCeiling(uiapp, appliedBounds, this._userFloorChoiceValue, this._userCeilingChoiceValue, this._userFloorChoiceIsAuto, this._userCeilingChoiceIsAuto);
								}

								if (this._workspaceContext.UseDesignArea && activeView.IsValidObject)
								{
									if (appliedBounds is null)
									{
										clearDollhouseVmForNonCreatedVisual = true;
										return;
									}

									var intentName = this._projectSettingsService.ReadTempDesignAreaIntentName(activeView.Id);
									// A missing or unparseable stored intent name falls back to
									// NeverCreated.
									if (!Enum.TryParse<Revit.Utilities.Design.DesignAreaIntent>(intentName, out var intent))
									{
										intent = Revit.Utilities.Design.DesignAreaIntent.NeverCreated;
									}

									var chosenOption = this._viewService.ResolveLightChoice();

									this._logger.LogInformation(
										"[DESIGN AREA][Branch] no-rooms. Intent={Intent} Wants={Wants} LightChoice={Choice} SourceInstanceId={Src}",
										intent,
										this._workspaceContext.UseDesignArea,
										chosenOption,
										this._lastAppliedDesignAreaInstanceId?.Value ?? -1);

									var outcome = this._viewService.ApplyDesignAreaDecision(
										activeView,
										appliedBounds,
										intent,
										this._workspaceContext.UseDesignArea,
										chosenOption,
										this._lastAppliedDesignAreaInstanceId);

									this._logger.LogInformation(
										"[DESIGN AREA] no-rooms Execute returned Status={Status} Residual={Residual}",
										outcome.Status,
										outcome.ResidualInstanceId?.Value ?? -1);

									// For Created or Updated, the view is fitted to the resulting
									// instance's outline when that outline can be read from a live
									// view. Otherwise ForceDesignAreaBound is used.
									if (outcome.Status == Revit.Utilities.Design.DesignAreaActionStatus.Created
										|| outcome.Status == Revit.Utilities.Design.DesignAreaActionStatus.Updated)
									{
										if (outcome.ResidualInstanceId is not null)
										{
											var createdDesignArea = uiapp.ActiveUIDocument?.Document?.GetElement(outcome.ResidualInstanceId) as FamilyInstance;
											// The active view is fetched again and checked, rather
											// than reusing activeView, before applying the outline
											// bounds.
											if (Revit.Utilities.Performance.ViewComponents.DesignAreaOutlines.TryGetOutlineBounds(createdDesignArea, out var appliedDesignAreaBounds)
												&& appliedDesignAreaBounds is not null
												&& uiapp.ActiveUIDocument?.ActiveView is View liveView
												&& liveView.IsValidObject)
											{
												Revit.Utilities.Visual.ViewComposition.ViewBoundsComposer.ApplyBoundsToView(liveView, appliedDesignAreaBounds);
											}
											else
											{
												this._viewService.ForceDesignAreaBound(activeView);
											}
										}
									}
									else
									{
										// Every other status removes any owned design area, and
										// exceptions from that removal are discarded so the
										// KeptAsIs handling still runs.
										try
										{
											Revit.Features.Project.Application.DesignAreas.SystemDesignAreaWriter.TryRemoveOwned(activeView);
										}
										catch
										{
										}

										if (outcome.Status == Revit.Utilities.Design.DesignAreaActionStatus.KeptAsIs)
										{
											this._viewService.ForceDesignAreaBoundFromStoredCeilings(activeView);
										}
									}
								}
							}).ConfigureAwait(continueOnCapturedContext: true);

							// Cleared even when the callback found no valid view and restoreRan
							// stays false.
							this._pendingReset = false;
							if (restoreRan)
							{
								if (clearDollhouseVmForNonCreatedVisual)
								{
									this._isDollhouseEnabled = false;
									this._dollhouseHiddenIds = Array.Empty<ElementId>();
									this.OnPropertyChanged(nameof(IsDollhouseEnabled));
								}
								else
								{
									// With the dollhouse off, the hidden ids are emptied;
									// otherwise the captured ids are kept.
									this._dollhouseHiddenIds = keepDollhouse
										? (newDollhouseIds ?? dollhouseIds)
										: Array.Empty<ElementId>();
								}

								if (sessionElementIdForBounds != null)
								{
									this.IsSectionBoxModified = false;
								}

								this.RecomputeGuidedCalcZoneBoundsState();
								this.RecomputeOutOfViewBoundsAsync().FireAndForget(this._logger, nameof(RecomputeOutOfViewBoundsAsync));
								// Persists an empty selection with an empty selection kind. The
								// overlay bounds and active flag come from the original section
								// box captured before the callback.
								await this.PersistWorkingViewSceneStateAsync(
									Array.Empty<long>(),
									Array.Empty<long>(),
									string.Empty,
									overlayRoomBounds: original?.Bounds,
									vmWasActive: original?.WasActive == true).ConfigureAwait(continueOnCapturedContext: true);
								this.RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(this._logger, nameof(RefreshAnalysisDisplayForCurrentBoundsAsync));
								applySucceeded = true;
							}
						}
					}
					else
					{
						// The pending reset is cleared before the version check, so a stale run
						// still consumes it.
						this._pendingReset = false;
						var levels = this._revitLevels;
						if (!this._boundsCoordinator.IsCurrent(version))
						{
							return;
						}

						// Snapshot used after the callback so that dropped axes are restored only
						// if no view switch has happened meanwhile.
						var viewSwitchVersionAtStart = this._boundsCoordinator.CurrentViewSwitchVersion;

						// The changed axes are consumed here and passed into the update. They are
						// put back only if the callback never runs.
						var roomAxes = this._changedDropdownAxes;
						this._changedDropdownAxes = 0;

						// 1. Atomic Update in Revit Context
						var hasFloorChoice = this._userFloorChoiceValue.HasValue || this._userFloorChoiceIsAuto;
						var hasCeilingChoice = this._userCeilingChoiceValue.HasValue || this._userCeilingChoiceIsAuto;

						var applied = false;
						var hasFixtures = false;
						var dollhouseEnabled = this._isDollhouseEnabled;
						var currentDollhouseIds = this._dollhouseHiddenIds;
						IReadOnlyList<ElementId> updatedDollhouseIds = null;
						var lambdaRan = false;

						await this._revit.RunAsync(uiapp =>
						{
							var activeView = uiapp?.ActiveUIDocument?.ActiveView;
							if (activeView is null || !activeView.IsValidObject)
							{
								return;
							}

							// Collections are passed as fresh copies (a new HashSet and ToList
							// results), so the callback works on snapshots. The inclusion mode is
							// chosen in this order: FloorGeometry, then Minimum, then TotalBounds
							// when the out-of-view model is on or either division count was set by
							// hand, else None. For example, with floor geometry, minimum area and
							// out-of-view all off but _mcDivYManuallySet true, the mode is
							// TotalBounds.
							applied = this.ApplyAtomicRevitBoundsUpdate(
								activeView,
								version,
								elements,
								levels,
								roomAxes,
								out var appliedBounds,
								out hasFixtures,
								out var viewService,
								out var vmBoundChanged,
								uiapp,
								hasFloorChoice,
								hasCeilingChoice,
								out var revitBoundChanged,
								dollhouseEnabled,
								currentDollhouseIds,
								out updatedDollhouseIds,
								filterBeforeInclusion: this._filterBeforeInclusion,
								inclusionSelectionScope: this._inclusionSelectionScope,
								includeTaggedOnly: this._includeTaggedOnly,
								includeTaggedExclusions: new HashSet<ElementId>(this._includeTaggedExclusions),
								freeRoomCenters: this._freeRoomCenters.ToList(),
								availableRoomRefs: this._availableRoomRefs.ToList(),
								persistedBounds: this._userPersistedBounds ?? this._pendingNativeBounds,
								useMinimumArea: this._minimumAreaEnabled,
								minAreaSqM: this._minimumAreaSqM,
								useOutOfViewModel: this._useOutOfViewModel,
								mcDivX: this._mcDivX,
								mcDivY: this._mcDivY,
								mcDivXManuallySet: this._mcDivXManuallySet,
								mcDivYManuallySet: this._mcDivYManuallySet,
								inclusionBoundsMode: this.UseFloorGeometryBounds
									? Revit.Features.Project.Application.InclusionBoundsMode.FloorGeometry
									: this._minimumAreaEnabled
										? Revit.Features.Project.Application.InclusionBoundsMode.Minimum
										: this._useOutOfViewModel
											? Revit.Features.Project.Application.InclusionBoundsMode.TotalBounds
											: this._mcDivXManuallySet || this._mcDivYManuallySet
												? Revit.Features.Project.Application.InclusionBoundsMode.TotalBounds
												: Revit.Features.Project.Application.InclusionBoundsMode.None);

							// Reached only when the view was valid, so false means no bounds work
							// was attempted.
							lambdaRan = true;
						}).ConfigureAwait(continueOnCapturedContext: true);

						if (!lambdaRan)
						{
							// Lambda never executed.
							// Restore dropped axes so retry sees them as pending.
							if (this._boundsCoordinator.IsCurrentViewSwitch(viewSwitchVersionAtStart))
							{
								// Merged with OR, so axes changed by the user during the await are
								// kept as well.
								this._changedDropdownAxes |= roomAxes;
							}
							return;
						}

						// 3. Post-Processing on UI Thread
						if (this._hasLightingFixturesInBounds != hasFixtures)
						{
							this._hasLightingFixturesInBounds = hasFixtures;
							this.RebuildElevOptions();
						}
						if (updatedDollhouseIds is not null)
						{
							this._dollhouseHiddenIds = updatedDollhouseIds;
						}

						// Capturing the design area, recomputing zone state and persisting happen
						// only when the atomic update applied. The analysis refresh below runs in
						// either case.
						if (applied)
						{
							this.CaptureAppliedDesignArea();
							this.RecomputeGuidedCalcZoneBoundsState();
							this.RecomputeOutOfViewBoundsAsync().FireAndForget(this._logger, nameof(RecomputeOutOfViewBoundsAsync));
							// The persisted selection kind is derived from the same level and room
							// snapshot that is stored.
							var (snapAllLevelsIds, snapFixedRoomIds) = this.SnapshotCurrentLevelsRoomsSelection();
							await this.PersistWorkingViewSceneStateAsync(
								snapAllLevelsIds.ToList(),
								snapFixedRoomIds.ToList(),
								ProjectViewModel.SelectionKindFor(snapAllLevelsIds, snapFixedRoomIds),
								overlayRoomBounds: this._lastAppliedRoomBoundsForExport,
								vmWasActive: true).ConfigureAwait(continueOnCapturedContext: true);

							applySucceeded = true;
						}
						this.RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(this._logger, nameof(RefreshAnalysisDisplayForCurrentBoundsAsync));
					}
				}
			}
			finally
			{
				this.EndBoundsUpdateLoading();
				// Always reports the outcome for this version, whichever path was taken.
				this._boundsCoordinator.TryCompletePendingApply(version, applySucceeded);
				if (roomsNeedingCandidates is { Count: > 0 })
				{
					// Deferred candidates load in the background with the same version, after the
					// loading state has ended.
					this.LoadDeferredElevationCandidatesAsync(roomsNeedingCandidates, version)
						.FireAndForget(this._logger, nameof(LoadDeferredElevationCandidatesAsync));
				}
			}
		}


		/// <summary>
		/// Applies elevation-driven bounds through ApplyAppliedBoundsForElevation with the given
		/// fallback bounds. It uses the same consume-and-restore handling of changed axes as the
		/// atomic path.
		/// </summary>
		private async Task ApplyAppliedBoundsForElevationAsync(long version, BoundingBoxXYZ fallbackBounds)
		{
			var changedAxes = this._changedDropdownAxes;

			long sessionSnapshot = this._viewService.SessionWorkingViewId;
			ElementId sessionElementId = sessionSnapshot >= 0L
				? Revit.Utilities.Revit.RevitIdHelper.FromLong(sessionSnapshot)
				: null;
			// Consumed before the Revit call; restored at the failure branch below if the view
			// switch is unchanged.
			this._changedDropdownAxes = 0;

			var viewSwitchVersionAtStart = this._boundsCoordinator.CurrentViewSwitchVersion;
			var applied = false;
			BoundingBoxXYZ appliedBounds = null;
			var dollhouseEnabled = this._isDollhouseEnabled;
			var currentDollhouseIds = this._dollhouseHiddenIds;
			IReadOnlyList<ElementId> updatedDollhouseIds = null;

			await this._revit.RunAsync(uiapp =>
			{
				var activeView = uiapp?.ActiveUIDocument?.ActiveView;
				if (activeView is null || !activeView.IsValidObject)
				{
					return;
				}

				applied = this.ApplyAppliedBoundsForElevation(
					activeView,
					version,
					fallbackBounds,
					out appliedBounds,
					uiapp,
					dollhouseEnabled,
					currentDollhouseIds,
					out updatedDollhouseIds,
					changedAxes: changedAxes);
			}).ConfigureAwait(continueOnCapturedContext: true);

			// Missing bounds count as a failure even when applied is true, so nothing cached is
			// updated.
			if (!applied || appliedBounds is null)
			{
				if (this._boundsCoordinator.IsCurrentViewSwitch(viewSwitchVersionAtStart))
					this._changedDropdownAxes |= changedAxes;
				return;
			}

			// Each field gets its own CloneBoundingBox result rather than sharing the returned
			// box.
			this._lastAppliedRoomBoundsForExport = ViewBoundsComposer.CloneBoundingBox(appliedBounds);
			this._currentRoomBounds = ViewBoundsComposer.CloneBoundingBox(appliedBounds);
			// Cleared because the stored bounds no longer come from a full bounds computation.
			this._currentBoundsResult = null;
			if (updatedDollhouseIds is not null)
			{
				this._dollhouseHiddenIds = updatedDollhouseIds;
			}
			this.RecomputeOutOfViewBoundsAsync().FireAndForget(this._logger, nameof(RecomputeOutOfViewBoundsAsync));
			this.RefreshAnalysisDisplayForCurrentBoundsAsync().FireAndForget(this._logger, nameof(RefreshAnalysisDisplayForCurrentBoundsAsync));
		}


		/// <summary>
		/// Starts with an "All Scenes" entry bound to SelectAllFixtureFilterCommand. With
		/// UseRevitScene on, every scene item follows it; otherwise only the selected ones do. The
		/// separator is emitted only when at least one item follows.
		/// </summary>
		private IEnumerable<object> GetFilterMenuItems(IEnumerable<SceneCheckItem> items)
		{
			yield return new ProjectMenuEntry
			{
				Header = "All Scenes",
				IconSymbol = Wpf.Ui.Controls.SymbolRegular.CheckboxChecked20,
				Command = SelectAllFixtureFilterCommand
			};

			var sceneItems = _appearanceService.Preferences.UseRevitScene
				? _sceneItems.ToList()
				: _sceneItems.Where(x => x.IsSelected).ToList();
			if (sceneItems.Count > 0)
			{
				yield return new ProjectMenuEntry { IsSeparator = true };
				foreach (var item in sceneItems)
				{
					yield return item;
				}
			}
		}


		/// <summary>
		/// Same menu layout, but it always lists every scene item, with the separator only when
		/// there is at least one.
		/// </summary>
		private IEnumerable<object> GetFilterMenuItems()
		{
			yield return new ProjectMenuEntry
			{
				Header = "All Scenes",
				IconSymbol = Wpf.Ui.Controls.SymbolRegular.CheckboxChecked20,
				Command = SelectAllFixtureFilterCommand
			};

			if (_sceneItems.Count > 0)
			{
				yield return new ProjectMenuEntry { IsSeparator = true };
				foreach (var item in _sceneItems)
				{
					yield return item;
				}
			}
		}
	}
}
