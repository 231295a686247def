using System.Collections.Concurrent;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace UI.VisualLighting.Services;

/// <summary>What <see cref="ProjectDataCache"/> keeps per document.</summary>
public enum ProjectDataKind
{
    DesignerDocument,
    Phases,
    SelectableViews,
}

/// <summary>
/// Values read from the host's documents that are costly to read again (the stored designer
/// document, phases, selectable views), kept per document until the document changes; and the
/// active view id. <see cref="Version"/> counts the invalidations, so readers can tell stale copies.
/// </summary>
public sealed class ProjectDataCache
{
    private readonly ConcurrentDictionary<(Document Document, ProjectDataKind Kind), object?> entries = new();
    private long version;
    private long activeViewId = -1;

    public long Version => Interlocked.Read(ref version);

    public long ActiveViewId => Interlocked.Read(ref activeViewId);

    public void SetActiveViewId(long viewId) => Interlocked.Exchange(ref activeViewId, viewId);

    /// <summary>The cached value of that kind for the document, fetched (and kept) when there is none.</summary>
    public T GetOrFetch<T>(Document document, ProjectDataKind kind, Func<T> fetch) =>
        (T)entries.GetOrAdd((document, kind), _ => fetch())!;

    /// <summary>A committed change to a document drops what was cached for it.</summary>
    public void OnDocumentChanged(DocumentChangedEventArgs e)
    {
        var document = e.GetDocument();
        foreach (var key in entries.Keys.Where(k => ReferenceEquals(k.Document, document)).ToList())
            entries.TryRemove(key, out _);
        Interlocked.Increment(ref version);
    }

    private ProjectInfo? projectInfo;

    /// <summary>The project information read for the open project, or null before it is read.</summary>
    public ProjectInfo? GetProjectInfo(bool allowCached = true) => allowCached ? projectInfo : null;

    /// <summary>Keeps the project information; resetting also forgets the active view (a new project is being read).</summary>
    public void SetProjectInfo(ProjectInfo? info, bool reset = false)
    {
        projectInfo = info;
        if (reset) Interlocked.Exchange(ref activeViewId, -1);
    }

    /// <summary>The project's name from the kept project information ("" before it is read).</summary>
    public string ProjectName => projectInfo?.Name ?? string.Empty;

    public void InvalidateAll()
    {
        entries.Clear();
        Interlocked.Exchange(ref activeViewId, -1);
        Interlocked.Increment(ref version);
    }
}
