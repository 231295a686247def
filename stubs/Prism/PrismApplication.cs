// Stand-in for Prism's WPF application base (Prism.DryIoc.PrismApplication): on start-up it makes the
// container (Microsoft.Extensions.DependencyInjection behind Prism.Ioc), registers Prism's services and the
// application's types, fills the module catalog, creates the shell, initializes the modules and shows the shell.
using System.Windows;
using Prism.Events;
using Prism.Ioc;
using Prism.Modularity;
using Prism.Mvvm;
using Prism.Regions;
using Prism.Services.Dialogs;

[assembly: System.Windows.Markup.XmlnsDefinition("http://prismlibrary.com/", "Prism.Mvvm")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://prismlibrary.com/", "Prism.Regions")]
[assembly: System.Windows.Markup.XmlnsDefinition("http://prismlibrary.com/", "Prism.Ioc")]
[assembly: System.Windows.Markup.XmlnsPrefix("http://prismlibrary.com/", "prism")]

namespace Prism.DryIoc;

public abstract class PrismApplication : Application
{
    private IModuleCatalog moduleCatalog;

    public IContainerProvider Container => ContainerLocator.Container;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Initialize();
    }

    protected virtual void Initialize()
    {
        var extension = CreateContainerExtension();
        ContainerLocator.SetContainerExtension(extension);
        ViewModelLocationProvider.SetDefaultViewModelFactory(t => extension.Resolve(t));

        moduleCatalog = CreateModuleCatalog();
        RegisterRequiredTypes(extension);
        RegisterTypes(extension);
        extension.FinalizeExtension();
        ConfigureModuleCatalog(moduleCatalog);

        var shell = CreateShell();
        if (shell != null)
        {
            RegionManager.SetRegionManager(shell, extension.Resolve<IRegionManager>());
            InitializeShell(shell);
        }

        InitializeModules();
        OnInitialized();
    }

    protected virtual IContainerExtension CreateContainerExtension() => new ServiceCollectionContainerExtension();

    protected virtual IModuleCatalog CreateModuleCatalog() => new ModuleCatalog();

    /// <summary>
    /// Only these five services are registered. Prism also registers its region adapters, region
    /// navigation services and dialog window type, and none of those are registered here.
    /// </summary>
    protected virtual void RegisterRequiredTypes(IContainerRegistry containerRegistry)
    {
        containerRegistry.RegisterInstance(moduleCatalog);
        containerRegistry.RegisterSingleton<IEventAggregator, EventAggregator>();
        containerRegistry.RegisterSingleton<IRegionManager, RegionManager>();
        containerRegistry.RegisterSingleton<IDialogService, DialogService>();
        containerRegistry.RegisterSingleton<IModuleManager, ModuleManager>();
    }

    protected abstract void RegisterTypes(IContainerRegistry containerRegistry);

    protected virtual void ConfigureModuleCatalog(IModuleCatalog moduleCatalog) { }

    protected abstract Window CreateShell();

    protected virtual void InitializeShell(Window shell) => MainWindow = shell;

    protected virtual void InitializeModules() => Container.Resolve<IModuleManager>().Run();

    protected virtual void OnInitialized() => MainWindow?.Show();
}
