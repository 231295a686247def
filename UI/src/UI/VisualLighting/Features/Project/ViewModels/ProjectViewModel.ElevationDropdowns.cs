using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Threading;
using UI.VisualLighting.Features.Project.Models;
using UI.VisualLighting.Helpers;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>The floor/ceiling dropdowns following the live section box (LevelsRoomsFilter.cs, GuidedSummary.cs) and the page's dispatcher.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>The WPF dispatcher the page's view model posts its UI work to.</summary>
    private Dispatcher Dispatcher => UIThread.GetDispatcher();

    private CeilingElevOption? SelectedCeiling => SelectedCeilingOption;

    private CeilingElevOption? SelectedFloor => SelectedFloorOption;

    /// <summary>
    /// Records the live section box height <paramref name="z" /> of the ceiling or floor and selects the dropdown's
    /// option of that elevation, when there is one, without starting another bounds update.
    /// </summary>
    private void SyncElevDropdownToLiveZ(ObservableCollection<CeilingElevOption> options, double z, bool isCeiling)
    {
        if (isCeiling)
            _liveSyncedCeilingZ = z;
        else
            _liveSyncedFloorZ = z;

        var match = options.FirstOrDefault(o => !o.IsHeader && !o.IsAuto && o.Value.HasValue && Math.Abs(o.Value.Value - z) < 1e-6);
        if (match == null)
            return;

        var previousSuppress = _suppressSectionBoxUpdate;
        _suppressSectionBoxUpdate = true;
        try
        {
            if (isCeiling)
                _selectedCeilingOption = match;
            else
                _selectedFloorOption = match;
        }
        finally
        {
            _suppressSectionBoxUpdate = previousSuppress;
        }
        OnPropertyChanged(isCeiling ? nameof(SelectedCeilingOption) : nameof(SelectedFloorOption));
    }

    /// <summary>Selects again, in the rebuilt ceiling list, the user's choice (auto or a value) or else the live-synced item.</summary>
    private void RestoreCeilingSelection() =>
        _selectedCeilingOption = FindElevSelection(CeilingOptions, _userCeilingChoiceIsAuto, _userCeilingChoiceValue, _liveSyncedCeilingItem);

    private void RestoreFloorSelection() =>
        _selectedFloorOption = FindElevSelection(FloorOptions, _userFloorChoiceIsAuto, _userFloorChoiceValue, _liveSyncedFloorItem);

    private static CeilingElevOption? FindElevSelection(
        ObservableCollection<CeilingElevOption> options, bool isAuto, double? value, CeilingElevOption? liveSynced)
    {
        if (isAuto)
            return options.FirstOrDefault(o => o.IsAuto);
        if (value.HasValue)
        {
            var chosen = options.FirstOrDefault(o => !o.IsHeader && !o.IsAuto && o.Value.HasValue && Math.Abs(o.Value.Value - value.Value) < 1e-6);
            if (chosen != null)
                return chosen;
        }
        return liveSynced != null && options.Contains(liveSynced) ? liveSynced : null;
    }
}
