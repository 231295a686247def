using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Revit.Utilities.Revit;
using Revit.Utilities.Visual;
using Turbolift.WarpClasses;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Helpers;
using UI.VisualLighting.Services;
using VisualRevitAddin.Core.Visual;
using Warp.Import;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// Session members no file declared: the file-version gate, the progress callback, the designer
/// session restore, the guided-export summary, the view look-ups of a page load, and the handlers
/// of the export socket and the multi-document guard.
/// </summary>
public sealed partial class ExportViewModel
{
    // ── Visual® file version gate ──

    /// <summary>The Visual® file version this build opens.</summary>
    private static string ExpectedVersion => WarpDesignerDocument.CurrentVersion;

    /// <summary>The design stored in the open project can be opened by this build.</summary>
    public bool IsVersionSupported => VersionGate.Evaluate(ExpectedVersion).IsSupported;

    /// <summary>The stored design's version text when this build cannot open it; null otherwise.</summary>
    public string? UnsupportedVisualFileVersion =>
        VersionGate.Evaluate(ExpectedVersion) is { IsSupported: false } verdict ? verdict.EffectiveVersionText : null;

    /// <summary>The loaded designer document (none: no stored design) brings the project's stored version to the gate.</summary>
    partial void OnDesignerDocumentChanged(WarpDesignerDocument? oldValue, WarpDesignerDocument? newValue) =>
        VersionGate.Publish(newValue?.Version);

    // ── Services the partial files read under their own names ──

    /// <summary>The materials page's side of the export (loads the designer's materials).</summary>
    private Lazy<IExportMaterialContext> _exportMaterialContext;
    private IExportMaterialContext _importMaterialService => _exportMaterialContext.Value;
    private IExportMaterialContext MaterialsViewModel => _exportMaterialContext.Value;

    /// <summary>The visibility page's side (reset when the document closes); null while no visibility page is registered.</summary>
    private Lazy<IExportVisibilityContext> _importControlService => new(() => _exportVisibilityContext);
    private Lazy<IExportVisibilityContext> _guidedExportSession => new(() => _exportVisibilityContext);

    /// <summary>The account's sign-in state guards the preference fetch against a logout.</summary>
    private AccountService _sessionLogoutGuard => _accountService;

    /// <summary>The host-view navigation of the reference view.</summary>
    private ExportReferenceViewCoordinator _designerCoordinator => _referenceViewCoordinator;

    /// <summary>The deferred activation of a load's pending working view.</summary>
    private WorkingViewProvisioningService _lateLoadService => _workingViewProvisioningService;

    private readonly ExportLoadDiagnostics _diagnostics = new();

    private VisualLaunchDialogService _visualLaunchDialog;

    /// <summary>Focus the export-view picker when the page has loaded (the active view changed under it).</summary>
    private bool focusExportViewSelectionOnInit;

    /// <summary>Set by the shell before a window close that must leave the host on the view it shows.</summary>
    public bool PreserveActiveViewOnWindowClose { get; set; }

    // ── Host-thread work ──

    private Task RunOnRevitThreadAsync(Action<UIApplication> work) => revit.RunAsync(work);

    private Task EnqueueRevitMainThreadWorkAsync(Action<UIApplication> work, string operation)
    {
        _logger.LogDebug("[REVIT] Queued {Operation}", operation);
        return revit.RunAsync(work);
    }

    private static void SafeFireAndForget(Task task, ILogger logger) => task.FireAndForget(logger, nameof(SafeFireAndForget));

    // ── Progress ──

    /// <summary>
    /// A progress callback for one export or import run: throttled, marshalled to the UI thread,
    /// and ignored once the run's generation is over.
    /// </summary>
    private Action<int, int> CreateProgressCallback()
    {
        int generation = _progressGeneration;
        long lastTick = 0;
        return (done, total) =>
        {
            if (generation != _progressGeneration || total <= 0)
                return;
            long now = Environment.TickCount64;
            if (done < total && now - Interlocked.Read(ref lastTick) < ProgressThrottleMs)
                return;
            Interlocked.Exchange(ref lastTick, now);
            double value = 100.0 * Math.Clamp(done, 0, total) / total;
            UIThread.GetDispatcher()?.InvokeAsync(() =>
            {
                if (generation != _progressGeneration)
                    return;
                IsExportProgress = true;
                ExportProgressValue = value;
            });
        };
    }

    // ── Reset, issue tracking, socket and guard ──

    /// <summary>Deletes the Visual® Lighting data of the scope's document (the settings page's reset).</summary>
    private Task OnResetRequestedAsync(VisualLightingStorageScope scope) => ResetVisualLightingDataAsync();

    /// <summary>The status notice starts from the page's current state.</summary>
    private void InitializeIssueTracking() => NotifyStatusNoticeChanged();

    private void OnCoreExportSocketPropertyChanged(object? sender, PropertyChangedEventArgs e) => NotifyStatusNoticeChanged();

    /// <summary>The guarded project changed: the page follows it (or drops the closed one).</summary>
    private void OnMultiDocumentGuardPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MultiDocumentStateGuard<ExportViewModel>.ActiveDocumentKey) || _multiDocumentGuard is null)
            return;
        if (_multiDocumentGuard.ActiveDocumentKey is { } key)
            ApplyActiveProjectDocument(key);
        else
            ResetForDocumentUnavailable();
    }

    /// <summary>The saved session state of the project is dropped (a discarded session).</summary>
    private void ClearSavedSessionState()
    {
        SessionCompletedFromStorage = false;
        HasSessionDocument = false;
        _savedExportViewId = -1;
        _savedExportDetailLevel = null;
        _activeSceneTracker.Clear();
    }

    /// <summary>After an import the imported design's default scene is the one shown.</summary>
    private void InitializeTrackerAfterImport(WarpDesignerDocument document)
    {
        if (document?.SceneDefinitions is not { Count: > 0 })
            return;
        var scene = Importer.ResolveDefaultScene(document);
        _activeSceneTracker.SetSelection(new[] { scene.Id }, includeRevit: false);
    }

    /// <summary>
    /// A page reload while a designer session runs: the card shows that session again (waiting for
    /// the designer, or opening it).
    /// </summary>
    private Task RestoreSessionFromDocumentAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        if (BridgeManager is not { } bridge)
            return Task.CompletedTask;
        CurrentState = bridge.IsDesignerConnected ? UIState.WaitingForCompletion : UIState.LaunchingDesigner;
        RefreshUI();
        return Task.CompletedTask;
    }

    // ── Guided export ──

    private void ResetGuidedExportWalkthrough()
    {
        IsGuidedExportWalkthroughComplete = false;
        IsGuidedExportSummaryMinimized = false;
        _guidedExportSummaryCards = Array.Empty<GuidedExportSummaryCard>();
        _guidedExportSummaryInfoIndex = 0;
    }

    /// <summary>Rebuilds the guided-export summary from the project page's choices once the walkthrough is done.</summary>
    private void RefreshGuidedExportSummaryIfComplete()
    {
        if (!IsGuidedExportWalkthroughComplete)
            return;
        var project = _exportProjectContext.Value;
        _guidedExportSummaryCards = new[]
        {
            new GuidedExportSummaryCard("View", SelectedView?.Name ?? "No view selected"),
            new GuidedExportSummaryCard("Design area",
                project.IsGuidedLevelsRoomsScope
                    ? $"{project.GuidedSelectedLevelCount} level(s), {project.GuidedSelectedRoomCount} room(s)"
                    : project.IsGuidedSectionBoxScope ? "Section box" : "Whole project"),
            new GuidedExportSummaryCard("Lights",
                $"{project.GuidedVisibleInstancesCount} of {project.GuidedTotalInstancesCount} fixture(s)"),
            new GuidedExportSummaryCard("Calculation zones",
                $"{project.GuidedCalcZoneExportedCount} exported, {project.GuidedCalcZoneLockedCount} locked"),
        };
        _guidedExportSummaryInfoIndex = Math.Min(_guidedExportSummaryInfoIndex, _guidedExportSummaryCards.Count - 1);
    }

    // ── View look-ups of a page load (host thread) ──

    /// <summary>The analysis view with this id when it still shows results; null otherwise.</summary>
    private static View3D? ResolveResumableAnalysisView(Document doc, long viewId) =>
        viewId >= 0
        && doc.GetElement(RevitIdHelper.FromLong(viewId)) is View3D view
        && VisualLightingViewHelper.ClassifyView(view) == VisualLightingViewKind.AnalysisResultView
            ? view
            : null;

    /// <summary>The host's active 3D view when it can be exported, else the view picked in the drop-down; null when neither.</summary>
    private static View? ResolveActiveView(Document doc, long existingSelectionId)
    {
        if (doc.ActiveView is View3D { IsTemplate: false } active
            && VisualLightingViewHelper.ClassifyView(active) != VisualLightingViewKind.Unsupported)
            return active;
        return existingSelectionId >= 0 ? doc.GetElement(RevitIdHelper.FromLong(existingSelectionId)) as View : null;
    }

    /// <summary>Reloads the view drop-down with <paramref name="viewId"/> to be selected.</summary>
    private void LoadExportViews(long viewId)
    {
        _savedExportViewId = viewId;
        RefreshExportPanelComboBoxes();
    }

    /// <summary>
    /// Works out (on the host thread) what the export view needs: its detail level and phase as the
    /// page chose them, whether they differ, and writes them in one transaction when they do.
    /// </summary>
    private void PrepareExportViewSettings(
        UIApplication app,
        long exportViewId,
        string? detailLevel,
        long? effectivePhaseId,
        string? phaseName,
        ref bool lodDiffers,
        ref bool lodApplied,
        ref ViewDetailLevel targetLevel,
        ref bool phaseDiffers,
        ref bool phaseApplied,
        ref long desiredPhaseId,
        ref string? desiredPhaseName)
    {
        var document = app.ActiveUIDocument?.Document;
        if (document?.GetElement(RevitIdHelper.FromLong(exportViewId)) is not View view)
            return;

        targetLevel = ExportViewSettingsService.ParseDetailLevel(detailLevel);
        lodDiffers = view.DetailLevel != targetLevel
            && !UI.VisualLighting.Services.Native.RevitSelectedDetailLevelService.IsCustom(view);

        bool usePhasing = UsePhasing && effectivePhaseId.HasValue;
        if (usePhasing && document.GetElement(RevitIdHelper.FromLong(effectivePhaseId!.Value)) is not Phase)
            throw new InvalidOperationException("The selected export phase is no longer present in the Revit document.");
        desiredPhaseId = usePhasing ? effectivePhaseId!.Value : -1;
        desiredPhaseName = phaseName;
        phaseDiffers = desiredPhaseId > PhasingParameters.ViewPhaseSentinelId
            && view.LookupParameter(PhasingParameters.ViewPhase)?.AsElementId()?.Value != desiredPhaseId;

        if (!lodDiffers && !phaseDiffers)
            return;

        using var tx = new Transaction(document, "Visual: Apply export settings");
        tx.Start();
        if (lodDiffers)
        {
            _viewSettings.Apply(document, view, detailLevel ?? string.Empty);
            lodApplied = true;
        }
        if (phaseDiffers)
        {
            view.LookupParameter(PhasingParameters.ViewPhase)?.Set(new ElementId(desiredPhaseId));
            phaseApplied = true;
        }
        tx.Commit();
    }

    // ── Already-running failure actions ──

    /// <summary>Ends the other Visual® Lighting session (asked first), then launches again.</summary>
    [RelayCommand]
    private Task EndOtherVisualSessionAsync() => ForceCloseExistingVisualLightingSessionAsync(CancellationToken.None);
}
