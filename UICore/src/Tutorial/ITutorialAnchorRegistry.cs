using System.Windows;

namespace UICore.Tutorial;

/// <summary>Elements the tutorial can point at, registered by key as the views load.</summary>
public interface ITutorialAnchorRegistry
{
    event Action<string>? AnchorRegistered;
    void Register(string key, FrameworkElement element);
    void Unregister(string key, FrameworkElement element);
    bool TryGetAnchor(string? key, out FrameworkElement? element);
}
