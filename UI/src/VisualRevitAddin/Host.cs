using Microsoft.Extensions.DependencyInjection;

namespace VisualRevitAddin;

/// <summary>
/// The add-in's service container, set up once at start-up by <see cref="Application"/>; commands and
/// host event handlers take their services from here.
/// </summary>
public static class Host
{
    private static IServiceProvider? serviceProvider;

    public static void Start(IServiceProvider provider) => serviceProvider = provider;

    /// <summary>The registered service, or null when none of that type is registered or the host has not started.</summary>
    public static T GetService<T>() where T : class => serviceProvider?.GetService<T>()!;

    public static void Stop()
    {
        (serviceProvider as IDisposable)?.Dispose();
        serviceProvider = null;
    }
}
