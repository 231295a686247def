using System;
using UI.VisualLighting.Common.Licensing;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Features.Export.Services;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;
using Wpf.Ui;

namespace UI.VisualLighting.Features.Export.ViewModels;

/// <summary>
/// The services of the add-in window the export page works with (made when the window opens):
/// its dialogs and navigation, the project, materials and visibility pages' sides of the export
/// (resolved on first use), the licence card, the open document's session facts, the per-document
/// cache, the scene selection in force and the failure reporter.
/// </summary>
public sealed record ExportPageServices(
    IContentDialogService? ContentDialogs,
    INavigationService? Navigation,
    Lazy<IExportProjectContext> ProjectContext,
    Lazy<IExportMaterialContext> MaterialContext,
    IExportVisibilityContext? VisibilityContext,
    LicenseCardViewModel LicenseCard,
    IDocumentSessionService DocumentSession,
    ProjectDataCache ProjectData,
    ActiveSceneTracker SceneTracker,
    IExportCloudDiagnosticsReporter DiagnosticsReporter);
