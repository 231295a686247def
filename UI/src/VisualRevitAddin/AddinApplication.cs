using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Features.Export.Interfaces;
using UI.VisualLighting.Services;
using VisualRevitAddin.Services;
using VisualRevitAddin.Core.Logging;
using Warp.BridgeCore.Models;

namespace VisualRevitAddin;

/// <summary>
/// The class the host loads (named in VisualRevitAddin.addin): checks that Visual's own styling
/// assemblies are the ones bound, sets up the services <see cref="Host"/> hands out (among them the
/// add-in's window, <see cref="AddinShell"/>), puts the window's button and the scene commands on the
/// ribbon, lets the host's idle ticks drive the add-in's work queues and routes the host's document and
/// view events (<see cref="Services.RevitHostEventRouter"/>).
/// </summary>
public sealed class AddinApplication : IExternalApplication
{
    public Result OnStartup(UIControlledApplication application)
    {
        AppDomain.CurrentDomain.AssemblyResolve += AddinDependencies.Resolve;
        AppDomain.CurrentDomain.AssemblyLoad += AddinDependencies.OnAssemblyLoad;
        try
        {
            // A foreign copy of the styling assemblies means Visual does not start this session.
            if (AddinDependencies.FindConflicts().Count > 0)
                return Result.Failed;
        }
        catch (Exception ex)
        {
            StartupLog.Write(LogLevel.Critical, ex, "Visual dependencies could not be checked");
            return Result.Failed;
        }

        var services = new ServiceCollection();
        // The add-in's own loggers write to the log the Log page shows.
        var observableLogger = new ObservableLogger();
        services.AddLogging(builder => builder.SetMinimumLevel(LogLevel.Debug).AddProvider(observableLogger));
        services.AddSingleton(observableLogger);
        services.AddSingleton(sp => new BridgeManagerService(sp.GetRequiredService<ObservableLogger>()));
        services.AddSingleton<RevitHelper>();
        services.AddSingleton<RibbonScenePanelService>();
        services.AddSingleton<ProjectDataCache>();
        services.AddSingleton<ActiveSceneTracker>();
        services.AddSingleton(sp => new ViewPresentationService(sp.GetRequiredService<ActiveSceneTracker>(), sp.GetRequiredService<AddinShell>().Appearance,
            sp.GetRequiredService<AddinShell>().DocumentSession, sp.GetRequiredService<ILogger<ViewPresentationService>>()));
        services.AddSingleton<AddinShell>();
        // The document session services the host event router calls (RevitHostEventRouter). The session is the shell's;
        // the Project view model joins the bounds sync once it is made.
        services.AddSingleton(sp => sp.GetRequiredService<AddinShell>().DocumentSession);
        services.AddSingleton<IExportProjectContext>(sp => sp.GetRequiredService<AddinShell>().Project);
        services.AddSingleton<IExportMaterialContext>(sp => sp.GetRequiredService<AddinShell>().Material);
        services.AddSingleton<RevitDocumentSessionHydrator>();
        services.AddSingleton(sp => new DocumentSessionResetService(sp.GetRequiredService<DocumentSessionService>(),
            sp.GetRequiredService<RevitDocumentSessionHydrator>(), sp.GetRequiredService<ProjectDataCache>(), () => sp.GetRequiredService<AddinShell>().DocumentViewModels));
        services.AddSingleton(sp => new ViewStateSyncService(() => sp.GetRequiredService<AddinShell>().CreatedProject));
        services.AddSingleton<UI.VisualLighting.Features.Settings.Interfaces.IVisualLightingDataReset>(sp => sp.GetRequiredService<AddinShell>().ExportViewModel);
        var provider = services.BuildServiceProvider();
        Host.Start(provider);
        AddinDependencies.Logger = provider.GetRequiredService<ILogger<AddinApplication>>();
        var loggerFactory = provider.GetRequiredService<ILoggerFactory>();
        Warp.Import.Importer.SetLogger(loggerFactory.CreateLogger("Warp.Import.Importer"));
        Warp.Import.AnalysisDisplayElementCache.SetLogger(loggerFactory.CreateLogger("Warp.Import.AnalysisDisplayElementCache"));

        RibbonManager.Create(application);
        RevitEventPump.Start();
        application.Idling += RevitEventPump.OnIdling;
        Subscribe(application, provider.GetRequiredService<AddinShell>().Events, true);
        return Result.Succeeded;
    }

    private static void Subscribe(UIControlledApplication application, RevitHostEventRouter router, bool subscribe)
    {
        var host = application.ControlledApplication;
        if (subscribe)
        {
            host.DocumentOpened += router.OnDocumentOpened;
            host.DocumentClosing += router.OnDocumentClosing;
            host.DocumentSavingAs += router.OnDocumentSavingAs;
            host.DocumentChanged += router.OnDocumentChanged;
            host.FailuresProcessing += router.OnFailuresProcessing;
            application.ApplicationClosing += router.OnApplicationClosing;
            application.Idling += router.OnIdling;
            application.ViewActivated += router.OnViewActivated;
        }
        else
        {
            host.DocumentOpened -= router.OnDocumentOpened;
            host.DocumentClosing -= router.OnDocumentClosing;
            host.DocumentSavingAs -= router.OnDocumentSavingAs;
            host.DocumentChanged -= router.OnDocumentChanged;
            host.FailuresProcessing -= router.OnFailuresProcessing;
            application.ApplicationClosing -= router.OnApplicationClosing;
            application.Idling -= router.OnIdling;
            application.ViewActivated -= router.OnViewActivated;
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.Idling -= RevitEventPump.OnIdling;
        if (Host.GetService<AddinShell>() is { } shell)
            Subscribe(application, shell.Events, false);
        RevitEventPump.StopAll();
        AppDomain.CurrentDomain.AssemblyResolve -= AddinDependencies.Resolve;
        AppDomain.CurrentDomain.AssemblyLoad -= AddinDependencies.OnAssemblyLoad;
        Host.Stop();
        return Result.Succeeded;
    }
}
