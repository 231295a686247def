using System;
using CommunityToolkit.Mvvm.ComponentModel;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The export page's derived properties that the other partial files name in their
/// [NotifyPropertyChangedFor] lists and CanExecute references: each reads only the states
/// whose change notifies it.
/// </summary>
public sealed partial class ExportViewModel
{
    /// <summary>The launch command's CanExecute; nothing sets it until a launch is offered.</summary>
    [ObservableProperty]
    private bool _isLaunchAvailable;

    private bool _guidedExportTipDismissed;

    /// <summary>The guided-export tip: signed in, the account card gone, a project open, the walkthrough not done.</summary>
    public bool ShowGuidedExportTip =>
        IsRevitProjectAvailable
        && !RequiresWelcomeGate
        && !ShowSignInAccountCard
        && !_guidedExportTipDismissed
        && !IsGuidedExportWalkthroughComplete;

    /// <summary>The preparation section (view, phase, detail level) once the guided walkthrough is done.</summary>
    public bool ShowExportPreparationSection =>
        IsRevitProjectAvailable
        && !RequiresWelcomeGate
        && CurrentState != UIState.Initializing
        && IsGuidedExportWalkthroughComplete;

    /// <summary>The guided preparation card that stands in for the section until the walkthrough is done.</summary>
    public bool ShowGuidedExportPreparationCard =>
        IsRevitProjectAvailable
        && !RequiresWelcomeGate
        && CurrentState != UIState.Initializing
        && !IsGuidedExportWalkthroughComplete;

    /// <summary>The guided card's action: a view is picked and nothing is launching.</summary>
    public bool IsGuidedExportActionEnabled =>
        ShowGuidedExportPreparationCard
        && IsVisualLauncher
        && HasSelectedExportView
        && !IsLaunchInProgress;

    /// <summary>A saved session can be imported: there is one, no import is under way, no session is running.</summary>
    public bool IsImportAvailable =>
        HasSessionDocument
        && ImportState == ImportState.None
        && !IsImportPageActive;

    /// <summary>An import is being previewed or applied.</summary>
    public bool IsImportPageActive =>
        ImportState is ImportState.Ready or ImportState.Applying
        || CurrentState == UIState.ImportingDesignerDoc;

    public string SavedDataSectionTitle =>
        ImportState == ImportState.Applied ? "Imported Design" : "Saved Design";

    public string SavedDataTitle =>
        ImportState == ImportState.Applied || SessionCompletedFromStorage
            ? "Design imported"
            : HasSessionDocument
                ? "Design ready to import"
                : HasSavedDesignDate ? "Saved design" : "No saved design";

    public string SavedDataDescription =>
        HasSavedDesignDate
            ? $"Last saved {SavedDesignDateDisplay}"
            : HasSessionDocument
                ? "A design from Visual® Lighting is waiting to be imported."
                : "Designs you send back from Visual® Lighting appear here.";

    /// <summary>The saved-data group is usable with a project open and no import page in front of it.</summary>
    public bool SavedDataGroupEnabled =>
        IsRevitProjectAvailable
        && (HasSavedDesignerDocument || HasSessionDocument)
        && !IsImportPageActive;

    public bool HasSavedDesignDate =>
        !string.IsNullOrEmpty(SavedDesignDateDisplay) && SavedDesignDateDisplay != "Not available";

    /// <summary>Demolished elements can be marked while there are final phases and the phasing is not yet fixed by a saved design.</summary>
    public bool IsDemolishedEnabled =>
        PhasingOptionsEnabled && AvailableFinalPhases is { Count: > 0 };

    public string DemolishedDescription =>
        HasSavedDesignerDocument
            ? "Fixed by the saved design."
            : AvailableFinalPhases is { Count: > 0 }
                ? "Show elements demolished in the selected phase."
                : "The project has no phases.";

    public bool ShowLightsButton =>
        DesignerDocument?.LuminaireInstances is { Count: > 0 } && ImportState != ImportState.Applying;

    public bool ShowResultsButton =>
        DesignerDocument?.CalcGrids is { Count: > 0 } && ImportState != ImportState.Applying;

    public long? SelectedPhaseId => SelectedPhase?.PhaseId;

    /// <summary>The phase the session exports in: the selected phase when it names one.</summary>
    public long? EffectiveSessionPhaseId => SelectedPhaseId is long id && id >= 0 ? id : null;

    /// <summary>The export view can be changed with a project open and no saved design bound to it.</summary>
    public bool ExportViewEnabled => IsRevitProjectAvailable && !HasSavedDesignerDocument;

    /// <summary>Phasing is fixed once a saved design exists.</summary>
    public bool PhasingOptionsEnabled => IsRevitProjectAvailable && !HasSavedDesignerDocument;

    /// <summary>Studio may be launched with a project open and no launch under way (the command itself checks the gates).</summary>
    private bool CanLaunchStudio() => IsRevitProjectAvailable && !IsLaunchInProgress;
}
