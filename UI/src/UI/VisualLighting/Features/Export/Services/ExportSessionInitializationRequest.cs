/*
 * Holds one page load's steps; InitializeAsync runs the enter action, the designer load, the
 * settings load, then the exit action, skipping any step left null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Export.Services;

/// <summary>The steps of one export page load, handed to <see cref="ExportSessionCoordinator.InitializeAsync"/>.</summary>
public sealed class ExportSessionInitializationRequest
{
    public bool LoadDesignerDocument { get; init; }
    public Action? EnterInitializingState { get; init; }
    /// <summary>
    /// Runs only when LoadDesignerDocument is true; its token is cancelled once the settings
    /// timeout passes.
    /// </summary>
    public Func<CancellationToken, Task>? LoadDesignerDocumentAsync { get; init; }
    public Func<CancellationToken, Task>? LoadExportSettingsAsync { get; init; }
    public Action? ExitInitializingState { get; init; }
}
