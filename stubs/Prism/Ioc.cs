// Stand-in for Prism's container abstraction (Prism.Ioc): IContainerRegistry, IContainerProvider,
// ContainerLocator. The container hands on to Microsoft.Extensions.DependencyInjection; registrations may
// arrive after the first resolve (modules register late), so the provider is rebuilt when the collection
// has changed, and singletons are cached here so a rebuild keeps them. As Prism's DryIoc container does,
// a concrete class nobody registered is built on request, and so is such a class a constructor asks for.
using System.Collections.Concurrent;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerProvider
{
    object Resolve(Type type);
    object Resolve(Type type, string name);
}

public interface IContainerRegistry
{
    IContainerRegistry RegisterInstance(Type type, object instance);
    IContainerRegistry RegisterSingleton(Type from, Type to);
    IContainerRegistry RegisterSingleton(Type type, Func<object> factory);
    IContainerRegistry Register(Type from, Type to);
    IContainerRegistry Register(Type from, Type to, string name);
    IContainerRegistry Register(Type type, Func<object> factory);
    bool IsRegistered(Type type);
}

public interface IContainerExtension : IContainerProvider, IContainerRegistry
{
    void FinalizeExtension();
}

public static class ContainerLocator
{
    private static IContainerExtension current;
    public static IContainerProvider Container => current;
    public static IContainerExtension Current => current;
    public static void SetContainerExtension(IContainerExtension extension) => current = extension;
    public static void ResetContainer() => current = null;
}

public static class ContainerRegistryExtensions
{
    public static IContainerRegistry RegisterInstance<T>(this IContainerRegistry r, T instance) => r.RegisterInstance(typeof(T), instance);
    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry r) => r.RegisterSingleton(typeof(T), typeof(T));
    public static IContainerRegistry RegisterSingleton<TFrom, TTo>(this IContainerRegistry r) where TTo : TFrom => r.RegisterSingleton(typeof(TFrom), typeof(TTo));
    public static IContainerRegistry RegisterSingleton<T>(this IContainerRegistry r, Func<object> factory) => r.RegisterSingleton(typeof(T), factory);
    public static IContainerRegistry Register<T>(this IContainerRegistry r) => r.Register(typeof(T), typeof(T));
    public static IContainerRegistry Register<TFrom, TTo>(this IContainerRegistry r) where TTo : TFrom => r.Register(typeof(TFrom), typeof(TTo));
    public static IContainerRegistry Register<T>(this IContainerRegistry r, Func<object> factory) => r.Register(typeof(T), factory);
    public static bool IsRegistered<T>(this IContainerRegistry r) => r.IsRegistered(typeof(T));
}

public static class ContainerProviderExtensions
{
    public static T Resolve<T>(this IContainerProvider p) => (T)p.Resolve(typeof(T));
    public static T Resolve<T>(this IContainerProvider p, string name) => (T)p.Resolve(typeof(T), name);
}

/// <summary>The container: a service collection, rebuilt into a provider whenever registrations changed.</summary>
public class ServiceCollectionContainerExtension : IContainerExtension
{
    private readonly IServiceCollection services = new ServiceCollection();
    private readonly ConcurrentDictionary<Type, object> singletons = new();
    private readonly Dictionary<string, Type> named = new();
    private readonly object gate = new();
    private ServiceProvider provider;
    private bool dirty = true;

    public ServiceCollectionContainerExtension()
    {
        RegisterInstance(typeof(IContainerProvider), this);
        RegisterInstance(typeof(IContainerExtension), this);
    }

    private IContainerRegistry Add(ServiceDescriptor descriptor)
    {
        lock (gate)
        {
            services.Add(descriptor);
            dirty = true;
        }
        return this;
    }

    public IContainerRegistry RegisterInstance(Type type, object instance) => Add(ServiceDescriptor.Singleton(type, instance));

    public IContainerRegistry RegisterSingleton(Type from, Type to)
        => Add(ServiceDescriptor.Transient(from, _ => singletons.GetOrAdd(from, __ => Build(to))));

    public IContainerRegistry RegisterSingleton(Type type, Func<object> factory)
        => Add(ServiceDescriptor.Transient(type, _ => singletons.GetOrAdd(type, __ => factory())));

    public IContainerRegistry Register(Type from, Type to)
        => Add(ServiceDescriptor.Transient(from, _ => Build(to)));

    public IContainerRegistry Register(Type from, Type to, string name)
    {
        // The from type is ignored in this stub: the target is registered under its own type and
        // the name is mapped to it, whereas Prism registers it as from under that name.
        lock (gate) named[name] = to;
        return Register(to, to);
    }

    public IContainerRegistry Register(Type type, Func<object> factory) => Add(ServiceDescriptor.Transient(type, _ => factory()));

    public bool IsRegistered(Type type)
    {
        lock (gate) return services.Any(s => s.ServiceType == type);
    }

    public void FinalizeExtension() => GetProvider();

    private IServiceProvider GetProvider()
    {
        lock (gate)
        {
            if (dirty)
            {
                provider = services.BuildServiceProvider();
                dirty = false;
            }
            return provider;
        }
    }

    /// <summary>A registered type, else a concrete type built with its constructor's arguments resolved.</summary>
    public object Resolve(Type type)
    {
        var sp = GetProvider();
        var service = sp.GetService(type);
        if (service != null) return service;
        // An unregistered interface or abstract type throws InvalidOperationException in this
        // stub, where Prism wraps resolution failures in its ContainerResolutionException.
        if (type.IsAbstract || type.IsInterface)
            throw new InvalidOperationException($"No registration for {type.FullName}.");
        return Build(type);
    }

    /// <summary>
    /// Builds a concrete type through its longest public constructor whose arguments can all be had: registered,
    /// optional, or themselves concrete classes that can be built the same way.
    /// </summary>
    private object Build(Type type)
    {
        var sp = GetProvider();
        var known = sp.GetRequiredService<IServiceProviderIsService>();
        var ctor = FindConstructor(type, known, 0)
            ?? throw new InvalidOperationException($"No constructor of {type.FullName} has arguments the container can resolve.");
        return ctor.Invoke(ctor.GetParameters()
            .Select(p => known.IsService(p.ParameterType) ? sp.GetService(p.ParameterType)
                : p.HasDefaultValue ? p.DefaultValue : Build(p.ParameterType))
            .ToArray());
    }

    private static ConstructorInfo FindConstructor(Type type, IServiceProviderIsService known, int depth)
        => depth > 16 || !type.IsClass || type.IsAbstract || type == typeof(string) || typeof(Delegate).IsAssignableFrom(type)
            ? null
            : type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault(c => c.GetParameters()
                .All(p => known.IsService(p.ParameterType) || p.HasDefaultValue || FindConstructor(p.ParameterType, known, depth + 1) != null));

    public object Resolve(Type type, string name)
    {
        Type target;
        lock (gate)
        {
            // An unknown name likewise throws InvalidOperationException here rather than Prism's
            // ContainerResolutionException.
            if (!named.TryGetValue(name, out target))
                throw new InvalidOperationException($"Nothing is registered under the name '{name}'.");
        }
        return Resolve(target);
    }

    /// <summary>The type registered under a name (navigation targets, dialogs), or null.</summary>
    public Type GetNamedType(string name)
    {
        lock (gate) return named.TryGetValue(name, out var t) ? t : null;
    }
}
