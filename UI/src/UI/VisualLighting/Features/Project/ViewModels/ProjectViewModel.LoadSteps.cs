using System;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The load steps of LoadAsync (ProjectViewModel.Load) that no file declared: the host-thread runner of a
/// load step, the scene operation's cancellation, and the small state the load keeps between its steps.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Suppresses the view load of <see cref="SelectedView" /> while the list is set by code.</summary>
    private bool _suppressViewChange;

    /// <summary>The view the running load opened on (-1: no active view).</summary>
    private long initial_view = -1;

    /// <summary>Calculation zones drawn by the last analysis display (reset by a project load).</summary>
    private int _totalZones;

    /// <summary>An import that asked to open a project once the shell is loaded; a new load forgets it.</summary>
    private string _pendingImportAutoOpenProjectId;
    private int _pendingImportAutoOpenDeferredUntilVersion;

    /// <summary>
    /// Runs a load step on the host's API thread unless <paramref name="token" /> is cancelled; a
    /// cancelled step is skipped and a failing step is logged under <paramref name="operation" /> and
    /// rethrown to the load.
    /// </summary>
    private Task RunRevitSceneLoadAsync(Action step, CancellationToken token, string operation) =>
        RunRevitSceneLoadAsync(() => { step(); return Task.CompletedTask; }, token, operation);

    private async Task RunRevitSceneLoadAsync(Func<Task> step, CancellationToken token, string operation)
    {
        if (token.IsCancellationRequested) return;
        Task inner = null;
        try
        {
            await _revit.RunAsync(_ => { if (!token.IsCancellationRequested) inner = step(); }, token);
            if (inner != null) await inner;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[Load] {Operation} failed.", operation);
            throw;
        }
    }

    /// <summary>Starts a scene operation: the previous one still running is cancelled.</summary>
    private CancellationToken BeginLoadOperation()
    {
        _cancellationTokens.CancelAndDispose("SceneOperation");
        return _cancellationTokens.GetOrCreate("SceneOperation").Token;
    }

    /// <summary>Runs <paramref name="read" /> on the host's API thread against the active UI document.</summary>
    private Task<T> RunOnRevitContextAsync<T>(Func<UIDocument, T> read) =>
        _revit.RunAsync(app => read(app.ActiveUIDocument));

    /// <summary>The same for a read that itself completes later; its result is awaited.</summary>
    private async Task<T> RunOnRevitContextAsync<T>(Func<UIDocument, Task<T>> read) =>
        await (await _revit.RunAsync(app => read(app.ActiveUIDocument)));

    /// <summary>The length unit the project displays (read from the document's units on load).</summary>
    private readonly ProjectLengthUnits _units = new();

    private sealed class ProjectLengthUnits
    {
        public ForgeTypeId DisplayUnits { get; private set; } = UnitTypeId.Feet;

        public void Initialize(ForgeTypeId displayUnits) => DisplayUnits = displayUnits ?? UnitTypeId.Feet;
    }
}
