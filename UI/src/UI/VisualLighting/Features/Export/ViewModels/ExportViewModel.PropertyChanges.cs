/*
 * These handlers react to property changes on the export page. They turn view, detail level, phase
 * and phase filter selections into asynchronous calls against the Revit view, and they refresh
 * status text, navigation and dependent bindings. Most view handlers return early while
 * _suppressViewChangedCallback is set or no view is selected, so programmatic updates do not push
 * back into the model. Model work runs fire-and-forget with _logger, so a failure is logged
 * instead of reaching the property setter.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using System.Windows.Media;
using Turbolift.WarpClasses;
using UI.VisualLighting.Common.Items;

using UI.VisualLighting.Features.Settings.Interfaces;
using UI.VisualLighting.Helpers;
using TaskExtensions = UI.VisualLighting.Helpers.TaskExtensions;
using UI.VisualLighting.Services.Interfaces;
using UI.VisualLighting.Services.ViewManagement;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Features.Export.ViewModels
{
    /// <summary>
    /// ViewModel for the Export page.
    /// </summary>
    public sealed partial class ExportViewModel : ObservableObject, IRequiresExternalEventInit, IExportReferenceViewStateSync, IPhasingPolicyContext, IVisualLightingDataReset, IHostDocumentClosingHandler
    {
        #region OBSERVABLE STATE
        [ObservableProperty]
        private bool _isGuidedExportWalkthroughComplete;

        [ObservableProperty]
        private bool _isGuidedExportSummaryMinimized;

        /// <summary>
        /// Setting this also raises a change for ShowProgressBar, so the bar's visibility follows
        /// the glow state without a separate notification.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ShowProgressBar))]
        private bool _isGlowActive;

        /// <summary>
        /// Each change also raises ProgressBarValue, so bindings to that value refresh as export
        /// progress updates.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ProgressBarValue))]
        private double _exportProgressValue;

        [ObservableProperty]
        private bool _sendToDesignerYet;
        #endregion

        #region MVVM Property Changed Partial Methods
        #region WELCOME GATE LIFECYCLE
        partial void OnRequiresWelcomeGateChanged(bool value)
        {
            NotifyWelcomeNoticeChanged();
        }
        #endregion

        partial void OnSelectedViewChanged(ViewItem? value)
        {
            // A null value or a suppressed callback ends here, so a programmatic reselection does
            // not trigger model work.
            if (value == null || _suppressViewChangedCallback)
                return;

            // Separator rows cannot be selected, so the previous selection is put back instead.
            if (value.IsSeparator)
            {
                RestoreSelectedViewAfterRejectedSelection();
                return;
            }

            // When the active view is not a working view, prompt before applying the selection.
            if (UiService.IsActiveViewNotWorkingView)
            {
                // The selection goes to the prompting task and is not applied here; any exception
                // from that task goes to _logger.
                TaskExtensions.FireAndForget(
                    PromptThenApplyViewSelectionAsync(value),
                    _logger, nameof(PromptThenApplyViewSelectionAsync));
                return;
            }

            ApplyViewSelection(value);
        }

        partial void OnSelectedDetailLevelChanged(string? value)
        {
            if (value == null || _suppressViewChangedCallback || SelectedView == null)
                return;

            // The id is read now, so the task targets the view that was active when the level
            // changed.
            long viewId = ActiveWorkingViewId;
            TaskExtensions.FireAndForget(ViewService.ApplyDetailLevelAsync(viewId, value), _logger, nameof(ViewService.ApplyDetailLevelAsync));
        }

        partial void OnSelectedPhaseChanged(PhaseItem? value)
        {
            if (value == null || _suppressViewChangedCallback || SelectedView == null)
                return;

            // Capture the ids before rebuilding the final phases.
            long viewId   = ActiveWorkingViewId;
            // The phase id is read before BuildFinalPhases rebuilds the final phase list, and it
            // is then passed to the view update.
            long phaseId  = value.PhaseId;
            BuildFinalPhases();

            // Let the UI update the demolished checkbox hint to match the new phase.
            OnPropertyChanged(nameof(IsDemolishedEnabled));
            OnPropertyChanged(nameof(DemolishedDescription));

            TaskExtensions.FireAndForget(ApplySelectedExportPhaseToViewAsync(viewId, phaseId),
                _logger, nameof(ApplySelectedExportPhaseToViewAsync));
        }

        partial void OnSelectedPhaseFilterChanged(string? value)
        {
            // This notification comes before the early return, so HideDemolishedForExport
            // refreshes on every filter change, including null or suppressed ones.
            OnPropertyChanged(nameof(HideDemolishedForExport));

            if (!UsePhasing || value == null || _suppressViewChangedCallback || SelectedView == null)
                return;

            // The literal "Show All" gives false; any other filter name gives true and filters the
            // view.
            bool filterBefore = value != "Show All";
            long viewId = ActiveWorkingViewId;
            TaskExtensions.FireAndForget(ApplySelectedExportPhaseFilterToViewAsync(viewId, filterBefore),
                _logger, nameof(ApplySelectedExportPhaseFilterToViewAsync));
        }

        partial void OnHasSavedDesignerDocumentChanged(bool value)
        {
            // A change to the saved designer document state tells the export lifecycle service,
            // whether the value is true or false.
            ExportLifecycleService.NotifyAfterViewSwitch();
        }

        partial void OnSelectedFinalPhaseChanged(PhaseItem? value)
        {
        }
        #endregion

        #region EXPORT PROPERTIES
        partial void OnImportStateChanged(ImportState value)
        {
            UpdateNavPagesEnabled();
        }
        partial void OnDesignerDocumentChanged(WarpDesignerDocument? value)
        {
            BuildExportSceneItems(value);
        }
        partial void OnIsGuidedExportWalkthroughCompleteChanged(bool value)
        {
            // When the walkthrough is marked incomplete, the summary is expanded again.
            if (!value)
                IsGuidedExportSummaryMinimized = false;

            // Only these two exact walkthrough prompts are replaced with the launch card text; any
            // other status is left as it is.
            if (StatusText == "Open Visual® to start your lighting design\nNeed a walkthrough? Try our step-by-step guide" ||
                StatusText == "Open Visual® to start your lighting design\nReview your design walkthrough summary")
            {
                StatusText = LaunchCardStatusText;
            }
        }
        partial void OnIsLaunchInProgressChanged(bool value)
        {
            // Status text changes only in the Reset state when no welcome gate is required;
            // otherwise a launch start or end leaves it untouched.
            if (value &&
                CurrentState == UIState.Reset &&
                !RequiresWelcomeGate)
            {
                StatusText = "Starting Visual® Lighting";
            }
            else if (!value &&
                     CurrentState == UIState.Reset &&
                     !RequiresWelcomeGate)
            {
                StatusText = LaunchCardStatusText;
            }
        }
        #endregion

        #region VIEW SELECTION
        partial void OnIsRevitProjectAvailableChanged(bool value)
        {
            // When the project becomes unavailable, the sign-in success bar is hidden before the
            // navigation pages are re-evaluated.
            if (!value)
                ShowSignInSuccessInfoBar = false;

            UpdateNavPagesEnabled();
        }
        #endregion
    }
}
