/*
 * Handles user actions in a Revit visibility panel: switching and saving category filter presets,
 * changing a category's visibility mode, isolating an item, retargeting the view, and listing the
 * materials of isolated elements. A mode change updates the selected category and records the mode
 * in the store for the active preset. It pushes visibility to Revit unless the category is the
 * isolated one, then compares calculation and export speedups before and after to raise
 * SpeedupChanged. The isolation methods share _isIsolationActive and _isolationItem, and
 * ViewMaterialsAsync only acts once an isolation item is set. Revit API work runs through
 * _revitContextService, and results are shown on the UI dispatcher.
 */
using Autodesk.Revit.DB;
using UI.VisualLighting.Helpers;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using UI.VisualLighting.Common.Filtering;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Project.ViewModels
{
    public sealed partial class VisibilityViewModel :
        CommunityToolkit.Mvvm.ComponentModel.ObservableObject,
        System.ComponentModel.INotifyPropertyChanged,
        IFilterViewModel,
        IUiDocumentStateReset,
        IExportVisibilityContext
    {
        /// <summary>
        /// Does nothing unless CanSaveUserCustomOverrides is true. The dialog's title and text
        /// depend on whether the current mode is Visual.
        /// </summary>
        public async Task ExecuteFilterModeToggleAsync()
        {
            if (CanSaveUserCustomOverrides)
            {
                var isVisual = _filterMode == CategoryFilterMode.Visual;
                var dialog = new Wpf.Ui.Controls.ContentDialog
                {
                    Title = isVisual ? "Save Visual Settings?" : "Save User Custom Settings?",
                    Content = new System.Windows.Controls.TextBlock
                    {
                        Text = isVisual
                            ? "Save the current Visual visibility settings and calculation modes as global User Custom settings? You can also apply them to the current project view."
                            : "Save the current User Custom visibility settings and calculation modes? You can also apply them to the current project view.",
                        TextWrapping = System.Windows.TextWrapping.Wrap,
                        Width = 340
                    },
                    PrimaryButtonText = "Save and Apply",
                    SecondaryButtonText = "Save Only",
                    CloseButtonText = "Cancel",
                    DefaultButton = Wpf.Ui.Controls.ContentDialogButton.Primary,
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalContentAlignment = System.Windows.VerticalAlignment.Center
                };

                var result = await _dialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
                // None covers Cancel and dismissal. "Save and Apply" (Primary) and "Save Only"
                // (Secondary) both save, and only Primary also applies the modes to the project.
                if (result != Wpf.Ui.Controls.ContentDialogResult.None)
                {
                    SaveCurrentModesAsUserCustom();
                    if (result == Wpf.Ui.Controls.ContentDialogResult.Primary)
                    {
                        await ApplyCurrentCategoryModesToProjectAsync();
                    }
                }
                return;
            }
        }

        public async Task SelectVisualFilterAsync()
        {
            // Marks the filter as chosen by hand, remembers Visual as the user's preset and drops
            // any isolation before switching.
            _userSelectedFilterManually = true;
            _userChosenPreset = CategoryFilterMode.Visual;
            ResetIsolationIfActive();

            // In guided mode no overrides are fetched, so the existing _visualOverrides and
            // HasVisualDesignerDocument stay as they were.
            if (!IsGuidedMode)
            {
                var overrideResult = await _visualCategoryOverrideService.GetVisualCategoryOverridesAsync(ActiveSessionDesignerDocument);
                HasVisualDesignerDocument = overrideResult.HasDesignerDocument;
                _visualOverrides = overrideResult.Overrides;
            }

            _lastSelectedPreset = CategoryFilterMode.Visual;
            FilterMode = CategoryFilterMode.Visual;
            // These two preset-state properties are raised explicitly after the preset fields and
            // FilterMode have been updated.
            OnPropertyChanged(nameof(IsCurrentPresetActive));
            OnPropertyChanged(nameof(IsRecommendationsPresetActive));
        }

        public async Task DropElementsToCategoriesAsync()
        {
            // Order matters: isolation is reset, any element pick in progress is aborted, and the
            // old filter and Revit selection are cleared before the selection filter is enabled
            // and applied.
            ResetIsolationIfActive();
            if (_isPickingElements)
            {
                AbortActivePick();
            }
            ClearSelectionFilter();
            await DeselectAllInRevitAsync();
            IsSelectionFilterActive = true;
            await ApplySelectionFilterAsync();
        }

        public async Task ApplyCategoryModeAsync(VisibilityMode mode)
        {
            // Returns with no change while _suppressToggle is set or when no category is selected.
            if (_suppressToggle)
                return;

            var item = SelectedCategory;
            if (item == null)
                return;

            // Both speedups are captured before the item is changed so they can be compared with
            // the values after the change.
            var currentSpeedup = CalculateTotalCalculationSpeedup();
            var exportSpeedup = CalculateTotalExportSpeedup();

            item.Mode = mode;
            // The guided recommendation mode is kept equal to the chosen mode.
            item.GuidedRecommendationMode = mode;
            var isVisible = mode != VisibilityMode.Off;
            // Revit is only touched when visibility flips between Off and not-Off. Switching
            // between two non-Off modes leaves IsVisible true and skips
            // ApplyCategoryVisibilityAsync.
            if (item.IsVisible != isVisible)
            {
                // Turning off the category that is currently isolated only hides it in the UI and
                // remembers its id as temporarily shown, leaving the Revit isolation in place.
                if (IsCategoryActivelyIsolated(item) && !isVisible)
                {
                    SetCategoryVisibilityInUi(item, false);
                    _temporarilyShownIsolationCategoryId = item.CategoryId;
                }
                else
                {
                    await ApplyCategoryVisibilityAsync(item, isVisible);
                    ClearTemporaryIsolationVisibility(item);
                }
            }
            else if (isVisible)
            {
                // Visibility is unchanged and still on, so any temporary-isolation marker for this
                // item is cleared.
                ClearTemporaryIsolationVisibility(item);
            }

            // Record the mode for the active filter preset.
            if (_filterMode == CategoryFilterMode.LightingRecommendation)
            {
                // In recommendation mode the change goes into _recommendationModes, keyed by
                // BuiltInCategory, only when the preset matches Recommendations. It is persisted
                // only outside guided mode. Otherwise it falls into _visualOverrides, keyed by
                // CategoryId.
                if (_presetMatch == Features.Project.Application.PresetMatch.Recommendations)
                {
                    _recommendationModes[item.BuiltInCategory] = mode;
                    _recommendationModified = true;
                    if (!IsGuidedMode)
                    {
                        SaveRecommendationModes();
                    }
                    UpdateFilterLabel();
                }
                else
                {
                    // The override map is created on first use because _visualOverrides can be
                    // null, for example after being assigned from a fetched result.
                    _visualOverrides ??= new System.Collections.Generic.Dictionary<long, VisibilityMode>();
                    _visualOverrides[item.CategoryId] = mode;
                }
            }
            else if (_filterMode == CategoryFilterMode.Visual)
            {
                _visualOverrides ??= new System.Collections.Generic.Dictionary<long, VisibilityMode>();
                _visualOverrides[item.CategoryId] = mode;
            }

            UpdateHasVisibilityChanges();
            NotifySelectedCategoryDetailsChanged();
            NotifyOptimizationSummaryChanged();

            // Raise speedup change event once per mode change
            var newSpeedup = CalculateTotalCalculationSpeedup();
            var newExportSpeedup = CalculateTotalExportSpeedup();
            // Example: calculation speedup going from 1.5 to 1.8 gives Increase while an unchanged
            // export gives None, and the event fires because one direction is not None. If neither
            // value changes, no event is raised.
            var direction = SpeedupDirection.None;
            if (newSpeedup > currentSpeedup) direction = SpeedupDirection.Increase;
            else if (newSpeedup < currentSpeedup) direction = SpeedupDirection.Decrease;

            var exportDir = SpeedupDirection.None;
            if (newExportSpeedup > exportSpeedup) exportDir = SpeedupDirection.Increase;
            else if (newExportSpeedup < exportSpeedup) exportDir = SpeedupDirection.Decrease;

            if (direction != SpeedupDirection.None || exportDir != SpeedupDirection.None)
            {
                SpeedupChanged?.Invoke(this, new SpeedupChangedEventArgs(direction, exportDir));
            }
        }

        public async Task ApplyTargetAsync(RevitViewDisplayItem view)
        {
            var elementId = view.ElementId;
            // A working view is provisioned for the picked view. If that fails, the picked view's
            // own id becomes the target. Categories are then cleared and reloaded for the new
            // target.
            var provisioning = await _workingViewProvisioningService.ProvisionAsync(elementId, -1, _logger, true);
            _targetViewId = provisioning.Success ? provisioning.WorkingViewId : elementId;
            Clear();
            await LoadCategoriesAsync();
            return;
        }

        public async Task ToggleItemIsolationAsync(object item)
        {
            if (item == null)
                return;

            // The comparison is by reference: the same object toggles isolation off, while a
            // different item replaces the current isolation.
            if (_isIsolationActive && _isolationItem == item)
            {
                ResetIsolation();
                return;
            }

            SetIsolationSelection(item);
            await IsolateSelectedAsync();
        }

        public async Task ToggleIsolationAsync()
        {
            // With isolation active this only resets it. Otherwise it isolates the selected
            // category, or does nothing if none is selected.
            if (_isIsolationActive)
            {
                ResetIsolation();
                return;
            }

            if (SelectedCategory == null)
                return;

            SetIsolationSelection(SelectedCategory);
            await IsolateSelectedAsync();
        }

        public async Task ViewMaterialsAsync()
        {
            if (_isolationItem == null)
                return;

            // The label is used in the error log and passed to the materials display.
            string filterLabel = _isolationItem switch
            {
                RevitCategoryDisplayItem => "Category",
                RevitFamilyDisplayItem => "Family",
                RevitFamilyTypeDisplayItem => "Family Type",
                _ => "Element"
            };

            // Family type ids are gathered by item kind: a family type gives itself, a family
            // gives its child types, and a category gives every type of every child family. Other
            // items leave the set empty, so no Revit query runs and empty lists are shown.
            var typeIdsToCollect = new HashSet<long>();
            if (_isolationItem is RevitFamilyTypeDisplayItem ftItem)
            {
                typeIdsToCollect.Add(ftItem.FamilyTypeId);
            }
            else if (_isolationItem is RevitFamilyDisplayItem fItem)
            {
                foreach (var childType in fItem.Children)
                {
                    typeIdsToCollect.Add(childType.FamilyTypeId);
                }
            }
            else if (_isolationItem is RevitCategoryDisplayItem cItem)
            {
                foreach (var childFamily in cItem.Children)
                {
                    foreach (var childType in childFamily.Children)
                    {
                        typeIdsToCollect.Add(childType.FamilyTypeId);
                    }
                }
            }

            var elementIds = new List<long>();
            var materialNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (typeIdsToCollect.Count > 0)
            {
                try
                {
                    // Runs inside the Revit API context. Without an active UI document, both lists
                    // stay empty.
                    await _revitContextService.RunAsync(uiApp =>
                    {
                        var uiDoc = uiApp.ActiveUIDocument;
                        if (uiDoc == null) return;
                        var doc = uiDoc.Document;

                        // Falls back to InvalidElementId when there is no active view.
                        var activeViewId = uiDoc.ActiveView?.Id ?? ElementId.InvalidElementId;

                        // Keeps only non-type elements whose type id is in the collected set,
                        // storing their ids as long values.
                        elementIds = new FilteredElementCollector(doc, activeViewId)
                            .WhereElementIsNotElementType()
                            .Where(e => e.GetTypeId() is ElementId tid && tid != ElementId.InvalidElementId && typeIdsToCollect.Contains(tid.Value))
                            .Select(e => e.Id.Value)
                            .ToList();

                        // GetMaterialIds(false) leaves out paint materials. Names are deduplicated
                        // case-insensitively and blank names are skipped.
                        foreach (var matId in elementIds.SelectMany(id => doc.GetElement(new ElementId(id))?.GetMaterialIds(false) ?? new List<ElementId>()))
                        {
                            if (doc.GetElement(matId) is Material m && !string.IsNullOrWhiteSpace(m.Name))
                            {
                                materialNames.Add(m.Name);
                            }
                        }
                    });
                }
                catch (Exception ex)
                {
                    // The error is logged and not rethrown, so the method still shows whatever the
                    // lists hold, which may be empty or partial.
                    _logger.LogError(ex, "ViewMaterials: failed to collect materials for {Label}", filterLabel);
                }
            }

            // The result is displayed through the UI dispatcher at Background priority once
            // collection has finished.
            await UIThread.GetDispatcher().InvokeAsync(
                () => ShowMaterialsInRevit(elementIds, new List<string>(materialNames), filterLabel),
                System.Windows.Threading.DispatcherPriority.Background);
        }
    }
}
