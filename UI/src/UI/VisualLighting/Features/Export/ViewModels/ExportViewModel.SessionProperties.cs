/*
 * Holds the export view model's session and display state as observable fields. For each
 * [ObservableProperty] field, the MVVM Toolkit source generator creates a public property that
 * raises change notifications. Each NotifyPropertyChangedFor attribute also re-raises
 * notifications for a dependent property, so bindings computed from these values refresh together.
 * The import state, whether a session document exists, the saved design date and completion from
 * storage all feed the saved-data title and description.
 */
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UI.VisualLighting.Common.Items;
using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core;
using VisualRevitAddin.Core.Visual;
using Warp.BridgeCore.Models;
using Turbolift.WarpClasses;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {

        [ObservableProperty]
        private bool isPhaseFilterEnabled = true;

        /// <summary>
        /// Starts false; a change refreshes import availability and the saved-data group's enabled
        /// state, title and description.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsImportAvailable))]
        [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
        [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
        [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
        private bool hasSessionDocument;


        [ObservableProperty]
        private bool markDemolished;

        [ObservableProperty]
        private bool exportRevitLightingFixturesToVisualLighting;

        /// <summary>
        /// Only assigning a new collection re-notifies IsDemolishedEnabled and
        /// DemolishedDescription; adding or removing items in place does not, because only the
        /// generated setter raises them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsDemolishedEnabled))]
        [NotifyPropertyChangedFor(nameof(DemolishedDescription))]
        private ObservableCollection<PhaseItem> availableFinalPhases;

        [ObservableProperty]
        private PhaseItem selectedFinalPhase;

        /// <summary>
        /// Starts as None; a change re-notifies eight dependent properties covering the saved-data
        /// section, the lights and results buttons, the import page and import availability.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SavedDataSectionTitle))]
        [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
        [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
        [NotifyPropertyChangedFor(nameof(ShowLightsButton))]
        [NotifyPropertyChangedFor(nameof(ShowResultsButton))]
        [NotifyPropertyChangedFor(nameof(IsImportPageActive))]
        [NotifyPropertyChangedFor(nameof(IsImportAvailable))]
        [NotifyPropertyChangedFor(nameof(SavedDataGroupEnabled))]
        private ImportState importState = ImportState.None;

        /// <summary>
        /// Starts as the text "Not available" rather than null, and each change also re-notifies
        /// HasSavedDesignDate.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
        [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
        [NotifyPropertyChangedFor(nameof(HasSavedDesignDate))]
        private string savedDesignDateDisplay = "Not available";

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(SavedDataTitle))]
        [NotifyPropertyChangedFor(nameof(SavedDataDescription))]
        private bool sessionCompletedFromStorage;

        [ObservableProperty]
        private BridgeManager bridgeManager;

        /// <summary>
        /// ShowLightsButton and ShowResultsButton are re-notified from here and from ImportState,
        /// so both buttons refresh when either changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowLightsButton))]
        [NotifyPropertyChangedFor(nameof(ShowResultsButton))]
        private WarpDesignerDocument designerDocument;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(DisplayStatusText))]
        private string statusText;

        [ObservableProperty]
        private string titleText;

        /// <summary>
        /// This and DiscardVisible both re-notify ActionPanelVisible, so the panel refreshes when
        /// either flag changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActionPanelVisible))]
        private bool buttonVisible;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ActionPanelVisible))]
        private bool discardVisible;

        [ObservableProperty]
        private string discardText;

        [ObservableProperty]
        private string buttonText;

        [ObservableProperty]
        private bool cancelVisible;

        [ObservableProperty]
        private bool isGuidedExportActive = true;

    }
}
