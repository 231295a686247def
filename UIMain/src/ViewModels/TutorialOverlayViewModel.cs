using System;
using System.Linq;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Prism.Mvvm;
using Prism.Regions;
using UICore;
using UICore.CloudState;
using UICore.Events;
using UICore.Tutorial;

namespace UIMain.ViewModels;

/// <summary>
/// View model for the first-launch walkthrough overlay.
///
/// It owns the step pointer and the visibility flag; the overlay window only renders
/// whatever <see cref="CurrentStep"/> is and reports back via Next / Back / Skip.
///
/// The walkthrough starts by itself the first time the calculation engine reports ready, unless the
/// user has already seen it. <see cref="StartTutorialEvent"/> re-shows it at any time.
///
/// On entering a step its <see cref="TutorialStep.LeftTabTarget"/> / <see cref="TutorialStep.RightTabTarget"/> /
/// <see cref="TutorialStep.MainViewTarget"/> are requested into the layout regions, so the step's control
/// is on screen for the overlay to point at.
/// </summary>
public class TutorialOverlayViewModel : BindableBase
{
    private readonly UserAppSettings _settings;
    private readonly ITutorialAnchorRegistry _anchors;
    private readonly IEventAggregator _eventAggregator;
    private readonly IRegionManager _regionManager;
    private readonly ApplicationCloudState _cloudState;
    private readonly TutorialStep[] _steps;

    private int _stepIndex;
    private bool _isOpen;

    /// <summary>The navigable layout regions the next/back steps drive - left panel tabs, right panel tabs,
    /// and the central main-view switcher.</summary>
    private const string LeftPanelRegion = "LeftPanel";
    private const string RightPanelRegion = "Right";
    private const string MainViewRegion = "Main";

    /// <summary>
    /// Starts armed and is disarmed by the first ready signal, so the automatic start is attempted
    /// only once per instance.
    /// </summary>
    private bool _autoStartArmed = true;

    public TutorialOverlayViewModel(IEventAggregator eventAggregator, UserAppSettings settings,
        ITutorialAnchorRegistry anchors, IRegionManager regionManager = null, ApplicationCloudState cloudState = null)
    {
        _eventAggregator = eventAggregator;
        _settings = settings;
        _anchors = anchors;
        _regionManager = regionManager;
        _cloudState = cloudState;
        // Steps are copied into an array once; StepCount and range checks rely on it not changing.
        _steps = TutorialSteps.DesignerTour.ToArray();

        NextCommand = new DelegateCommand(GoNext);
        // ObservesProperty re-evaluates Back whenever StepIndex changes.
        BackCommand = new DelegateCommand(GoBack, () => _stepIndex > 0)
            .ObservesProperty(() => StepIndex);
        SkipCommand = new DelegateCommand(Dismiss);
        eventAggregator.GetEvent<StartTutorialEvent>().Subscribe(() => Start(forceReplay: true));
        eventAggregator.GetEvent<EngineReadyEvent>().Subscribe(OnEngineReady);
    }

    public DelegateCommand NextCommand { get; }
    public DelegateCommand BackCommand { get; }
    public DelegateCommand SkipCommand { get; }

    /// <summary>Raised whenever the current step (or its position) changes, so the view
    /// can re-measure the anchor and reposition the highlight and the card.</summary>
    public event EventHandler StepChanged;

    /// <summary>True while the overlay should be shown.</summary>
    public bool IsOpen
    {
        get => _isOpen;
        private set => SetProperty(ref _isOpen, value);
    }

    /// <summary>Zero-based index of the step currently displayed.</summary>
    public int StepIndex
    {
        get => _stepIndex;
        private set => SetProperty(ref _stepIndex, value);
    }

    /// <summary>The step currently displayed, or null when out of range.</summary>
    public TutorialStep CurrentStep =>
        _stepIndex >= 0 && _stepIndex < _steps.Length ? _steps[_stepIndex] : null;

    /// <summary>One-based step number, for the "Step x of n" display.</summary>
    public int StepNumber => _stepIndex + 1;

    /// <summary>Total number of steps in the tour.</summary>
    public int StepCount => _steps.Length;

    public bool IsLastStep => _stepIndex == _steps.Length - 1;
    public bool CanGoBack => _stepIndex > 0;

    private void OnEngineReady(bool ready)
    {
        // A not-ready signal leaves the trigger armed, so the later ready signal can still start
        // the tour.
        if (!ready || !_autoStartArmed) return;

        _autoStartArmed = false; // Fire at most once per launch, even if the calc engine reconnects.

        // Respect a returning user's existing flag - only first-time users get the tour.
        if (!_settings.HasSeenTutorial)
            ThreadHelper.InvokeIfNecessary(() => Start(forceReplay: false));
    }

    /// <summary>
    /// Begins (or restarts) the walkthrough from the first step. Called from <see cref="StartTutorialEvent"/>
    /// with <paramref name="forceReplay"/> true, and by the self-start path with it false
    /// (which is a no-op once the user has seen the tour).
    /// </summary>
    public void Start(bool forceReplay)
    {
        // The self-start path returns early for users who already saw the tour; a forced replay
        // always restarts from the first step.
        if (!forceReplay && _settings.HasSeenTutorial)
            return;

        StepIndex = 0;
        IsOpen = true;
        RaiseAllStepProperties();
    }

    private void GoNext()
    {
        // Next on the last step finishes the tour instead of moving past the end.
        if (IsLastStep)
        {
            Finish();
            return;
        }

        StepIndex++;
        RaiseAllStepProperties();
    }

    private void GoBack()
    {
        if (_stepIndex == 0)
            return;

        StepIndex--;
        RaiseAllStepProperties();
    }

    /// <summary>Completes the tour, records the one-shot flag and persists settings.</summary>
    private void Finish()
    {
        _settings.HasSeenTutorial = true;
        // Logs the step number at which the tour ended.
        _cloudState?.AddApplicationLog("TutorialCompleted", "Tutorial", StepNumber.ToString());
        _eventAggregator.GetEvent<RequestSaveUserSettingsEvent>().Publish();
        Close();
    }

    /// <summary>Closes the overlay and marks the tour as seen so it does not return unannounced.</summary>
    private void Dismiss()
    {
        _settings.HasSeenTutorial = true;
        _cloudState?.AddApplicationLog("TutorialSkipped", "Tutorial", StepNumber.ToString());
        _eventAggregator.GetEvent<RequestSaveUserSettingsEvent>().Publish();
        Close();
    }

    private void Close()
    {
        // Closing raises StepChanged so the view hides the highlight; the step index stays where
        // it was.
        IsOpen = false;
        RaiseStepChanged();
    }

    /// <summary>
    /// The framework element the current step points at, so the view can highlight it.
    /// Returns false when there is no current step or no anchor is registered for it.
    /// </summary>
    public bool TryGetCurrentAnchor(out FrameworkElement anchor)
    {
        var step = CurrentStep;
        if (step == null)
        {
            anchor = null;
            return false;
        }

        return _anchors.TryGetAnchor(step.AnchorKey, out anchor);
    }

    private void RaiseAllStepProperties()
    {
        // Regions are navigated before the change notifications so the target control is shown by
        // the time the view measures its anchor.
        ActivateStepTargets(CurrentStep);

        RaisePropertyChanged(nameof(CurrentStep));
        RaisePropertyChanged(nameof(StepNumber));
        RaisePropertyChanged(nameof(IsLastStep));
        RaisePropertyChanged(nameof(CanGoBack));
        BackCommand.RaiseCanExecuteChanged();
        RaiseStepChanged();
    }

    /// <summary>
    /// Navigates the shell layout to the control the step highlights: the left panel tab, the right
    /// panel tab, and the main view. Targets a step leaves empty, and regions that do not exist yet,
    /// are left untouched.
    /// </summary>
    private void ActivateStepTargets(TutorialStep step)
    {
        if (step == null || _regionManager == null)
            return;

        NavigateRegion(LeftPanelRegion, step.LeftTabTarget);
        NavigateRegion(RightPanelRegion, step.RightTabTarget);
        NavigateRegion(MainViewRegion, step.MainViewTarget);
    }

    private void NavigateRegion(string regionName, string target)
    {
        if (string.IsNullOrEmpty(target) || _regionManager == null)
            return;

        try
        {
            // Only regions that already exist can be navigated.
            if (_regionManager.Regions.ContainsRegionWithName(regionName))
                _regionManager.Regions[regionName].RequestNavigate(target);
        }
        catch
        {
            // Best-effort: a missing or mismatched region just leaves the layout as it was.
        }
    }

    private void RaiseStepChanged()
    {
        StepChanged?.Invoke(this, EventArgs.Empty);
    }
}
