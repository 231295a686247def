/*
 * Drives a floor plan panel that checks whether lighting fixtures near the active Revit view can
 * be seen. RefreshAsync pulls a snapshot from the assistant service and copies its counts, status
 * text and option lists into bindable properties. Changing the selected view, elevation or
 * discipline calls the service and then refreshes again. IsBusy is shared by these paths: while it
 * is true, the selection-change handlers ignore updates, so a refresh can reset selections without
 * sending them back to the service. A per-view cache keeps the first elevation option fixed to the
 * one seen on that view's first refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Helpers;
using WpfUi = Wpf.Ui.Controls;

namespace UI.VisualLighting.Features.Project.FloorPlans;

public sealed partial class FloorPlansViewModel : ObservableObject
{
    private readonly FloorPlansAssistantService _assistantService;
    private readonly Wpf.Ui.IContentDialogService _dialogService;
    /// <summary>
    /// Keyed by view id, this holds the first elevation option seen for a view when that option has
    /// no safety offset. Later refreshes show the stored option in place of whatever top option the
    /// service returns.
    /// </summary>
    private readonly Dictionary<long, FloorPlanElevationOption> _originalTopRangeByViewId = new();
    /// <summary>
    /// Starts at -1, so the first refresh treats its snapshot as a new view and drops any earlier
    /// elevation selection, unless the snapshot id is also -1.
    /// </summary>
    private long _activeFloorPlanViewId = -1;

    /// <summary>
    /// Holds one option per ViewDiscipline value, labelled with the enum name.
    /// IsCurrentDisciplineOption depends on that label matching the discipline text in the
    /// snapshot.
    /// </summary>
    public ObservableCollection<FloorPlanDisciplineOption> DisciplineOptions { get; } = new ObservableCollection<FloorPlanDisciplineOption>(Enum
        .GetValues(typeof(ViewDiscipline))
        .Cast<ViewDiscipline>()
        .Select(discipline => new FloorPlanDisciplineOption(discipline.ToString(), discipline)));

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasElevations))]
    private ObservableCollection<FloorPlanElevationOption> _elevationOptions = new();

    public bool HasElevations => ElevationOptions.Count > 0;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasFloorPlanViews))]
    private ObservableCollection<FloorPlanViewOption> _floorPlanViews = new();

    public bool HasFloorPlanViews => FloorPlanViews.Count > 0;

    [ObservableProperty]
    private FloorPlanViewOption _selectedFloorPlanView;

    [ObservableProperty]
    private FloorPlanElevationOption _selectedElevation;

    [ObservableProperty]
    private FloorPlanDisciplineOption _selectedDiscipline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNoNearbyLightingElevationsAvailable))]
    [NotifyPropertyChangedFor(nameof(HasNearbyLightsNotVisible))]
    [NotifyPropertyChangedFor(nameof(HasNearbyLightsOutsideSelectedScenes))]
    [NotifyPropertyChangedFor(nameof(HasNonElectricalDiscipline))]
    [NotifyPropertyChangedFor(nameof(StatusSeverity))]
    private string _statusMessage = "Open a floor plan view to audit lighting visibility.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNonElectricalDiscipline))]
    private string _currentDiscipline = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNearbyLightsNotVisible))]
    [NotifyPropertyChangedFor(nameof(HasNearbyLightsOutsideSelectedScenes))]
    [NotifyPropertyChangedFor(nameof(StatusSeverity))]
    private int _nearbyFixtureCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNearbyLightsNotVisible))]
    [NotifyPropertyChangedFor(nameof(StatusSeverity))]
    private int _visibleFixtureCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNearbyLightsOutsideSelectedScenes))]
    private int _nearbyFixtureFromOtherScenesCount;

    [ObservableProperty]
    private string _activeViewName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasNonElectricalDiscipline))]
    private bool _isFloorPlanActive;

    /// <summary>
    /// This is an exact ordinal text match, so the service's status string must stay identical to
    /// this literal. If either side changes, the flag stays false and no longer suppresses the
    /// three flags that check it.
    /// </summary>
    public bool IsNoNearbyLightingElevationsAvailable =>
        string.Equals(StatusMessage, "No nearby lighting elevations are available for this floor plan.", StringComparison.Ordinal);

    /// <summary>
    /// For example, 3 nearby and 0 visible gives true, which also makes StatusSeverity a warning. 3
    /// nearby and 1 visible gives false.
    /// </summary>
    public bool HasNearbyLightsNotVisible =>
        !IsNoNearbyLightingElevationsAvailable && NearbyFixtureCount > 0 && VisibleFixtureCount == 0;

    public bool HasNearbyLightsOutsideSelectedScenes =>
        !IsNoNearbyLightingElevationsAvailable && NearbyFixtureCount > 0 && NearbyFixtureFromOtherScenesCount > 0;

    /// <summary>
    /// The discipline is compared case-insensitively with the enum name for Electrical. An empty
    /// CurrentDiscipline on an active floor plan counts as non-electrical.
    /// </summary>
    public bool HasNonElectricalDiscipline =>
        !IsNoNearbyLightingElevationsAvailable &&
        IsFloorPlanActive &&
        !string.Equals(CurrentDiscipline, ViewDiscipline.Electrical.ToString(), StringComparison.OrdinalIgnoreCase);

    public WpfUi.InfoBarSeverity StatusSeverity =>
        HasNearbyLightsNotVisible
            ? WpfUi.InfoBarSeverity.Warning
            : WpfUi.InfoBarSeverity.Informational;

    public string IntroTitle => "Floor Plan";

    public string IntroText => "Set active Plan View\nAdjust scene and view's setting to reveal hidden lights";

    public string ElevationCardTitle => "Lighting Elevation";

    public string ElevationCardDescription => "Select elevation offset to include desired lighting fixtures";

    public string DisciplineCardTitle => "Discipline";

    public string DisciplineCardDescription => "Select Electrical to review lighting fixtures";

    [ObservableProperty]
    private bool _isBusy;

    public FloorPlansViewModel(FloorPlansAssistantService service, Wpf.Ui.IContentDialogService dialogService)
    {
        _assistantService = service;
        _dialogService = dialogService;
    }

    public async Task RefreshAsync()
    {
        // While this flag is set, assigning selections below does not trigger another apply. The
        // finally block clears it even if the service call throws.
        IsBusy = true;
        try
        {
            var snapshot = await _assistantService.GetActiveFloorPlanElevationsAsync();
            // The old elevation selection is carried over only when the snapshot is for the same
            // view. Switching views falls back to the first option.
            var previousSelection = snapshot.ActiveViewId == _activeFloorPlanViewId ? SelectedElevation : null;
            _activeFloorPlanViewId = snapshot.ActiveViewId;
            IsFloorPlanActive = snapshot.IsFloorPlan;
            ActiveViewName = snapshot.ViewName;
            StatusMessage = snapshot.StatusMessage;
            CurrentDiscipline = snapshot.CurrentDiscipline;
            NearbyFixtureCount = snapshot.NearbyFixtureCount;
            VisibleFixtureCount = snapshot.VisibleFixtureCount;
            NearbyFixtureFromOtherScenesCount = snapshot.NearbyFixtureFromOtherScenesCount;

            var elevations = snapshot.Elevations.ToList();
            if (snapshot.ActiveViewId > 0)
            {
                var topOption = elevations.FirstOrDefault();
                // Only an unoffset top option is cached. For example, if the first refresh of view
                // 42 lists 10 ft first, that option is stored. A later refresh that lists 12 ft
                // first has it replaced by the stored 10 ft option. A first option with a safety
                // offset is left as returned.
                if (topOption != null && !topOption.AddSafetyOffset)
                {
                    if (!_originalTopRangeByViewId.TryGetValue(snapshot.ActiveViewId, out var originalTopOption))
                    {
                        _originalTopRangeByViewId[snapshot.ActiveViewId] = topOption;
                    }
                    else
                    {
                        elevations[0] = originalTopOption;
                    }
                }
            }

            ElevationOptions = new ObservableCollection<FloorPlanElevationOption>(elevations);
            FloorPlanViews = new ObservableCollection<FloorPlanViewOption>(snapshot.FloorPlanViews);
            // The collections are assigned before the selections, so the selected items come from
            // the new lists.
            SelectedElevation = FindElevationSelection(ElevationOptions, previousSelection);
            SelectedFloorPlanView = FloorPlanViews.FirstOrDefault(option => option.ViewId == snapshot.ActiveViewId)
                ?? FloorPlanViews.FirstOrDefault();
            // Falls back from the snapshot's discipline to Electrical, then to the first enum
            // value.
            SelectedDiscipline = DisciplineOptions.FirstOrDefault(option => IsCurrentDisciplineOption(option))
                ?? DisciplineOptions.FirstOrDefault(option => option.Discipline == ViewDiscipline.Electrical)
                ?? DisciplineOptions.FirstOrDefault();
            OnPropertyChanged(nameof(HasElevations));
            OnPropertyChanged(nameof(HasFloorPlanViews));
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// An option matches when its offset flag is the same and its elevation is within 0.001 ft. For
    /// example, a previous 8.0 without offset matches 8.0004 without offset, but not 8.0 with
    /// offset. Otherwise the first option is used, and an empty list gives null.
    /// </summary>
    private static FloorPlanElevationOption FindElevationSelection(
        System.Collections.Generic.IEnumerable<FloorPlanElevationOption> elevationOptions,
        FloorPlanElevationOption previousSelection)
    {
        var options = elevationOptions.ToList();
        if (previousSelection == null)
        {
            return options.FirstOrDefault();
        }

        return options
            .FirstOrDefault(option =>
                option.AddSafetyOffset == previousSelection.AddSafetyOffset &&
                Math.Abs(option.ElevationFeet - previousSelection.ElevationFeet) < 0.001)
            ?? options.FirstOrDefault();
    }

    /// <summary>
    /// Skips changes made while busy, which includes RefreshAsync setting the selection, and skips
    /// null from a cleared list.
    /// </summary>
    partial void OnSelectedFloorPlanViewChanged(FloorPlanViewOption value)
    {
        if (IsBusy || value == null)
        {
            return;
        }

        // The task is not awaited, so the setter returns at once. The returned task is passed to
        // FireAndForget along with the method name.
        OpenSelectedFloorPlanAsync().FireAndForget(null, nameof(OpenSelectedFloorPlanAsync));
    }

    private async Task OpenSelectedFloorPlanAsync()
    {
        if (SelectedFloorPlanView == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The returned message is shown only briefly, because RefreshAsync then replaces
            // StatusMessage with the snapshot's status.
            StatusMessage = await _assistantService.SwitchToFloorPlanViewAsync(SelectedFloorPlanView.ViewId);
            // The nested RefreshAsync clears IsBusy in its own finally, before this method's
            // finally runs.
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    partial void OnSelectedElevationChanged(FloorPlanElevationOption value)
    {
        if (IsBusy || value == null)
        {
            return;
        }

        ApplySelectedElevationAsync().FireAndForget(null, nameof(ApplySelectedElevationAsync));
    }

    partial void OnSelectedDisciplineChanged(FloorPlanDisciplineOption value)
    {
        if (IsBusy || value == null)
        {
            return;
        }

        ApplySelectedDisciplineAsync().FireAndForget(null, nameof(ApplySelectedDisciplineAsync));
    }

    private async Task ApplySelectedElevationAsync()
    {
        if (SelectedElevation == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The follow-up refresh keeps this choice through FindElevationSelection, because the
            // view id has not changed.
            StatusMessage = await _assistantService.ApplyElevationToActiveFloorPlanAsync(
                SelectedElevation.ElevationFeet,
                SelectedElevation.AddSafetyOffset);
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task ApplySelectedDisciplineAsync()
    {
        if (SelectedDiscipline == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // After the refresh, the selection is matched again by CurrentDiscipline text, not by
            // the enum value sent here.
            StatusMessage = await _assistantService.ApplyDisciplineToActiveFloorPlanAsync(SelectedDiscipline.Discipline);
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CreateViewAsync()
    {
        // Reads the state from the last refresh, not the live view.
        if (!IsFloorPlanActive)
        {
            StatusMessage = "Open a floor plan view before creating a floor plan copy.";
            return;
        }

        // The suggested name uses the active view name first, then the selected view's label, then
        // "Floor Plan".
        var suggestedName = string.IsNullOrWhiteSpace(ActiveViewName)
            ? SelectedFloorPlanView?.Label ?? "Floor Plan"
            : ActiveViewName;
        var nameBox = new TextBox
        {
            Text = suggestedName,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch
        };

        var content = new StackPanel { MaxWidth = 340 };
        content.Children.Add(new TextBlock { Text = "View name" });
        content.Children.Add(nameBox);

        var dialog = new WpfUi.ContentDialog
        {
            Title = "Create Floor Plan View",
            Content = content,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = WpfUi.ContentDialogButton.Primary,
            MaxWidth = 380,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center
        };

        // Only the Create button continues. Cancelling or closing the dialog changes nothing.
        var result = await _dialogService.ShowAsync(dialog, System.Threading.CancellationToken.None);
        if (result != WpfUi.ContentDialogResult.Primary)
        {
            return;
        }

        // The name is trimmed, so a name made only of whitespace is rejected here instead of being
        // sent to the service.
        var viewName = nameBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(viewName))
        {
            StatusMessage = "View name cannot be empty.";
            return;
        }

        IsBusy = true;
        try
        {
            var createResult = await _assistantService.CreateViewFromActiveFloorPlanAsync(viewName);
            StatusMessage = createResult.Message;
            // The lists are refreshed only on success, so a failure message stays visible.
            if (createResult.Success)
            {
                await RefreshAsync();
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private bool IsCurrentDisciplineOption(FloorPlanDisciplineOption option)
    {
        // Matches the label to the snapshot's discipline text, ignoring case.
        return string.Equals(option.Label, CurrentDiscipline, StringComparison.OrdinalIgnoreCase);
    }
}
