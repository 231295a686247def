using System;
using System.Threading;
using System.Threading.Tasks;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>Plain state, flags and small helpers the partial files read and no file declared.</summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Set while commands are rebuilt programmatically, so their handlers skip scene-bind feedback.</summary>
    private bool _suppressCommands;

    /// <summary>Set while the phase list is changed programmatically, so the selection does not apply a phase.</summary>
    private bool _suppressPhaseChange;

    /// <summary>True once the page restored its persisted state on being shown.</summary>
    private bool _hasRestoredOnPageShown;

    /// <summary>True when the first page show must run a calculation instead of restoring stored data.</summary>
    private bool _needsInitialCalculation;

    /// <summary>Whether the open document held designer analysis data at the last load.</summary>
    private bool _hasSavedDesignerAnalysisData;

    /// <summary>Raised when the page hands the host selection back to the user for editing.</summary>
    public event Action? SelectionReleasedForEditing;

    /// <summary>Hiding fixtures of types without IES photometry follows the "hide generic photometry" preference.</summary>
    private bool _isFixtureHideFromNonPhotometricTypesEnabled => HideGenericPhotometry;

    private readonly SummaryVersionCounter _calculationVersions = new();

    /// <summary>Stamps the guided bounds-summary requests; the latest stamp is <see cref="SummaryVersionCounter.Summary" />.</summary>
    private SummaryVersionCounter CalculationVersionManager => _calculationVersions;

    private WorkflowState? _localWorkflowState;

    /// <summary>The workflow state of the open document's session (a page-local one while no document is active).</summary>
    private WorkflowState EnsureWorkflowState() =>
        _documentSessionService.Current?.Workflow ?? (_localWorkflowState ??= new WorkflowState());

    private void SetActiveSection(ProjectSection section) => CurrentSection = section;

    /// <summary>The guided level/room selection changed: its counts are shown in the guided summary.</summary>
    private void NotifyGuidedSelectionChanged() => NotifyGuidedDesignAreaSummaryChanged();

    private static void RunOnUiThread(Action action) => UIThread.InvokeAsync(action);

    private void FireAndForget(Task task) => task.FireAndForget(_logger, nameof(FireAndForget));

    /// <summary>"Fine tune" goes to the guided Section Box scope (the SelectSectionBoxScope command's work).</summary>
    private Task SwitchToSectionBoxAsync() => SelectSectionBoxScope();

    /// <summary>The save of the working view's bounds (committed to the view and read back).</summary>
    private Task<bool> ExecuteSaveViewAsync() => SaveViewBoundsAsync();

    /// <summary>Exchanges the contents of two collections (each keeps its identity, so bindings stay attached).</summary>
    private static void SwapObservableCollectionContents<T>(System.Collections.ObjectModel.ObservableCollection<T> first, System.Collections.ObjectModel.ObservableCollection<T> second)
    {
        var firstItems = new System.Collections.Generic.List<T>(first);
        first.Clear();
        foreach (var item in second)
            first.Add(item);
        second.Clear();
        foreach (var item in firstItems)
            second.Add(item);
    }

    /// <summary>The filter button and the reset button follow the page's filter state.</summary>
    private void SyncFilterButtonVisibility()
    {
        OnPropertyChanged(nameof(HasActiveFilter));
        OnPropertyChanged(nameof(ShowResetButton));
    }

    /// <summary>A Levels/Rooms selection replaces the calculation results' room/level selection and zone isolation.</summary>
    private void ClearAnalysisSelectionForLevelsRoomsSelection()
    {
        _analysisSelection.SelectedRoom = null;
        _analysisSelection.SelectedLevelId = null;
        _analysisSelection.IsZoneIsolated = false;
    }

    private readonly WorkingViewSectionBox _sectionBoxController_ = new();

    /// <summary>Whether the working view's section box is on (the view service's last live box).</summary>
    private WorkingViewSectionBox _sectionBoxController
    {
        get
        {
            _sectionBoxController_.IsSectionBoxActive = _viewService.CurrentBounds != null;
            return _sectionBoxController_;
        }
    }

    private sealed class WorkingViewSectionBox
    {
        public bool IsSectionBoxActive { get; set; }
    }

    /// <summary>A plain message to the user (the page's information dialogs).</summary>
    private static class DialogService
    {
        public static void ShowMessage(string message, string title) =>
            System.Windows.MessageBox.Show(message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
    }

    /// <summary>Reloads the page after a cancelled load asked for a retry.</summary>
    private Task ReloadAfterCancel() => LoadAsync();

    private ActiveDocumentRunner? _calcThreadInvoker;

    /// <summary>Runs a read of the active document on the host's API thread and returns its result.</summary>
    private ActiveDocumentRunner CalcThreadInvoker => _calcThreadInvoker ??= new ActiveDocumentRunner(() => _revit);

    private sealed class ActiveDocumentRunner(Func<RevitEventPump> pump)
    {
        public Task<T> RunAsync<T>(Func<Autodesk.Revit.DB.Document, T> work) =>
            pump().RunAsync(app => work(app.ActiveUIDocument?.Document));
    }

    /// <summary>A version stamp: each request takes the next one, and a result is applied only while it is the latest.</summary>
    private sealed class SummaryVersionCounter
    {
        private int _summary;

        public int Summary => Volatile.Read(ref _summary);

        public int NextVersion() => Interlocked.Increment(ref _summary);
    }
}
