/*
 * Sends visibility changes from the panel to Revit and clears panel state when the document
 * closes. A preset push or a restore push first picks a 3D target view. It then builds
 * category-level or type-level visibility commands, queues them on an external event handler and
 * raises the event, so Revit applies them later on its own thread. The restore path sends only
 * entries whose saved value differs from DesiredVisibility. ResetForDocumentClose cancels pending
 * loading, filtering and scoring and empties the cached categories, selections and view ids. The
 * observable fields generate bindable properties, and their attributes re-notify the computed
 * properties that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.CodeDom.Compiler;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.ViewModels;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using Revit.Utilities.Revit;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;
using WinForms = System.Windows.Forms;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxImage = System.Windows.MessageBoxImage;


namespace UI.VisualLighting.Features.Project.ViewModels
{
    /// <summary>ViewModel for the Visibility / Graphics management feature.</summary>
    public sealed partial class VisibilityViewModel : ObservableObject, IFilterViewModel, IUiDocumentStateReset, IExportVisibilityContext
    {

        #region Undo / Restore State

        /// <summary>
        /// Returns with nothing queued when there is no open document or no usable 3D view. The
        /// method completes synchronously, so awaiting it only means the commands are queued and
        /// the event raised, not that Revit has applied them.
        /// </summary>
        private async Task PushPresetToRevitAsync(HashSet<BuiltInCategory> on, HashSet<BuiltInCategory> off)
        {
            var uidoc = UiApplicationBridge.UIDocument;
            var doc = uidoc?.Document;
            if (doc == null)
                return;

            var targetView = ResolvePresetTargetView(doc, uidoc, _targetViewId);
            if (targetView == null)
                return;

            try
            {
                // Both the handler and the event are needed. If either is missing, nothing is
                // queued and the panel state is left unchanged.
                if (_externalHandler == null || _exEvent == null)
                {
                    Debug.WriteLine("[VisibilityViewModel] ExternalEvent not initialized — skipping panel visibility write.");
                    return;
                }

                // The target view is set on the handler before any command is queued, so the
                // queued commands apply to this view.
                _externalHandler.TargetView = targetView;

                const BuiltInCategory viewOnlyCategory = BuiltInCategory.OST_WalkwaysViewOnly;
                // If the walkway view-only category appears in either preset set, or is already
                // tracked in DesiredVisibility or PendingRevitVisibility, a separate command
                // hiding it is queued through the category queue. This happens whatever the preset
                // asks for that category.
                bool needsViewOnlyOff = (on?.Contains(viewOnlyCategory) == true) ||
                                        (off?.Contains(viewOnlyCategory) == true) ||
                                        DesiredVisibility.ContainsKey((long)viewOnlyCategory) ||
                                        PendingRevitVisibility.ContainsKey((long)viewOnlyCategory);
                if (needsViewOnlyOff)
                {
                    _externalHandler.EnqueueCategoryCommands(new[]
                        {
                            new VisibilityOp(BuiltInCategory.OST_WalkwaysViewOnly, false),
                        });
                }

                var combinedCommands = new List<VisibilityCommandItem>();

                if (on != null)
                {
                    // Each category becomes a whole-category command, with its id cast to long,
                    // owner family 0 and no type or instance. All "on" entries are added before
                    // the "off" entries. A category present in both sets therefore gets an "on"
                    // command followed by an "off" command.
                    combinedCommands.AddRange(on.Select(bic => new VisibilityCommandItem(
                        categoryIdLong: (long)bic,
                        ownerFamilyIdLong: 0,
                        typeIdLong: null,
                        instanceIdLong: null,
                        visible: true)));
                }

                if (off != null)
                {
                    combinedCommands.AddRange(off.Select(bic => new VisibilityCommandItem(
                        categoryIdLong: (long)bic,
                        ownerFamilyIdLong: 0,
                        typeIdLong: null,
                        instanceIdLong: null,
                        visible: false)));
                }

                // An empty list is not queued, but the event is still raised below even when
                // neither set had entries.
                if (combinedCommands.Count > 0)
                    _externalHandler.EnqueueVisibilityCommands(combinedCommands);

                _exEvent.Raise();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // A failure is written to debug output and shown to the user as status text behind
                // a localized error prefix.
                Debug.WriteLine($"[VisibilityViewModel] Preset write failed: {ex.Message}");
                SetStatus("ErrorPrefix".T() + ex.Message);
            }
        }

        /// <summary>
        /// Prefers the stored view id when it resolves to a non-template View3D. Otherwise it falls
        /// back to the active view when that view is 3D, and else returns null. For example, a
        /// stored id whose element was deleted resolves to null, and the active 3D view is used
        /// instead.
        /// </summary>
        private View3D ResolvePresetTargetView(Document doc, UIDocument uidoc, long? targetViewId)
        {
            if (doc == null)
                return null;

            if (targetViewId.HasValue)
            {
                var savedView = doc.GetElement(RevitIdHelper.FromLong(targetViewId.Value)) as View3D;
                if (savedView != null && !savedView.IsTemplate)
                    return savedView;
            }

            return uidoc?.ActiveView as View3D;
        }

        /// <summary>
        /// savedState keys can be either category ids or family type ids; each value is the
        /// visibility to restore.
        /// </summary>
        private async Task PushRestoredVisibilityToRevitAsync(Dictionary<long, bool> savedState,
            HashSet<BuiltInCategory> presetOn, HashSet<BuiltInCategory> presetOff)
        {
            var uidoc = UiApplicationBridge.UIDocument;
            var doc = uidoc?.Document;
            if (doc == null)
                return;

            try
            {
                if (_externalHandler == null || _exEvent == null)
                {
                    Debug.WriteLine("[VisibilityViewModel] ExternalEvent not initialized — skipping panel visibility write.");
                    return;
                }

                // Lookup from category id to category item; if the same id appears twice, the
                // later item replaces the earlier one.
                var categoryMap = new Dictionary<long, RevitCategoryDisplayItem>();
                foreach (var cat in _allCategories)
                    categoryMap[cat.CategoryId] = cat;

                var commands = new List<VisibilityCommandItem>();

                foreach (var kvp in savedState)
                {
                    long id = kvp.Key;
                    bool shouldBeVisible = kvp.Value;

                    // Only ids that are tracked in DesiredVisibility and differ from the saved
                    // value produce a command. For example, saved true and desired false yields a
                    // command that shows the item, while saved true and desired true is skipped.
                    if (!DesiredVisibility.TryGetValue(id, out var currentVal))
                        continue;

                    if (currentVal == shouldBeVisible)
                        continue;

                    if (categoryMap.TryGetValue(id, out var catItem))
                    {
                        // A category that the preset turns on, and does not also turn off, keeps
                        // its preset visibility. With presetOn = {Walls} and an empty presetOff,
                        // Walls is skipped even if it was saved as hidden.
                        if (presetOn?.Contains(catItem.BuiltInCategory) == true &&
                            presetOff?.Contains(catItem.BuiltInCategory) != true)
                            continue;

                        commands.Add(new VisibilityCommandItem(id, 0, null, null, shouldBeVisible));
                    }
                    else
                    {
                        // An id that is not a category is treated as a family type id. Each
                        // category's families and their types are scanned for it. The resulting
                        // command carries the owning category id together with the type id, and an
                        // id with no owner is dropped.
                        var ownerCategory = _allCategories.FirstOrDefault(cat => cat.Children.Any(family =>
                            family.Children?.Any(t => t.FamilyTypeId == id) == true));
                        if (ownerCategory != null)
                            commands.Add(new VisibilityCommandItem(ownerCategory.CategoryId, 0, id, null, shouldBeVisible));
                    }
                }

                // When nothing differs, no view is resolved and the event is not raised.
                if (commands.Count == 0)
                    return;

                // The view is resolved again here, and the handler receives the result as is,
                // including null when no 3D view can be found.
                _externalHandler.TargetView = ResolvePresetTargetView(doc, uidoc, _targetViewId);
                _externalHandler.EnqueueVisibilityCommands(commands);

                _exEvent.Raise();
                await Task.CompletedTask;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[VisibilityViewModel] Panel visibility restore failed: {ex.Message}");
                SetStatus("ErrorPrefix".T() + ex.Message);
            }
        }

        #endregion

        #region Document Destroyed

        /// <inheritdoc />
        public void ResetForDocumentClose()
        {
            // Cancellation comes first, before the fields below are cleared. The complexity
            // version counter is bumped atomically and its token source is cancelled and dropped,
            // so the next scoring run must create a new one.
            _loadGuard.Invalidate();
            _filterRunner.Cancel();
            Interlocked.Increment(ref _complexityScoreVersion);
            _complexityCts?.Cancel();
            _complexityCts = null;
            // Routed through the setter so the working view scope and the change notification stay
            // in step with the property.
            SetWorkingViewElementId(null);
            _isPickingElements = false;
            _suppressToggle = false;
            HasLoadedCategories = false;
            CategoryLoadError = null;
            _targetViewId = null;
            _allCategories.Clear();
            _selectedCategories.Clear();
            _selectedTypeIds.Clear();
            _typeIdsInView.Clear();
            _hasComplexityScores = false;
            IsGuidedMode = false;
            // A new empty collection is assigned rather than clearing the old one, so the
            // generated setter raises a change notification for the list itself.
            FilteredCategories = new ObservableCollection<RevitCategoryDisplayItem>();
            SelectedCategory = null;
            IsLoading = false;
        }

        /// <summary>
        /// Updates <see cref="WorkingViewElementId"/> and the working view scope,
        /// raising a change notification when the value differs.
        /// </summary>
        private void SetWorkingViewElementId(long? value)
        {
            // A nullable comparison: null against null returns early, and so does an unchanged id,
            // so no notification fires.
            if (WorkingViewElementId == value)
                return;
            WorkingViewElementId = value;
            // The scope's ViewId always mirrors WorkingViewElementId because both are assigned
            // only here.
            _workingViewScope.ViewId = value;
            OnPropertyChanged(nameof(WorkingViewElementId));
        }

        #endregion

        #region Observable Properties

        /// <summary>
        /// Changing this flag also re-raises ShowCategoryLoadingState, which depends on it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowCategoryLoadingState))]
        private bool _hasLoadedCategories;
        
        // -- Guided recommendation mode fields --

        /// <summary>True when the category tree shows an auto-recommendation instead of a manual Load result.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasActiveFilter))]
        private bool _isGuidedMode;

        /// <summary>
        /// The collection bound to the category tree; it is replaced rather than mutated when the
        /// tree is reset.
        /// </summary>
        [ObservableProperty] private ObservableCollection<RevitCategoryDisplayItem> _filteredCategories;

        /// <summary>
        /// Every property derived from the selected category is re-notified when the selection
        /// changes. These include its name, summary, mode flags, description and impact levels.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasSelectedCategory), nameof(HasSelectedCategoryFamilies),
            nameof(SelectedCategoryName), nameof(SelectedCategoryInstanceSummary), nameof(SelectedCategoryMode),
            nameof(IsSelectedCategoryIsolationActive), nameof(IsSelectedCategoryOnMode), nameof(IsSelectedCategoryOffMode),
            nameof(IsSelectedCategorySimplifyMode), nameof(IsSelectedCategoryBlockingOnlyMode),
            nameof(SelectedCategoryDescription), nameof(SelectedCategoryImpactDisplayLevel),
            nameof(SelectedCategoryBaseImpactLevel), nameof(ShowSelectedCategoryImpact))]
        private RevitCategoryDisplayItem _selectedCategory;

        /// <summary>
        /// Whether the Family → Type section is expanded.
        /// </summary>
        [ObservableProperty] private bool _familySectionExpanded;

        /// <summary>
        /// Search box text, followed by the placeholder and the panel title shown with it.
        /// </summary>
        [ObservableProperty] private string _searchText;
        [ObservableProperty] private string _searchPlaceholder;
        [ObservableProperty] private string _titleText;

        /// <summary>
        /// Setting status text also updates HasStatusText.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasStatusText))]
        private string _statusText;

        /// <summary>Shown on the Categories panel when CategoryLoadService failed (e.g. 3D pick).</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasCategoryLoadFailed), nameof(ShowCategoryLoadingState))]
        private string _categoryLoadError;
        /// <summary>
        /// Header title shown above the panel.
        /// </summary>
        [ObservableProperty] private string _headerTitle;

        /// <summary>
        /// Replacing the list of views also updates HasViewDropdown.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(HasViewDropdown))]
        private ObservableCollection<ViewItem> _availableViews;
        /// <summary>
        /// The view currently chosen in that dropdown.
        /// </summary>
        [ObservableProperty] private ViewItem _selectedView;

        /// <summary>
        /// The general loading flag feeds IsBusy, CanTogglePresets, the guided-recommendation
        /// loading indicator and ShowCategoryLoadingState.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsGuidedRecommendationsLoading), nameof(IsBusy),
            nameof(CanTogglePresets), nameof(ShowCategoryLoadingState))]
        private bool _isLoading;

        /// <summary>
        /// True from the moment Load 3D View is clicked until complexity scores are computed.
        /// Distinct from <see cref="IsLoading"/> so preset buttons stay locked until scoring finishes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsGuidedRecommendationsLoading), nameof(IsBusy), nameof(CanTogglePresets))]
        private bool _isComplexityCalculating;

        /// <summary>
        /// Set while a Revit-side operation runs; it also affects IsBusy and CanTogglePresets.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsBusy), nameof(CanTogglePresets))]
        private bool _isRevitOperationInProgress;

        /// <summary>True when no non-template 3D view could be resolved from the document.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowCategoryLoadingState))]
        private bool _isNot3DView;
        #endregion
    }
}
