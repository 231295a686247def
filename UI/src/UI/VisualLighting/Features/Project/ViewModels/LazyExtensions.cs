using System;

namespace UI.VisualLighting.Features.Project.ViewModels;

internal static class LazyExtensions
{
    /// <summary>The value of a lazy only when it was already made; reading it does not make it.</summary>
    public static bool TryGetValue<T>(this Lazy<T> lazy, out T value)
    {
        value = lazy is { IsValueCreated: true } ? lazy.Value : default;
        return lazy is { IsValueCreated: true };
    }
}
