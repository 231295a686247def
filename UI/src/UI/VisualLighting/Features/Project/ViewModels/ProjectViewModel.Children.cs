using System;
using System.Collections.Generic;
using Revit.Utilities.Visual.ViewComposition;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The host pump, the settings and the child view models of the project page's sections that the partial
/// files read and no file declared. The child view models are made on first use where the files read
/// them through <c>.Value</c>.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>Runs work on the host's API thread (ExternalEvent).</summary>
    private RevitEventPump _revit;

    private RevitActionRunner _revitApi_;

    /// <summary>Queues host work without waiting (made on first use over <see cref="_revit" />).</summary>
    private RevitActionRunner _revitApi => _revitApi_ ??= new RevitActionRunner(() => _revit, _logger);

    private IAppearanceService _appearanceService;

    /// <summary>The cached project data (designer document, project info, active view) of the open document.</summary>
    private ProjectDataCache _projectDataCache = new();

    private IProjectVisibilityContext _visibilityVm;
    private MaterialViewModel _materialVm;
    private IProjectScopeBoxContext _scopeBoxVm;
    private Lazy<ImportViewModel> _importVm;
    private Lazy<IProjectViewPageContext> _viewPageVm;
    private Lazy<IProjectSceneLuminaireContext> _sceneLuminaireVm;

    /// <summary>The calculation results' lifecycle, result builds and guided zone counts.</summary>
    private Application.IAnalysisResultsCoordinator _analysisResultsCoordinator;

    /// <summary>The document's levels as the view composer reads them (last load).</summary>
    private List<ViewComposerLevelItem> _revitLevels = new();
}
