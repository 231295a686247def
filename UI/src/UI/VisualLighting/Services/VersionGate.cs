using System;
using VisualRevitAddin.Core.Visual;

namespace UI.VisualLighting.Services;

/// <summary>
/// The Visual® file version of the design stored in the open project, and whether this build can
/// open it. A design stamped with a newer version than the one expected (or another major version)
/// is refused; an unstamped design counts as the default version.
/// </summary>
public static class VersionGate
{
    private static readonly object Gate = new();
    private static string? _storedVersionText;
    private static event EventHandler? VersionChanged;

    public static string? StoredVersionText
    {
        get { lock (Gate) return _storedVersionText; }
    }

    /// <summary>Records the stored design's version text (null when the project holds none) and tells the subscribers.</summary>
    public static void Publish(string? storedVersionText)
    {
        EventHandler? handlers;
        lock (Gate)
        {
            if (string.Equals(_storedVersionText, storedVersionText, StringComparison.Ordinal))
                return;
            _storedVersionText = storedVersionText;
            handlers = VersionChanged;
        }
        handlers?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>The verdict on the stored design's version against <paramref name="expectedVersion"/>.</summary>
    public static VisualFileVersionVerdict Evaluate(string expectedVersion) =>
        VisualFileVersionCompatibility.Evaluate(StoredVersionText, text => IsSupported(text, expectedVersion));

    /// <summary>Calls <paramref name="handler"/> each time the stored version changes, until the result is disposed.</summary>
    public static IDisposable SubscribeToVersionChanged(string expectedVersion, EventHandler handler)
    {
        lock (Gate) VersionChanged += handler;
        return new Subscription(handler);
    }

    private static bool IsSupported(string text, string expectedVersion) =>
        Version.TryParse(text, out var stored)
        && Version.TryParse(expectedVersion, out var expected)
        && stored.Major == expected.Major
        && stored <= expected;

    private sealed class Subscription(EventHandler handler) : IDisposable
    {
        private EventHandler? _handler = handler;

        public void Dispose()
        {
            var handler = System.Threading.Interlocked.Exchange(ref _handler, null);
            if (handler is not null)
                lock (Gate) VersionChanged -= handler;
        }
    }
}
