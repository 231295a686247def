namespace Warp.Import;

/// <summary>
/// A document's cached view state: an entry per view, and the results drawn.
/// </summary>
internal sealed record DocumentSceneViewStateSnapshot(
    string DocumentKey,
    IReadOnlyDictionary<long, ViewCacheEntry> Entries,
    IReadOnlyCollection<long> ResultsDrawn);
