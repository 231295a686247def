using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using UI.VisualLighting.Services;
using VisualRevitAddin.Core.Logging;
using Warp.BridgeCore.Models;

namespace VisualRevitAddin;

/// <summary>
/// The class the host loads (named in VisualRevitAddin.addin): checks that Visual's own styling
/// assemblies are the ones bound, sets up the services <see cref="Host"/> hands out (among them the
/// add-in's window, <see cref="AddinShell"/>, made when its ribbon button is first clicked), puts the
/// window's button and the scene commands on the ribbon and lets the host's idle ticks drive the
/// add-in's work queues.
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
        services.AddLogging(builder => builder.SetMinimumLevel(LogLevel.Debug));
        services.AddSingleton<ObservableLogger>();
        services.AddSingleton(sp => new BridgeManagerService(sp.GetRequiredService<ObservableLogger>()));
        services.AddSingleton<RevitHelper>();
        services.AddSingleton<RibbonScenePanelService>();
        services.AddSingleton<ProjectDataCache>();
        services.AddSingleton<AddinShell>();
        // The document session services the host event router calls (RevitHostEventRouter). The session is the shell's;
        // The Project view model joins the bounds sync once it is built (issue 15).
        services.AddSingleton(sp => sp.GetRequiredService<AddinShell>().DocumentSession);
        services.AddSingleton<RevitDocumentSessionHydrator>();
        services.AddSingleton(sp => new DocumentSessionResetService(sp.GetRequiredService<DocumentSessionService>(),
            sp.GetRequiredService<RevitDocumentSessionHydrator>(), sp.GetRequiredService<ProjectDataCache>(), () => sp.GetRequiredService<AddinShell>().DocumentViewModels));
        services.AddSingleton(_ => new ViewStateSyncService(() => null));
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
        application.ViewActivated += OnViewActivated;
        return Result.Succeeded;
    }

    /// <summary>
    /// Lists the active document's scenes on the ribbon for the newly active view. (RevitHostEventRouter,
    /// which does this and more, is not in the build yet; see the notes.)
    /// </summary>
    private static void OnViewActivated(object? sender, Autodesk.Revit.UI.Events.ViewActivatedEventArgs e)
    {
        try
        {
            Host.GetService<RibbonScenePanelService>()?.RefreshForActivatedView(
                e.CurrentActiveView, VelreBex.Export.Exporter.GetVisualDesignerDocument(e.Document));
        }
        catch (Exception ex)
        {
            Host.GetService<ILogger<AddinApplication>>()?.LogError(ex, "Error in OnViewActivated");
        }
    }

    public Result OnShutdown(UIControlledApplication application)
    {
        application.Idling -= RevitEventPump.OnIdling;
        application.ViewActivated -= OnViewActivated;
        RevitEventPump.StopAll();
        AppDomain.CurrentDomain.AssemblyResolve -= AddinDependencies.Resolve;
        AppDomain.CurrentDomain.AssemblyLoad -= AddinDependencies.OnAssemblyLoad;
        Host.Stop();
        return Result.Succeeded;
    }
}
