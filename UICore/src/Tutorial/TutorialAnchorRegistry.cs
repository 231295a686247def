/*
 * Maps string keys to WPF elements so tutorial steps can find the element to highlight. Register
 * overwrites any earlier element under a key and raises AnchorRegistered. Unregister removes the
 * entry only while the same element instance is still stored, so removing a replaced element does
 * not evict a newer registration under that key.
 */
using System.Windows;

namespace UICore.Tutorial;

/// <summary>
/// Concrete <see cref="ITutorialAnchorRegistry"/> backed by a plain dictionary.
/// </summary>
public class TutorialAnchorRegistry : ITutorialAnchorRegistry
{
    private readonly Dictionary<string, FrameworkElement> _anchors = new();

    /// <summary>Raised whenever an anchor is registered.</summary>
    public event Action<string>? AnchorRegistered;

    /// <inheritdoc />
    public void Register(string key, FrameworkElement element)
    {
        // Null or empty keys and null elements are ignored, and no event is raised for them.
        if (string.IsNullOrEmpty(key) || element is null) return;
        _anchors[key] = element;
        AnchorRegistered?.Invoke(key);
    }

    /// <inheritdoc />
    public void Unregister(string key, FrameworkElement element)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (_anchors.TryGetValue(key, out FrameworkElement? existing) && ReferenceEquals(existing, element))
            _anchors.Remove(key);
    }

    /// <inheritdoc />
    public bool TryGetAnchor(string? key, out FrameworkElement? element)
    {
        if (!string.IsNullOrEmpty(key) && _anchors.TryGetValue(key, out FrameworkElement? found))
        {
            element = found;
            return true;
        }

        element = null;
        return false;
    }
}
