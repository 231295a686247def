/*
 * Holds the observable state the Export panel binds to: the welcome-gate flag, Revit icons, view,
 * detail-level, phase and phase-filter choices, and whether a saved designer document exists. Each
 * private field is a CommunityToolkit.Mvvm backing field. The source generator turns it into a
 * public property, dropping the underscore and capitalising the name, whose setter raises
 * PropertyChanged only when the value changes. NotifyPropertyChangedFor attributes chain further
 * notifications, so setting RequiresWelcomeGate, SelectedView, SelectedPhase or
 * HasSavedDesignerDocument also refreshes each computed property they name. Nullable annotations
 * let the ImageSource?, ViewItem?, PhaseItem? and string? fields hold null.
 */
#nullable enable
using System.Collections.ObjectModel;
using System.ComponentModel; // PropertyChangedEventArgs
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media; // ImageSource
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using MessageBox = System.Windows.MessageBox;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using UI.VisualLighting.Services;
using UI.VisualLighting.Common;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Features.Settings.ViewModels;
using UI.VisualLighting.Features.Settings.Views;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>ViewModel for Export panel (MVVM implementation).</summary>
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {

        // STYLING (XAML-bound UI property): Tracks whether the 'Logged In' message chip is currently displayed.
        [ObservableProperty]
        private bool _isShowingLoggedInMessage;

        // ── Welcome / locked gate ─────────────────────────────────────────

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

        // ── Revit UI icon (title bar) ─────────────────────────────────────

        [ObservableProperty]
        private ImageSource? _revitIconSource;

        /// <summary>
        /// Revit title-bar / panel icon as WPF <see cref="ImageSource"/>.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _revitLargeIconSource;

        // ── View selection ────────────────────────────────────────────────

        /// <summary>
        /// Available views filtered from the target document.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ViewItem> _availableViews = new();

        // STYLING (XAML-bound UI property): True while a view switch is in progress.
        [ObservableProperty]
        private bool _isViewSwitching;

        /// <summary>
        /// Currently selected view.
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

        // ── Detail level ──────────────────────────────────────────────────

        /// <summary>
        /// Available detail level options ('Default', 'Coarse', 'Medium', 'Fine').
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _availableDetailLevels = new()
        {
            Settings.DetailLevelDefault,
            Settings.DetailLevelCoarse,
            Settings.DetailLevelMedium,
            Settings.DetailLevelFine
        };

        /// <summary>
        /// Generated as IsDetailLevelEnabled and false until assigned. It chains no other
        /// notifications, so when it flips, only bindings to this property itself refresh.
        /// </summary>
        [ObservableProperty]
        private bool _isDetailLevelEnabled;

        /// <summary>
        /// Generated as DetailLevelDisabledReason, and null is a valid value. Nothing links it to
        /// IsDetailLevelEnabled, so the two must be set separately to stay consistent.
        /// </summary>
        [ObservableProperty]
        private string? _detailLevelDisabledReason;

        // ── Phase ─────────────────────────────────────────────────────────

        /// <summary>
        /// Available phases in the document.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<PhaseItem> _availablePhases = new();

        /// <summary>
        /// Currently selected Phase.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SelectedPhaseId))]
        [NotifyPropertyChangedFor(nameof(EffectiveSessionPhaseId))]
        private PhaseItem? _selectedPhase;

        /// <summary>
        /// Generated as IsPhaseEnabled and false by default. It follows the detail-level pair and
        /// raises no dependent notifications. Changing it leaves SelectedPhase alone and does not
        /// refresh SelectedPhaseId or EffectiveSessionPhaseId.
        /// </summary>
        [ObservableProperty]
        private bool _isPhaseEnabled;

        /// <summary>
        /// Generated as PhaseDisabledReason and nullable. It is independent of IsPhaseEnabled, so
        /// setting one never updates the other.
        /// </summary>
        [ObservableProperty]
        private string? _phaseDisabledReason;

        // ── Phase filter ──────────────────────────────────────────────────

        [ObservableProperty]
        private ObservableCollection<string> _availablePhaseFilters = new();

        /// <summary>
        /// Generated as SelectedPhaseFilter. It starts null, and AvailablePhaseFilters starts
        /// empty, so no filter is chosen until the collection is filled and a value is assigned.
        /// Unlike SelectedPhase, changing it raises no chained notifications.
        /// </summary>
        [ObservableProperty]
        private string? _selectedPhaseFilter;

        // STYLING (XAML-bound UI property): True when a saved designer document exists.
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ExportViewEnabled))]
        [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
        [NotifyPropertyChangedFor(nameof(PhasingOptionsEnabled))]
        [NotifyPropertyChangedFor(nameof(IsDemolishedEnabled))]
        [NotifyPropertyChangedFor(nameof(DemolishedDescription))]
        private bool _hasSavedDesignerDocument;
    }
}
