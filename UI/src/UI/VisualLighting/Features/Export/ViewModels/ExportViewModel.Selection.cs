using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The export view, phase and scene choices: applying a picked view (or putting the last accepted
/// one back), the final-phase list, the export scene list and the view settings written to the host.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>The detail-level names the page offers.</summary>
    private static class Settings
    {
        public const string DetailLevelDefault = ExportViewSettingsService.DetailLevelDefault;
        public const string DetailLevelCoarse = ExportViewSettingsService.DetailLevelCoarse;
        public const string DetailLevelMedium = ExportViewSettingsService.DetailLevelMedium;
        public const string DetailLevelFine = ExportViewSettingsService.DetailLevelFine;
    }

    private ExportViewSettingsService _viewSettings;
    private ExportViewSettingsService ViewService => _viewSettings;
    private ExportViewSettingsService _selectedDetailLevelService => _viewSettings;

    /// <summary>The export view last accepted (applied); a rejected pick goes back to it.</summary>
    private ViewItem? _lastAcceptedView;

    /// <summary>Makes the picked view (a drop-down row or a host view) the export view and loads its settings.</summary>
    private void ApplyViewSelection(object? value)
    {
        var item = value switch
        {
            ViewItem row => row,
            View view => AvailableViews?.FirstOrDefault(v => v.ElementId == view.Id.Value),
            _ => null,
        };
        if (item is null || item.IsSeparator)
            return;

        _lastAcceptedView = item;
        _savedExportViewId = item.ElementId;
        if (!ReferenceEquals(SelectedView, item))
        {
            _suppressViewChangedCallback = true;
            try { SelectedView = item; }
            finally { _suppressViewChangedCallback = false; }
        }

        _initTask = LoadExportSettingsAsync(default);
    }

    /// <summary>Puts the last accepted export view back into the drop-down without applying it again.</summary>
    private void RestoreSelectedViewAfterRejectedSelection()
    {
        _suppressViewChangedCallback = true;
        try { SelectedView = _lastAcceptedView; }
        finally { _suppressViewChangedCallback = false; }
    }

    /// <summary>Asks before leaving the active view, then applies the pick (or restores the last one).</summary>
    private Task PromptThenApplyViewSelectionAsync(ViewItem value) => HandleProjectSelectionChangedAsync(value);

    /// <summary>The phases a demolition can be marked in: the selected phase and those after it.</summary>
    private void BuildFinalPhases()
    {
        var phases = AvailablePhases?.Where(p => p.PhaseId >= 0).ToList() ?? new();
        var start = SelectedPhase is null ? 0 : Math.Max(0, phases.FindIndex(p => p.PhaseId == SelectedPhase.PhaseId));
        var finals = phases.Skip(start).ToList();
        var keep = finals.FirstOrDefault(p => p.PhaseId == SelectedFinalPhase?.PhaseId);
        AvailableFinalPhases = new ObservableCollection<PhaseItem>(finals);
        SelectedFinalPhase = keep ?? finals.FirstOrDefault();
    }

    private Task ApplySelectedExportPhaseToViewAsync(long viewId, long phaseId) => _viewSettings.ApplyPhaseAsync(viewId, phaseId);

    private Task ApplySelectedExportPhaseFilterToViewAsync(long viewId, bool filterBefore) =>
        _viewSettings.ApplyPhaseFilterAsync(viewId, filterBefore);

    /// <summary>
    /// Lists the designer document's scenes for the export, checked as the scene selection in
    /// force says (all of them when there is none).
    /// </summary>
    private void BuildExportSceneItems(WarpDesignerDocument? document)
    {
        _suppressExportSceneChange = true;
        try
        {
            var items = new ObservableCollection<SceneCheckItem>(
                document?.SceneDefinitions?.Select(CreateExportSceneItem) ?? Enumerable.Empty<SceneCheckItem>());
            bool hasSelection = _activeSceneTracker.TryGetSelection(out var selectedIds, out _);
            foreach (var item in items)
                item.IsSelected = !hasSelection || selectedIds.Contains(item.Id);
            _exportSceneItems = items;
        }
        finally
        {
            _suppressExportSceneChange = false;
        }
    }

    /// <summary>A user's scene check change becomes the scene selection in force.</summary>
    private void OnExportSceneCheckChanged(SceneCheckItem item)
    {
        if (_suppressExportSceneChange || _exportSceneItems is null)
            return;

        _activeSceneTracker.SetSelection(
            _exportSceneItems.Where(i => i.IsSelected && !i.IsRevitScene).Select(i => i.Id),
            _exportSceneItems.Any(i => i.IsRevitScene && i.IsSelected));
    }
}
