using System.Threading;

namespace UI.VisualLighting.Features.Project.ViewModels;

/// <summary>
/// Versions the luminaire schedule's loads: a newer load makes an older one stale, and the catalog is
/// remembered as loaded for one project-data version.
/// </summary>
internal sealed class FixtureLoadCoordinator
{
    private long _loadVersion;
    private long _catalogDataVersion = -1;

    /// <summary>Starts a load and returns its version.</summary>
    public long BeginLoad() => Interlocked.Increment(ref _loadVersion);

    public bool IsStale(long loadVersion) => loadVersion != Interlocked.Read(ref _loadVersion);

    /// <summary>The catalog now reflects the project data of this version.</summary>
    public void MarkCatalogLoaded(long dataVersion) => Interlocked.Exchange(ref _catalogDataVersion, dataVersion);

    public bool IsCatalogLoaded(long dataVersion) => Interlocked.Read(ref _catalogDataVersion) == dataVersion;

    /// <summary>Forgets the loaded catalog and makes any running load stale.</summary>
    public void Reset()
    {
        Interlocked.Increment(ref _loadVersion);
        Interlocked.Exchange(ref _catalogDataVersion, -1);
    }
}
