using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Export.ViewModels;

public sealed partial class ExportViewModel : ObservableObject,
    IRequiresExternalEventInit,
    IExportReferenceViewStateSync,
    IPhasingPolicyContext,
    IVisualLightingDataReset,
    IHostDocumentClosingHandler
{
    public bool ShowProgressBar => IsGlowActive && IsExportProgress;

    /// <summary>
    /// The bar is indeterminate whenever no export progress is being reported.
    /// </summary>
    public bool ProgressBarIsIndeterminate => !IsExportProgress;

    public double ProgressBarValue => ExportProgressValue;

    private string NoProjectStatusText =>
        "Experience fast, precise, and intuitive lighting design\n" +
        "Open your Revit project to get started";

    private string ProjectReadyStatusText =>
        IsGuidedExportWalkthroughComplete
            ? "Open Visual® to start your lighting design\nReview your design walkthrough summary"
            : "Open Visual® to start your lighting design\nNeed a walkthrough? Try our step-by-step guide";

    private string LaunchCardStatusText =>
        IsRevitProjectAvailable
            ? ProjectReadyStatusText
            : NoProjectStatusText;

    private string WelcomeGateStatusText =>
        osu.IsCheckingCachedSignIn
            ? "Welcome to Visual® Lighting\nGetting your lighting workspace ready"
            : "Welcome to Visual® Lighting\nSign in or create an account to get started";

    /// <summary>
    /// While the workspace is preparing, this replaces StatusText with a fixed text.
    /// </summary>
    public string DisplayStatusText =>
        IsPreparingWorkspace ? PreparingStatusText : StatusText;

    private string PreparingStatusText =>
        "Welcome to Visual® Lighting\nGetting your lighting workspace ready";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInAccountCard))]
    private bool _showSignInSuccessInfoBar;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSignInAccountCard))]
    private bool _signInCardDismissed;

    [ObservableProperty]
    private bool _isShowingLoggedInMessage;

    /// <summary>
    /// Every computed property that reads RequiresWelcomeGate must be listed here; without its
    /// attribute the view keeps the old value after the gate changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPreparingWorkspace))]
    [NotifyPropertyChangedFor(nameof(IsExpiredOrWelcomeGate))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowGlobeIcon))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    [NotifyPropertyChangedFor(nameof(StatusNotice))]
    [NotifyPropertyChangedFor(nameof(ShowAuthInfoBar))]
    [NotifyPropertyChangedFor(nameof(WelcomeNotice))]
    [NotifyPropertyChangedFor(nameof(ShowWelcomeAuthErrorBar))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowExportPreparationSection))]
    [NotifyPropertyChangedFor(nameof(ShowGuidedExportPreparationCard))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    private bool _requiresWelcomeGate;

    [ObservableProperty]
    private ImageSource? _revitIconSource;

    [ObservableProperty]
    private ImageSource? _revitLargeIconSource;

    [ObservableProperty]
    private ObservableCollection<ViewItem> _availableViews = [];

    [ObservableProperty]
    private bool _isViewSwitching;

    /// <summary>
    /// As with the welcome gate, each property that reads SelectedView needs an entry here so the
    /// action button and card states refresh on selection.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedExportView))]
    [NotifyPropertyChangedFor(nameof(IsCardClickable))]
    [NotifyPropertyChangedFor(nameof(IsActionButtonEnabled))]
    [NotifyPropertyChangedFor(nameof(ShowActionButton))]
    [NotifyPropertyChangedFor(nameof(IsGuidedExportActionEnabled))]
    [NotifyPropertyChangedFor(nameof(IsPreparingWorkspace))]
    [NotifyPropertyChangedFor(nameof(ActionButtonText))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonSpinner))]
    [NotifyPropertyChangedFor(nameof(ShowActionButtonIcon))]
    [NotifyPropertyChangedFor(nameof(ShowGlobeIcon))]
    private ViewItem? _selectedView;

    [ObservableProperty]
    private ObservableCollection<string> _availableDetailLevels = new(["Fine", "Medium", "Coarse"]);

    /// <summary>
    /// The default must match an entry in AvailableDetailLevels for the selection to display.
    /// </summary>
    [ObservableProperty]
    private string _selectedDetailLevel = "Medium";

    [ObservableProperty]
    private bool _isDetailLevelEnabled;

    [ObservableProperty]
    private string? _detailLevelDisabledReason;

    [ObservableProperty]
    private ObservableCollection<PhaseItem> _availablePhases = [];

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPhaseId))]
    [NotifyPropertyChangedFor(nameof(EffectiveSessionPhaseId))]
    private PhaseItem? _selectedPhase;

    [ObservableProperty]
    private bool _isPhaseEnabled;

    [ObservableProperty]
    private string? _phaseDisabledReason;

    /// <summary>
    /// Dependent properties are raised only when SetProperty reports a real change, so reassigning
    /// the same state notifies nothing. Any new property derived from ExportCards must be added to
    /// this list or bindings will go stale.
    /// </summary>
    private ExportViewModel.CardVisibilityState ExportCards
    {
        get => _exportCards;
        set
        {
            if (SetProperty(ref _exportCards, value))
            {
                OnPropertyChanged(nameof(ExportCardsVisibility));
                OnPropertyChanged(nameof(ExportCardsEnabled));
                OnPropertyChanged(nameof(PhasingOptionsEnabled));
                OnPropertyChanged(nameof(IsDemolishedEnabled));
                OnPropertyChanged(nameof(ExportViewEnabled));
                OnPropertyChanged(nameof(SavedDataGroupEnabled));
                OnPropertyChanged(nameof(AreNavPagesSafe));
            }
        }
    }

    /// <summary>
    /// This is always Visible. The cards are disabled through ExportCardsEnabled rather than
    /// hidden.
    /// </summary>
    public Visibility ExportCardsVisibility => Visibility.Visible;

    /// <summary>
    /// Both a Revit project and the Visible card state are required. Either one missing disables
    /// the cards.
    /// </summary>
    public bool ExportCardsEnabled =>
        IsRevitProjectAvailable && ExportCards == ExportViewModel.CardVisibilityState.Visible;

    /// <summary>
    /// Navigation is also blocked while the import page is active, even when the export cards are
    /// enabled.
    /// </summary>
    public bool AreNavPagesSafe =>
        ExportCardsEnabled && !IsImportPageActive;

    public bool IsStatusCard => !IsVisualLauncher;

    /// <summary>
    /// Lets callers re-raise AreNavPagesSafe when its inputs change outside the ExportCards setter.
    /// </summary>
    private void UpdateNavPagesEnabled() => OnPropertyChanged(nameof(AreNavPagesSafe));

    /// <summary>
    /// Hides all buttons and restores the default Discard label.
    /// </summary>
    private void ResetButtons()
    {
        ButtonVisible = false;
        CancelVisible = false;
        DiscardVisible = false;
        DiscardText = "Discard";
    }

}
