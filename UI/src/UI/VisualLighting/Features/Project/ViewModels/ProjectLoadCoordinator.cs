using System;
using System.Threading;
using System.Threading.Tasks;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// A started project load: its version and the token cancelled when a newer load starts.
/// </summary>
internal readonly record struct ProjectLoadToken(int Version, CancellationToken Token)
{
    public bool IsCancellationRequested => Token.IsCancellationRequested;
}

/// <summary>
/// Orders the project page's loads: each load gets a version, a newer load makes older ones stale and
/// cancels them, and a completed load's shell snapshot arms the fast path of the next load. Also holds the
/// flags (under <see cref="Sync" />) that defer section loads while a project load runs.
/// </summary>
internal sealed class ProjectLoadCoordinator
{
    private readonly Func<ProjectShellLoadSnapshot> _currentShell;
    private CancellationTokenSource _cts = new();
    private int _loadVersion;

    public ProjectLoadCoordinator(Func<ProjectShellLoadSnapshot> currentShell)
    {
        _currentShell = currentShell;
    }

    public object Sync { get; } = new();

    /// <summary>A project load is running; section loads wait for it.</summary>
    public bool InProgress { get; set; }

    /// <summary>A load was requested while one was running; it is replayed when that one ends.</summary>
    public bool Retry { get; set; }

    /// <summary>The project load is deferred (e.g. while the floor plans assistant drives the page).</summary>
    public bool DeferredLoadPending { get; set; }

    public int LoadVersion => Volatile.Read(ref _loadVersion);

    /// <summary>The shell state of the last completed load; null when the fast path is disarmed.</summary>
    public ProjectShellLoadSnapshot? CompletedSnapshot { get; private set; }

    /// <summary>Starts a load: a new version, older loads cancelled.</summary>
    public ProjectLoadToken Begin()
    {
        var cts = new CancellationTokenSource();
        var old = Interlocked.Exchange(ref _cts, cts);
        old.Cancel();
        old.Dispose();
        lock (Sync)
            InProgress = true;
        return new ProjectLoadToken(Interlocked.Increment(ref _loadVersion), cts.Token);
    }

    /// <summary>Starts a load and returns only its version.</summary>
    public int BeginLoad() => Begin().Version;

    public bool IsCurrent(int version) => version == LoadVersion;

    public bool IsCurrent(ProjectLoadToken token) => token.Version == LoadVersion && !token.IsCancellationRequested;

    /// <summary>Ends the running load.</summary>
    public void EndLoad()
    {
        lock (Sync)
            InProgress = false;
    }

    /// <summary>Ends the load when it is still the current one.</summary>
    public void Commit(int version, ProjectLoadToken token)
    {
        if (IsCurrent(version) && !token.IsCancellationRequested)
            EndLoad();
    }

    /// <summary>A failed load ends and disarms the fast path, so the next load is a full one.</summary>
    public void AbortLoading(ProjectLoadToken token, Exception error)
    {
        CompletedSnapshot = null;
        if (token.Version == LoadVersion)
            EndLoad();
    }

    public void CancelCurrent() => _cts.Cancel();

    /// <summary>Makes every running load stale and disarms the fast path.</summary>
    public void Invalidate()
    {
        Interlocked.Increment(ref _loadVersion);
        _cts.Cancel();
        CompletedSnapshot = null;
    }

    public Task CaptureCompletedSnapshotAsync()
    {
        CompletedSnapshot = _currentShell();
        return Task.CompletedTask;
    }

    public void ArmFastPath(int version, ProjectShellLoadSnapshot snapshot)
    {
        if (IsCurrent(version))
            CompletedSnapshot = snapshot;
    }

    public void DisarmFastPath() => CompletedSnapshot = null;
}
