using System;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Raises a re-entrancy flag for the length of a using block and restores the flag's previous
/// value when the block ends, so nested scopes leave an outer scope's flag set.
/// </summary>
public sealed class SuppressScope : IDisposable
{
    private readonly Action<bool> _set;
    private readonly bool _previous;
    private bool _disposed;

    private SuppressScope(Func<bool> get, Action<bool> set)
    {
        _set = set;
        _previous = get();
        _set(true);
    }

    public static SuppressScope Begin(Func<bool> suppressGet, Action<bool> suppressSet) => new(suppressGet, suppressSet);

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _set(_previous);
    }
}
