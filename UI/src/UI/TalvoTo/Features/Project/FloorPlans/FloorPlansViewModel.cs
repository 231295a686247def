/*
 * Drives a Revit floor plan panel that audits whether lighting fixtures are visible in the active
 * plan. RefreshAsync pulls a snapshot from FloorPlansAssistantService and copies it into
 * observable properties, collections and selections. When the user changes a view, elevation or
 * discipline selection, the matching command starts without being awaited, calls the service, and
 * then refreshes. IsBusy is shared by all of these paths. While it is true, the selection-changed
 * handlers do nothing, so the selections RefreshAsync assigns itself do not trigger further
 * service calls.
 */
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using UI.VisualLighting.Helpers;
using Wpf.Ui;
using Wpf.Ui.Controls;

namespace UI.TalvoTo.Features.Project.FloorPlans;

public sealed partial class FloorPlansViewModel : ObservableObject
{
    private readonly FloorPlansAssistantService _service;
    private readonly IContentDialogService _dialogService;
    /// <summary>
    /// Keyed by view id. Holds the first elevation row seen for a view when that row has no safety
    /// offset. Later refreshes of the same view put this stored row back in position 0, so that row
    /// keeps the values captured on the first refresh.
    /// </summary>
    private readonly Dictionary<long, FloorPlanElevationOption> _originalTopRangeByViewId = new();
    /// <summary>
    /// -1 means no view has been read yet. RefreshAsync keeps the previous elevation selection only
    /// when the new snapshot's view id equals this value.
    /// </summary>
    private long _activeFloorPlanViewId = -1;

    /// <summary>
    /// RefreshAsync replaces this collection instead of changing it in place. The generated setter
    /// therefore raises its notifications and re-evaluates the apply command.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedElevationCommand))]
    [NotifyPropertyChangedFor(nameof(HasElevations))]
    private ObservableCollection<FloorPlanElevationOption> _elevationOptions = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenSelectedFloorPlanCommand))]
    [NotifyPropertyChangedFor(nameof(HasFloorPlanViews))]
    private ObservableCollection<FloorPlanViewOption> _floorPlanViews = new();

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenSelectedFloorPlanCommand))]
    private FloorPlanViewOption? _selectedFloorPlanView;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedElevationCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedDisciplineCommand))]
    private FloorPlanElevationOption? _selectedElevation;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedDisciplineCommand))]
    private FloorPlanDisciplineOption? _selectedDiscipline;

    [ObservableProperty]
    private string _activeViewName = string.Empty;

    [ObservableProperty]
    private string _activeLevelName = string.Empty;

    /// <summary>
    /// Besides being shown, this text feeds IsNoNearbyLightingElevationsAvailable. Every flag that
    /// depends on that property must be notified when the message changes.
    /// </summary>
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
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedDisciplineCommand))]
    [NotifyPropertyChangedFor(nameof(HasNonElectricalDiscipline))]
    private bool _isFloorPlanActive;

    /// <summary>
    /// Set by every service-calling path. Toggling it re-evaluates all three selection commands and
    /// silences the selection-changed handlers.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedElevationCommand))]
    [NotifyCanExecuteChangedFor(nameof(ApplySelectedDisciplineCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenSelectedFloorPlanCommand))]
    private bool _isBusy;

    public FloorPlansViewModel(FloorPlansAssistantService service, IContentDialogService dialogService)
    {
        _service = service;
        _dialogService = dialogService;
        // Builds one option per ViewDiscipline enum value, labelled with the enum name.
        // RefreshAsync matches these labels against the CurrentDiscipline text from the snapshot.
        DisciplineOptions = new ObservableCollection<FloorPlanDisciplineOption>(
            Enum.GetValues(typeof(ViewDiscipline))
                .Cast<ViewDiscipline>()
                .Select(discipline => new FloorPlanDisciplineOption(discipline.ToString(), discipline)));
    }

    public ObservableCollection<FloorPlanDisciplineOption> DisciplineOptions { get; }
    public bool HasElevations => ElevationOptions.Count > 0;
    public bool HasFloorPlanViews => FloorPlanViews.Count > 0;
    /// <summary>
    /// Uses an exact ordinal comparison with the service's status text. Any difference in wording
    /// or case makes this false, which re-enables the three hint flags below.
    /// </summary>
    public bool IsNoNearbyLightingElevationsAvailable =>
        string.Equals(StatusMessage, "No nearby lighting elevations are available for this floor plan.", StringComparison.Ordinal);
    /// <summary>
    /// With 3 nearby fixtures and 0 visible, this is true and StatusSeverity becomes Warning. With
    /// 3 nearby and 1 visible, it is false.
    /// </summary>
    public bool HasNearbyLightsNotVisible => !IsNoNearbyLightingElevationsAvailable
        && NearbyFixtureCount > 0 && VisibleFixtureCount == 0;
    public bool HasNearbyLightsOutsideSelectedScenes => !IsNoNearbyLightingElevationsAvailable
        && NearbyFixtureCount > 0 && NearbyFixtureFromOtherScenesCount > 0;
    /// <summary>
    /// The comparison ignores case. An empty CurrentDiscipline counts as non-electrical while a
    /// floor plan is active.
    /// </summary>
    public bool HasNonElectricalDiscipline => !IsNoNearbyLightingElevationsAvailable
        && IsFloorPlanActive && !string.Equals(CurrentDiscipline, ViewDiscipline.Electrical.ToString(), StringComparison.OrdinalIgnoreCase);
    public InfoBarSeverity StatusSeverity => HasNearbyLightsNotVisible ? InfoBarSeverity.Warning : InfoBarSeverity.Informational;
    public string IntroTitle => "Floor Plan";
    public string IntroText => "Set active Plan View" + "\n" + "Adjust scene and view's setting to reveal hidden lights";
    public string ElevationCardTitle => "Lighting Elevation";
    public string ElevationCardDescription => "Select elevation offset to include desired lighting fixtures";
    public string DisciplineCardTitle => "Discipline";
    public string DisciplineCardDescription => "Select Electrical to review lighting fixtures";
    /// <summary>
    /// For view "Level 1 Lighting" on level "Level 1", the view name already contains the level, so
    /// it is shown alone. For view "Lighting Plan" on "Level 2", the result is "Lighting Plan -
    /// Level 2". A blank level name shows "No floor plan active".
    /// </summary>
    public string ActiveContextText => !IsFloorPlanActive || string.IsNullOrWhiteSpace(ActiveLevelName)
        ? "No floor plan active"
        : ActiveViewName.IndexOf(ActiveLevelName, StringComparison.OrdinalIgnoreCase) >= 0
            ? ActiveViewName
            : $"{ActiveViewName} - {ActiveLevelName}";

    public string CurrentDisciplineText => !string.IsNullOrWhiteSpace(CurrentDiscipline)
        ? $"Current discipline: {CurrentDiscipline}"
        : "Current discipline: Unknown";

    /// <summary>
    /// Picking a view in the list switches Revit to it. The IsBusy check stops the assignment made
    /// inside RefreshAsync from reopening the view in a loop.
    /// </summary>
    partial void OnSelectedFloorPlanViewChanged(FloorPlanViewOption? value)
    {
        if (IsBusy || value == null)
        {
            return;
        }

        OpenSelectedFloorPlanAsync().FireAndForget(null, nameof(OpenSelectedFloorPlanAsync));
    }

    /// <summary>
    /// Applies the chosen elevation as soon as it is picked, under the same busy and null rules as
    /// the view handler.
    /// </summary>
    partial void OnSelectedElevationChanged(FloorPlanElevationOption? value)
    {
        if (IsBusy || value == null)
        {
            return;
        }

        ApplySelectedElevationAsync().FireAndForget(null, nameof(ApplySelectedElevationAsync));
    }

    partial void OnSelectedDisciplineChanged(FloorPlanDisciplineOption? value)
    {
        if (IsBusy || value == null)
        {
            return;
        }

        ApplySelectedDisciplineAsync().FireAndForget(null, nameof(ApplySelectedDisciplineAsync));
    }

    /// <summary>
    /// ActiveContextText is computed from this property, so bindings need an explicit notification.
    /// </summary>
    partial void OnActiveViewNameChanged(string value)
    {
        OnPropertyChanged(nameof(ActiveContextText));
    }

    partial void OnActiveLevelNameChanged(string value)
    {
        OnPropertyChanged(nameof(ActiveContextText));
    }

    partial void OnCurrentDisciplineChanged(string value)
    {
        OnPropertyChanged(nameof(CurrentDisciplineText));
    }

    partial void OnIsFloorPlanActiveChanged(bool value)
    {
        OnPropertyChanged(nameof(ActiveContextText));
    }

    /// <summary>
    /// Always sets IsBusy back to false in its finally. When a command awaits this method, IsBusy
    /// is already false before the command's own finally runs.
    /// </summary>
    [RelayCommand]
    public async Task RefreshAsync()
    {
        IsBusy = true;
        try
        {
            FloorPlanElevationSnapshot snapshot = await _service.GetActiveFloorPlanElevationsAsync();
            // Read before _activeFloorPlanViewId is overwritten. The old selection is reused only
            // when the same view is still active; switching views starts from the first row.
            FloorPlanElevationOption? previousSelection = snapshot.ActiveViewId == _activeFloorPlanViewId
                ? SelectedElevation
                : null;

            _activeFloorPlanViewId = snapshot.ActiveViewId;
            IsFloorPlanActive = snapshot.IsFloorPlan;
            ActiveViewName = snapshot.ViewName;
            ActiveLevelName = snapshot.LevelName;
            StatusMessage = snapshot.StatusMessage;
            CurrentDiscipline = snapshot.CurrentDiscipline;
            NearbyFixtureCount = snapshot.NearbyFixtureCount;
            VisibleFixtureCount = snapshot.VisibleFixtureCount;
            NearbyFixtureFromOtherScenesCount = snapshot.NearbyFixtureFromOtherScenesCount;
            var elevations = snapshot.Elevations.ToList();
            // Only positive view ids are tracked. The first elevation row is treated as the view's
            // current range row.
            if (snapshot.ActiveViewId > 0)
            {
                FloorPlanElevationOption? currentSafetyRow = elevations.FirstOrDefault();
                // A first row with AddSafetyOffset set is neither stored nor replaced. For
                // example, if view 42 first reports a top row of 12 ft, a later refresh reporting
                // 15 ft still lists the stored 12 ft row.
                if (currentSafetyRow != null && !currentSafetyRow.AddSafetyOffset)
                {
                    if (!_originalTopRangeByViewId.TryGetValue(snapshot.ActiveViewId, out FloorPlanElevationOption? originalRange))
                    {
                        _originalTopRangeByViewId[snapshot.ActiveViewId] = currentSafetyRow;
                    }
                    else
                    {
                        elevations[0] = originalRange;
                    }
                }
            }
            ElevationOptions = new ObservableCollection<FloorPlanElevationOption>(elevations);
            FloorPlanViews = new ObservableCollection<FloorPlanViewOption>(snapshot.FloorPlanViews);

            // These three assignments run while IsBusy is still true, so their change handlers
            // return early and nothing is applied.
            SelectedElevation = FindElevationSelection(ElevationOptions, previousSelection);
            // Falls back to the first listed view when the active view is not in the list, or to
            // null when the list is empty.
            SelectedFloorPlanView = FloorPlanViews.FirstOrDefault(option => option.ViewId == snapshot.ActiveViewId)
                ?? FloorPlanViews.FirstOrDefault();
            // Uses the discipline whose label matches the view's current discipline, otherwise
            // Electrical, otherwise the first enum value.
            SelectedDiscipline = DisciplineOptions.FirstOrDefault(option =>
                     string.Equals(option.Label, CurrentDiscipline, StringComparison.OrdinalIgnoreCase))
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
    /// Returns null only when there are no options. Otherwise it returns the option matching the
    /// previous selection, or the first option if none matches.
    /// </summary>
    private static FloorPlanElevationOption? FindElevationSelection(
        IEnumerable<FloorPlanElevationOption> elevationOptions,
        FloorPlanElevationOption? previousSelection)
    {
        var elevationList = elevationOptions.ToList();

        if (previousSelection == null)
        {
            return elevationList.FirstOrDefault();
        }

        // A row matches when its safety flag is equal and its elevation is within 0.001 ft. For
        // example, 10.0005 against 10.0 matches, but 10.002 does not.
        return elevationList.FirstOrDefault(option =>
                   option.AddSafetyOffset == previousSelection.AddSafetyOffset &&
                   Math.Abs(option.ElevationFeet - previousSelection.ElevationFeet) < 0.001)
               ?? elevationList.FirstOrDefault();
    }

    private bool CanApplySelectedElevation()
    {
        return !IsBusy && SelectedElevation != null;
    }

    /// <summary>
    /// Changing discipline also requires an active floor plan. IsFloorPlanActive therefore
    /// re-notifies this command.
    /// </summary>
    private bool CanApplySelectedDiscipline()
    {
        return !IsBusy && SelectedDiscipline != null && IsFloorPlanActive;
    }

    private bool CanOpenSelectedFloorPlan()
    {
        return !IsBusy && SelectedFloorPlanView != null;
    }

    [RelayCommand(CanExecute = nameof(CanOpenSelectedFloorPlan))]
    private async Task OpenSelectedFloorPlanAsync()
    {
        if (SelectedFloorPlanView == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // This message is visible only briefly, because the refresh that follows replaces
            // StatusMessage with the snapshot's message.
            StatusMessage = await _service.SwitchToFloorPlanViewAsync(SelectedFloorPlanView.ViewId);
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplySelectedElevation))]
    private async Task ApplySelectedElevationAsync()
    {
        if (SelectedElevation == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // The elevation and safety flag are passed as stored on the selected row, which may be
            // the restored original row for this view.
            StatusMessage = await _service.ApplyElevationToActiveFloorPlanAsync(
                SelectedElevation.ElevationFeet,
                SelectedElevation.AddSafetyOffset);
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanApplySelectedDiscipline))]
    private async Task ApplySelectedDisciplineAsync()
    {
        if (SelectedDiscipline == null)
        {
            return;
        }

        IsBusy = true;
        try
        {
            // After the service call, the refresh reads CurrentDiscipline back from Revit, so the
            // selection reflects what was actually applied.
            StatusMessage = await _service.ApplyDisciplineToActiveFloorPlanAsync(SelectedDiscipline.Discipline);
            await RefreshAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Not tied to IsBusy. Its guard is the IsFloorPlanActive check below.
    /// </summary>
    [RelayCommand]
    private async Task CreateViewAsync()
    {
        if (!IsFloorPlanActive)
        {
            StatusMessage = "Open a floor plan view before creating a floor plan copy.";
            return;
        }

        // Defaults to the active view name, then to the selected view's label, then to "Floor
        // Plan".
        string defaultName = string.IsNullOrWhiteSpace(ActiveViewName)
            ? SelectedFloorPlanView?.Label ?? "Floor Plan"
            : ActiveViewName;

        // The dialog content is built in code. This TextBox is kept as a local so its text can be
        // read after the dialog closes.
        var viewNameInput = new System.Windows.Controls.TextBox
        {
            Text = defaultName,
            Margin = new System.Windows.Thickness(0, 4, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
        };

        var contentPanel = new System.Windows.Controls.StackPanel
        {
            MaxWidth = 340,
        };
        contentPanel.Children.Add(new System.Windows.Controls.TextBlock { Text = "View name" });
        contentPanel.Children.Add(viewNameInput);

        var dialog = new ContentDialog
        {
            Title = "Create Floor Plan View",
            Content = contentPanel,
            PrimaryButtonText = "Create",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            MaxWidth = 380,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        };

        // No cancellation token is passed. Any result other than the Create button, such as
        // Cancel, leaves the state unchanged.
        ContentDialogResult result = await _dialogService.ShowAsync(dialog, default);
        if (result != ContentDialogResult.Primary)
        {
            return;
        }

        // Surrounding spaces are removed. A name made only of spaces is rejected before the
        // service is called.
        string name = viewNameInput.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(name))
        {
            StatusMessage = "View name cannot be empty.";
            return;
        }

        IsBusy = true;
        try
        {
            var createResult = await _service.CreateViewFromActiveFloorPlanAsync(name);
            StatusMessage = createResult.Message;
            // A failed creation leaves its message on screen without refreshing. A successful one
            // refreshes, which replaces the message with the snapshot's status.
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
}
