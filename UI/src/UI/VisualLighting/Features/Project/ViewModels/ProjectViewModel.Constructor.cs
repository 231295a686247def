/*
 * Creates the project page's view model in two stages. The twenty-two service arguments go through
 * this(...) to the other constructor, which finishes first. The body then assigns the host pump,
 * the appearance service, the data cache, the section view models and the two result helpers.
 * Three child view models arrive as factories and are wrapped in Lazy, so none of them is built
 * while this view model is being built.
 */
using System;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Import.ViewModels;
using UI.VisualLighting.Features.Project.Application;
using UI.VisualLighting.Features.Project.Interfaces;
using UI.VisualLighting.Services;
using UI.VisualLighting.Services.Interfaces;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// The view model's one public constructor: Construction.cs's services (its constructor wires them) joined with what the other
/// partial files read and no constructor set — the host pump, appearance, project data cache, the child view models
/// of the sections (made on first use where the files read them through a Lazy) and the results' state.
/// </summary>
public sealed partial class ProjectViewModel
{
    /// <summary>
    /// The body's assignments run after the chained constructor has finished, and apart from
    /// projectDataCache none of the arguments is checked for null here.
    /// </summary>
    public ProjectViewModel(
        IViewLifecycleService viewLifecycleService,
        ILightingFixtureService lightingFixtureService,
        IFilterService filterService,
        IDiagnosticService diagnosticService,
        IViewComposer viewComposer,
        IProjectSyncService syncService,
        IScheduleService scheduleService,
        IFilterApplicationService filterApplicationService,
        IProjectDataRepository dataRepository,
        IProjectInitializationService initializationService,
        IProjectCalculationService calculationService,
        IProjectOverrideService projectOverrideService,
        IIndoorCalculationResultCache indoorResultCache,
        IModuleContextTeardown moduleContextTeardown,
        IDollhouseViewService dollhouseViewService,
        IDocumentSessionService documentSessionService,
        IProjectUnitServiceFactory projectUnitServiceFactory,
        IProjectNavigationService projectNavigationService,
        IProjectBoundsCoordinator boundsCoordinator,
        ISchedulingReport schedulingReport,
        IAnalysisRenderCoordinator analysisRenderCoordinator,
        ILogger<ProjectViewModel> logger,
        RevitEventPump revit,
        IAppearanceService appearanceService,
        ProjectDataCache projectDataCache,
        IProjectVisibilityContext visibilityVm,
        MaterialViewModel materialVm,
        IProjectScopeBoxContext scopeBoxVm,
        Func<ImportViewModel> importVm,
        Func<IProjectViewPageContext> viewPageVm,
        Func<IProjectSceneLuminaireContext> sceneLuminaireVm)
        : this(viewLifecycleService, lightingFixtureService, filterService, diagnosticService, viewComposer, syncService,
            scheduleService, filterApplicationService, dataRepository, initializationService, calculationService,
            projectOverrideService, indoorResultCache, moduleContextTeardown, dollhouseViewService, documentSessionService,
            projectUnitServiceFactory, projectNavigationService, boundsCoordinator, schedulingReport,
            analysisRenderCoordinator, logger)
    {
        // A null pump is kept as null, and the Application property then yields null instead of
        // creating a ProjectRevitApplication.
        _revit = revit;
        _appearanceService = appearanceService;
        // A caller that passes no cache gets a new ProjectDataCache, so this field is not null
        // once construction ends.
        _projectDataCache = projectDataCache ?? new ProjectDataCache();
        _visibilityVm = visibilityVm;
        _materialVm = materialVm;
        _scopeBoxVm = scopeBoxVm;
        // Lazy only keeps the factory here; the factory first runs when Value is read, and later
        // reads return that same instance.
        _importVm = new Lazy<ImportViewModel>(importVm);
        _viewPageVm = new Lazy<IProjectViewPageContext>(viewPageVm);
        _sceneLuminaireVm = new Lazy<IProjectSceneLuminaireContext>(sceneLuminaireVm);
        // These two helpers are created for each view model rather than injected; HasActiveFilter
        // reads _analysisSelection in the calculation results section.
        _analysisResultsCoordinator = new AnalysisResultsCoordinator();
        _analysisSelection = new AnalysisResultSelectionService();
    }
}
