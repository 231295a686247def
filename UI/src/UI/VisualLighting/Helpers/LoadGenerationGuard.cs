using System.Threading;

namespace UI.VisualLighting.Helpers;

/// <summary>
/// Numbers loads so a load can tell that a newer one (or a document change) superseded it: every
/// <see cref="Begin"/> and <see cref="Invalidate"/> moves the generation on.
/// </summary>
public sealed class LoadGenerationGuard
{
    private int _generation;
    private int _begun;

    /// <summary>Starts a load; returns its generation.</summary>
    public int Begin() => _begun = Interlocked.Increment(ref _generation);

    /// <summary>Makes every running load stale.</summary>
    public void Invalidate() => Interlocked.Increment(ref _generation);

    /// <summary>True when the last load begun was invalidated since.</summary>
    public bool IsStale => Volatile.Read(ref _generation) != _begun;

    public bool IsCurrent(int generation) => Volatile.Read(ref _generation) == generation;
}
