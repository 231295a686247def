// Stand-in for Prism's modules (Prism.Modularity): IModule, IModuleCatalog, InitializationMode. Modules of
// the catalog are made by the container, register their types, then are initialized.
using Prism.Ioc;

namespace Prism.Modularity;

public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);
    void OnInitialized(IContainerProvider containerProvider);
}

public enum InitializationMode
{
    WhenAvailable,
    OnDemand
}

public interface IModuleInfo
{
    string ModuleName { get; }
    Type ModuleType { get; }
    InitializationMode InitializationMode { get; }
}

public class ModuleInfo : IModuleInfo
{
    public string ModuleName { get; init; }
    public Type ModuleType { get; init; }
    public InitializationMode InitializationMode { get; init; }
}

public interface IModuleCatalog
{
    IEnumerable<IModuleInfo> Modules { get; }
    IModuleCatalog AddModule(IModuleInfo moduleInfo);
}

public class ModuleCatalog : IModuleCatalog
{
    private readonly List<IModuleInfo> modules = new();
    public IEnumerable<IModuleInfo> Modules => modules;

    public IModuleCatalog AddModule(IModuleInfo moduleInfo)
    {
        // A repeated name throws InvalidOperationException here at once. Prism's catalog accepts
        // it and raises DuplicateModuleException when the catalog is validated.
        if (modules.Any(m => m.ModuleName == moduleInfo.ModuleName))
            throw new InvalidOperationException($"A module named {moduleInfo.ModuleName} is already in the catalog.");
        modules.Add(moduleInfo);
        return this;
    }
}

public static class ModuleCatalogExtensions
{
    public static IModuleCatalog AddModule<T>(this IModuleCatalog catalog, InitializationMode mode = InitializationMode.WhenAvailable) where T : IModule
        => catalog.AddModule(new ModuleInfo { ModuleName = typeof(T).Name, ModuleType = typeof(T), InitializationMode = mode });
}

public interface IModuleManager
{
    void Run();
    void LoadModule(string moduleName);
}

public class ModuleManager(IModuleCatalog catalog, IContainerExtension container) : IModuleManager
{
    private readonly HashSet<string> loaded = new();

    public void Run()
    {
        foreach (var m in catalog.Modules.Where(m => m.InitializationMode == InitializationMode.WhenAvailable).ToList())
            Load(m);
    }

    public void LoadModule(string moduleName)
    {
        // For an unknown name, Prism throws ModuleNotFoundException.
        var m = catalog.Modules.FirstOrDefault(x => x.ModuleName == moduleName)
            ?? throw new InvalidOperationException($"No module named {moduleName} in the catalog.");
        Load(m);
    }

    private void Load(IModuleInfo info)
    {
        if (!loaded.Add(info.ModuleName)) return;
        var module = (IModule)container.Resolve(info.ModuleType);
        module.RegisterTypes(container);
        module.OnInitialized(container);
    }
}
